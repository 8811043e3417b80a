using System;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Picks a store of the current company from the SHOP table of DBConfig.sdb (the server's
	/// SHOPSQL fills it); OK gives the store code in Tag.
	/// </summary>
	public class SelectStoreForm : SmartDialog
	{
		public ListBox lstShop;
		/// <summary>The entry preselected, as its key ("[key]name").</summary>
		public string is_current = string.Empty;

		public SelectStoreForm()
		{
			this.Text = "选择门店";
			this.lstShop = AddListBox(180);
			this.Load += new EventHandler(this.SelectStoreForm_Load);
		}

		/// <summary>
		/// The stores listed, "[key]name" each.
		/// </summary>
		public virtual IDataReader ue_retrieve()
		{
			is_current = Program.CurrentShop;
			return Program.sqlconfig.GetReader("select code,name from shop where corpid='{0}' order by code", Program.CorpDepart.Replace("'", "''"));
		}

		private void SelectStoreForm_Load(object sender, EventArgs e)
		{
			IDataReader rs = ue_retrieve();
			while (rs.Read())
			{
				string ls_key = rs.GetString(0);
				lstShop.Items.Add("[" + ls_key + "]" + (rs.IsDBNull(1) ? string.Empty : rs.GetString(1)));
				if (ls_key == is_current) lstShop.SelectedIndex = lstShop.Items.Count - 1;
			}
			rs.Close();
			if (lstShop.SelectedIndex < 0 && lstShop.Items.Count > 0) lstShop.SelectedIndex = 0;
		}

		protected override bool ue_ok()
		{
			if (lstShop.SelectedIndex < 0)
			{
				MsgBox("请选择你要登录的门店!");
				return false;
			}
			this.Tag = NoName.GetQuoteID(lstShop.SelectedItem.ToString());
			return true;
		}
	}
}
