// Stand-in for the epay gateway (口袋零钱) that kdlq and zgyl21 post to: JSON to
// /epay/order/unifiedOrder, /orderQuery and /refund, signed with the upper-case MD5 of the
// non-empty fields but sign, sorted, as "k=v&..", followed by "key=<merchant's key>". Amounts are
// in yuan. Replies {code, message, data}: code 00 taken, 01 refused (signature, merchant, unknown
// order); data.payStatus I while the buyer pays, P paid, C closed. An order waits until the test's
// MarkPaid; refund refunds a paid one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using g;

namespace Stubs.Gateways
{
	public class EpayGateway : LoopbackGateway
	{
		/// <summary>The merchants' keys, by merchantNo.</summary>
		public readonly Dictionary<string, string> Keys = new Dictionary<string, string>();

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			xdic req = xjson.to_dic(body);
			string signed = string.Concat(req.Keys.Where(k => k != "sign" && req.str(k) != "").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + req.str(k) + "&"));
			if (!Keys.TryGetValue(req.str("merchantNo"), out string key) || xapi.md5(signed + "key=" + key).ToUpper() != req.str("sign"))
				return reply("01", "签名错误", null);
			string path = request.Url.AbsolutePath;
			Order order = path.EndsWith("/unifiedOrder") ? Keep(req.str("outTradeNo"), req.GetDecimal("amount")) : Find(req.str("outTradeNo"));
			if (order == null) return reply("01", "订单不存在", null);
			if (path.EndsWith("/refund"))
			{
				if (order.State != OrderState.Paid || order.Refunded + req.GetDecimal("refundAmount") > order.Amount) return reply("01", "订单不可退款", null);
				order.Refunded += req.GetDecimal("refundAmount");
				return reply("00", "退款成功", order);
			}
			return path.EndsWith("/unifiedOrder") || path.EndsWith("/orderQuery") ? reply("00", "", order) : reply("01", "不支持的接口:" + path, null);
		}

		static string reply(string code, string message, Order order) => xjson.to_string(new xdic("code", code, "message", message).add("data", order == null ? null
			: new xdic("outTradeNo", order.Id, "outChannelNo", order.TradeNo, "amount", order.Amount, "refundAmount", order.Refunded,
				"payStatus", order.State == OrderState.Paid ? "P" : order.State == OrderState.Closed ? "C" : "I"), order != null));
	}
}
