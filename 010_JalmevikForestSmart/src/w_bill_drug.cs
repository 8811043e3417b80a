/*
 * Drug bill detail form. It fills dwcolumn with five display columns: name, barcode, batch number,
 * expiry date and quantity. A column is left out when its title is found in RemoveItems, which
 * SetRemoveItems fills before any column is built.
 */
using System;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// w_bill_drug 的摘要说明。
	/// </summary>
	public class w_bill_drug : w_bill_detail
	{
		public w_bill_drug()
		{
			listDetail.Height=126;
		}
		public override void InitializeListItems(){
			// This must run before the checks below, or RemoveItems would not yet hold the titles
			// to hide.
			SetRemoveItems();
			DataWindowColumn dm = new DataWindowColumn();
			dm.ColumnName ="name";
			dm.ColTitle ="商品名称";
			// Each column is matched by its Chinese title, not by its ColumnName, so the removal
			// lists must use the titles.
			if(RemoveItems.IndexOf(dm.ColTitle)<0)
				dwcolumn.Add(dm);

			dm = new DataWindowColumn();
			dm.ColumnName ="barcode";
			dm.ColTitle ="条码";
			if(RemoveItems.IndexOf(dm.ColTitle)<0)
				dwcolumn.Add(dm);

			dm = new DataWindowColumn();
			dm.ColumnName ="ACCEPTID";
			dm.ColTitle ="批号";
			if(RemoveItems.IndexOf(dm.ColTitle)<0)
				dwcolumn.Add(dm);

			dm = new DataWindowColumn();
			dm.ColumnName ="EXPIREDATE";
			dm.ColTitle ="有效期";
			if(RemoveItems.IndexOf(dm.ColTitle)<0)
				dwcolumn.Add(dm);

			dm = new DataWindowColumn();
			dm.ColumnName ="amount";
			dm.ColTitle ="数量";
			if(RemoveItems.IndexOf(dm.ColTitle)<0)
				dwcolumn.Add(dm);
		}

	}
}
