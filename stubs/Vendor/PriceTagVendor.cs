// Stand-in for the electronic price-tag vendor that Puma's SendCommodityPriceTag timer posts to
// (PriceTag.ini [<type>] url points at it): an HTTP listener on 127.0.0.1 that takes
// {corpid, organ, item, data: rows} and keeps each store's tags by item code, answering
// {"ReturnCode":"OK","count":n}.
using System.Collections.Concurrent;
using System.Net;
using g;
using Stubs.Gateways;

namespace Stubs.Vendor
{
	public class PriceTagVendor : LoopbackGateway
	{
		/// <summary>The tags: "corpid/organ" to item code to the last row sent.</summary>
		public ConcurrentDictionary<string, ConcurrentDictionary<string, xdic>> Tags { get; } = new ConcurrentDictionary<string, ConcurrentDictionary<string, xdic>>();

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			xdic form = xjson.to_object(body) as xdic;
			object[] rows = form?["data"] as object[];
			if (rows == null || form.GetString("organ").Length == 0)
				return xjson.to_string(new xdic("ReturnCode", "FAIL", "Message", "no organ or data"));
			var tags = Tags.GetOrAdd(form.GetString("corpid") + "/" + form.GetString("organ"), k => new ConcurrentDictionary<string, xdic>());
			foreach (xdic row in rows) tags[row.GetString("code")] = row;
			return xjson.to_string(new xdic("ReturnCode", "OK", "count", rows.Length));
		}
	}
}
