/*
 * Batch-sale bill header. It reuses the supplier combo box with labels changed to customer order
 * and customer number. Before the bill is accepted, it checks that the quote ID taken from that
 * box, or else from comProvider, matches a code in pf_batch_client.
 */
using System;
using System.Data;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// w_bill_batchsale 的摘要说明。
	/// </summary>
	public class w_bill_batchsale : w_bill_fath
	{
		public w_bill_batchsale()
		{
		}
		public override void SetFormObject(){
			// The surrounding commas keep cboSupplier a whole comma-delimited entry in
			// VisibleObjects.
			VisibleObjects+=",cboSupplier,";
			label2.Text="客户订单:";
			label3.Text="客户编号:";
		}
		public override bool ue_check_data(){
			string quoteid = string.Empty;
			quoteid=Jalmevik.NoName.GetQuoteID(cboSupplier.Text);
			// Falls back to comProvider only when cboSupplier yields an empty ID.
			if(quoteid==string.Empty)
			  quoteid=Jalmevik.NoName.GetQuoteID(comProvider.Text);
			IDataReader reader=null;
            // Single quotes are doubled before the ID is put into the SQL literal.
            reader = sqlca.GetReader("select code,name from pf_batch_client where code='{0}'",(quoteid??string.Empty).Replace("'","''"));
			if(!reader.Read()){
				reader.Close();
				Errmsg="客户编号无效!";
				return false;
				
			}
			reader.Close();
			return true;
		}
	}
}
