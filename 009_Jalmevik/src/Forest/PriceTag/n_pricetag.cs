using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest.PriceTag
{
	/// <summary>
	/// The base of the electronic price-tag senders (n_pricetag_&lt;type&gt;). Only the shape
	/// Puma's SendCommodityPriceTag timer calls is here; no sender is in the build yet, so
	/// GetInterFace finds none and the timer sends nothing.
	/// </summary>
	public class n_pricetag
	{
		public string corpid = string.Empty;
		public string organ = string.Empty;
		public string iniFile = string.Empty;
		public string url = string.Empty;
		public string items = string.Empty;
		public IForestConnection hc;
		public xdic sys_token;
		public Exception ex;

		public static n_pricetag GetInterFace(string corpid, string type)
		{
			Type t = typeof(n_pricetag).Assembly.GetType(typeof(n_pricetag).Namespace + ".n_pricetag_" + type, false, true);
			var pt = t == null ? null : Activator.CreateInstance(t) as n_pricetag;
			if (pt != null) pt.corpid = corpid;
			return pt;
		}

		public virtual void Init(xdic token)
		{
			sys_token = token;
		}

		public virtual bool PostCommodityInfo(string item, List<xdic> rows, string lastdate)
		{
			throw new NotSupportedException("n_pricetag.PostCommodityInfo: no price-tag sender is in the build");
		}

		public virtual object GetSendItemObject(IForestConnection conn, string item, string organ, string lastdate, int page)
		{
			throw new NotSupportedException("n_pricetag.GetSendItemObject: no price-tag sender is in the build");
		}
	}
}
