// Stand-in for the lcsw (扫呗) gateway that sbpay and sbpay1-4 post to: JSON to
// /pay/open/barcodepay, /query, /close and /refund, signed with key_sign, the MD5 of the fields
// but key_sign sorted as "k=v&.." followed by "access_token=<merchant's key>". Amounts are in fen.
// Replies: return_code 01 (taken) or 02 (refused: signature, unknown order) with return_msg;
// result_code 01 done (paid, closed, refunded), 03 the buyer is paying, 02 refused. An order waits
// until the test's MarkPaid; close closes a waiting one, refund refunds a paid one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using g;

namespace Stubs.Gateways
{
	public class LcswGateway : LoopbackGateway
	{
		/// <summary>The merchants' keys (access tokens), by merchant_no.</summary>
		public readonly Dictionary<string, string> Keys = new Dictionary<string, string>();

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			xdic req = xjson.to_dic(body);
			string signed = string.Concat(req.Keys.Where(k => k != "key_sign").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + req.str(k) + "&"));
			if (!Keys.TryGetValue(req.str("merchant_no"), out string key) || xapi.md5(signed + "access_token=" + key) != req.str("key_sign"))
				return reply("02", "签名错误", null, null);
			string path = request.Url.AbsolutePath;
			Order order = path.EndsWith("/barcodepay") ? Keep(req.str("terminal_trace"), req.GetDecimal("total_fee") / 100) : Find(req.str("out_trade_no"));
			if (order == null) return reply("02", "订单不存在", null, null);
			if (path.EndsWith("/close"))
			{
				if (order.State != OrderState.Waiting) return reply("01", "订单不可关闭", "02", order);
				order.State = OrderState.Closed;
				return reply("01", "关闭成功", "01", order);
			}
			if (path.EndsWith("/refund"))
			{
				decimal fee = req.GetDecimal("refund_fee") / 100;
				if (order.State != OrderState.Paid || order.Refunded + fee > order.Amount) return reply("01", "订单不可退款", "02", order);
				order.Refunded += fee;
				return reply("01", "退款成功", "01", order);
			}
			return path.EndsWith("/barcodepay") || path.EndsWith("/query")
				? reply("01", "", order.State == OrderState.Paid ? "01" : order.State == OrderState.Waiting ? "03" : "02", order)
				: reply("02", "不支持的接口:" + path, null, null);
		}

		static string reply(string returnCode, string message, string resultCode, Order order) =>
			xjson.to_string(new xdic("return_code", returnCode, "return_msg", message).add("result_code", resultCode, resultCode != null)
				.add("out_trade_no", order?.TradeNo, order != null).add("terminal_trace", order?.Id, order != null)
				.add("total_fee", ((order?.Amount ?? 0) * 100).ToString("0"), order != null).add("refund_fee", ((order?.Refunded ?? 0) * 100).ToString("0"), order != null));
	}
}
