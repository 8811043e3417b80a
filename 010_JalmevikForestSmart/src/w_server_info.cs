using System.Data;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Picks the company and store on a shared terminal: every SHOP row of DBConfig.sdb; OK gives
	/// "corp>shop" in Tag. (w_server_list gives the same Tag from SnakeServerConfig.ini, which
	/// nothing writes.)
	/// </summary>
	public class w_server_info : SelectStoreForm
	{
		public string CurrentCorp = string.Empty;
		public string CurrentShop = string.Empty;

		public w_server_info()
		{
			this.Text = "选择机构门店";
		}

		public override IDataReader ue_retrieve()
		{
			is_current = CurrentCorp + ">" + CurrentShop;
			return Program.sqlconfig.GetReader("select corpid||'>'||code,name from shop order by corpid,code");
		}
	}
}
