using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.PriceTag
{
	/// <summary>
	/// The base of the electronic price-tag senders (n_pricetag_&lt;class&gt;) that Puma's
	/// SendCommodityPriceTag timer drives: GetInterFace gives the sender of a store's price-tag
	/// type (正禾软件: n_pricetag_prinelix), GetSendItemObject pages the store's items changed
	/// since a time, PostCommodityInfo posts a page as JSON to url (when unset the timer reads
	/// [Main] or [&lt;type&gt;] url of iniFile, PriceTag.ini beside the program).
	/// </summary>
	public class n_pricetag
	{
		public const int PageSize = 100;
		public string corpid = string.Empty;
		public string organ = string.Empty;
		public string iniFile = NoName.ApplicationPath + "\\PriceTag.ini";
		public string url = string.Empty;
		public string items = "commodity";
		public IForestConnection hc;
		public xdic sys_token;
		public Exception ex;

		public static n_pricetag GetInterFace(string corpid, string type)
		{
			string name = type == n_pricetag_prinelix.TypeName ? "prinelix" : type;
			Type t = typeof(n_pricetag).Assembly.GetType(typeof(n_pricetag).Namespace + ".n_pricetag_" + name, false, true);
			var pt = t == null ? null : Activator.CreateInstance(t) as n_pricetag;
			if (pt != null) pt.corpid = corpid;
			return pt;
		}

		public virtual void Init(xdic token)
		{
			sys_token = token;
		}

		/// <summary>Posts {corpid, organ, item, data: rows}; true when the vendor answers ReturnCode OK, else ex holds why.</summary>
		public virtual bool PostCommodityInfo(string item, List<xdic> rows, string lastdate)
		{
			try
			{
				string reply = n_httpobject.GetWebMethodResult(url, "POST", null,
					xjson.to_string(new xdic("corpid", corpid, "organ", organ, "item", item, "data", rows)), null, "application/json");
				xdic answer = xjson.to_object(reply) as xdic;
				if (answer != null && answer.GetString("ReturnCode") == "OK") return true;
				ex = new ServerWarningException("价签发送失败:" + (answer == null ? reply : answer.GetString("Message")));
			}
			catch (Exception e)
			{
				ex = e;
			}
			return false;
		}

		/// <summary>
		/// A page (from 1) of the store's items changed since lastdate: for commodity, the items
		/// the store sells (sell_data) with its prices.
		/// </summary>
		public virtual object GetSendItemObject(IForestConnection conn, string item, string organ, string lastdate, int page)
		{
			if (item != "commodity") throw new NotSupportedException("n_pricetag: no items " + item);
			return conn.GetSQLJSon(@"select commodity.code,commodity.name,commodity.spec,commodity.unit,ifnull(sell_data.price,commodity.price) as price,
	ifnull(sell_data.memprice,commodity.memprice) as memprice
from commodity inner join sell_data on sell_data.code=commodity.code and sell_data.organ='{1}' and sell_data.state='正常'
where commodity.moditime>='{0}' or sell_data.moditime>='{0}'
order by commodity.code limit {2},{3}", new object[] { lastdate.Replace("'", "''"), organ.Replace("'", "''"), (page - 1) * PageSize, PageSize }, string.Empty);
		}
	}
}
