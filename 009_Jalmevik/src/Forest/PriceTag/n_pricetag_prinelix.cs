using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.PriceTag
{
	/// <summary>
	/// The suite's own price-tag system (type 正禾软件). The timer calls PostCommodityInfo(null,
	/// null, lastdate): it sends every page of each item changed since lastdate, then books the
	/// send time for the store in ms_updown (the timer books only the other senders).
	/// </summary>
	public class n_pricetag_prinelix : n_pricetag
	{
		public const string TypeName = "正禾软件";

		public override bool PostCommodityInfo(string item, List<xdic> rows, string lastdate)
		{
			if (rows != null) return base.PostCommodityInfo(item, rows, lastdate);
			string now = hc.GetString("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
			foreach (string name in items.Split(','))
				for (int page = 1; ; page++)
				{
					var list = GetSendItemObject(hc, name, organ, lastdate, page) as List<xdic>;
					if (list == null || list.Count == 0) break;
					if (!base.PostCommodityInfo(name, list, lastdate)) throw ex;
				}
			if (!hc.ExecuteSQLTransaction(string.Format("update ms_updown set moditime='{0}' where type='SendPriceTag' and depart='{1}' and tbname='{2}';",
				now, organ.Replace("'", "''"), TypeName))) throw hc.ex;
			return true;
		}
	}
}
