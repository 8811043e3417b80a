/*
 * Lists every barcode that contains as_info, each as "[barcode]name", and selects the first one.
 * as_info must be set before the dialog is shown. OK puts what NoName.GetQuoteID takes from the
 * selected entry into Tag.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Picks one of the barcodes that hold the scanned text (as_info); OK gives the barcode in
	/// Tag.
	/// </summary>
	public class w_commodity_choose : SmartDialog
	{
		public string as_info = string.Empty;
		public ListBox lstItem;

		public w_commodity_choose()
		{
			this.Text = "选择商品";
			this.lstItem = AddListBox(180);
			this.Load += new EventHandler(this.w_commodity_choose_Load);
		}

		private void w_commodity_choose_Load(object sender, EventArgs e)
		{
			// Quotes are doubled so as_info stays inside the SQL literal. like '%..%' matches
			// anywhere in the barcode, so an empty as_info lists every barcode. The left join
			// shows a barcode with no commodity row with an empty name.
			IDataReader rs = sqlca.GetReader(@"select comm_barcode.barcode,commodity.name from comm_barcode left join commodity on commodity.code=comm_barcode.code
	where comm_barcode.barcode like '%{0}%' order by comm_barcode.barcode", as_info.Replace("'", "''"));
			while (rs.Read())
				lstItem.Items.Add("[" + rs.GetString(0) + "]" + (rs.IsDBNull(1) ? string.Empty : rs.GetString(1)));
			rs.Close();
			if (lstItem.Items.Count > 0) lstItem.SelectedIndex = 0;
		}

		protected override bool ue_ok()
		{
			// With an empty list nothing is selected, so OK leaves the dialog open.
			if (lstItem.SelectedIndex < 0) return false;
			this.Tag = NoName.GetQuoteID(lstItem.SelectedItem.ToString());
			return true;
		}
	}
}
