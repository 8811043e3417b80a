/*
 * Lists the lines of one bill when the dialog loads. BillType and BillID must be set before it is
 * shown, because Load reads both for the title and the query.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// The lines of one pending bill (datachange_chi of BillID): barcode, quantity and price.
	/// </summary>
	public class w_bill_datashow : SmartDialog
	{
		public string BillType = string.Empty;
		public string BillID = string.Empty;
		public ListBox lstDetail;

		public w_bill_datashow()
		{
			this.lstDetail = AddListBox(200);
			this.Load += new EventHandler(this.w_bill_datashow_Load);
		}

		private void w_bill_datashow_Load(object sender, EventArgs e)
		{
			this.Text = BillType + " " + BillID;
			IDataReader rs = sqldata.GetReader("select barcode,amount,price from datachange_chi where id='{0}' order by nd", BillID.Replace("'", "''"));
			// Each row becomes "barcode  amount  price" with two spaces between; a null barcode
			// shows empty and a null number shows 0.
			while (rs.Read())
				lstDetail.Items.Add(string.Format("{0}  {1}  {2}", rs.IsDBNull(0) ? string.Empty : rs.GetString(0), rs.IsDBNull(1) ? 0 : rs.GetDecimal(1), rs.IsDBNull(2) ? 0 : rs.GetDecimal(2)));
			rs.Close();
		}
	}
}
