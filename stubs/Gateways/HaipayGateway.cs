// Stand-in for the haipay form gateway of the telecom and 立讯 providers (dx and its subclasses,
// lxhf, lxhwf, lxhzf): form posts to /haipay/micropay, /haipay/refresh and /haipay/refund signed
// with the upper-case MD5 of the fields as sent ("k=v&..", sign left out) and "&appsecret=<secret>".
// Amounts are in cents. Replies are JSON {code, err_msg, trade_state, ..}: code "0" answered, 302
// an unknown order, 201 a refused signature; trade_state "0" waiting for the buyer, "1" paid (or,
// to a refund, refunded), "4" closed. An order waits until the test's MarkPaid.
using System;
using System.Linq;
using System.Net;
using g;

namespace Stubs.Gateways
{
	public class HaipayGateway : LoopbackGateway
	{
		readonly string _appId, _appSecret;

		public HaipayGateway(string appId, string appSecret)
		{
			_appId = appId;
			_appSecret = appSecret;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			string[] pairs = body.Split('&');
			xdic form = new xdic();
			foreach (string pair in pairs.Where(p => p.Contains('=')))
				form[pair.Substring(0, pair.IndexOf('='))] = Uri.UnescapeDataString(pair.Substring(pair.IndexOf('=') + 1));
			string signed = string.Join("&", pairs.Where(p => !p.StartsWith("sign=")).Select(Uri.UnescapeDataString));
			if (form.GetString("appid") != _appId || xapi.md5(signed + "&appsecret=" + _appSecret).ToUpper() != form.GetString("sign"))
				return reply("201", "签名错误", null);

			Order order = Find(form.GetString("out_trade_no")) ?? Find(form.GetString("trade_id"));
			switch (request.Url.AbsolutePath)
			{
			case "/haipay/micropay":
				order = Keep(form.GetString("out_trade_no"), Math.Round(form.GetDecimal("total_amount")) / 100);
				return reply("0", "", order);
			case "/haipay/refresh":
				return order == null ? reply("302", "订单不存在", null) : reply("0", "", order);
			case "/haipay/refund":
				if (order == null) return reply("302", "订单不存在", null);
				decimal fee = Math.Round(form.GetDecimal("refund_fee")) / 100;
				if (order.State == OrderState.Closed || order.State == OrderState.Paid && order.Refunded + fee > order.Amount)
					return reply("300", "订单不可退款", order);
				if (order.State == OrderState.Waiting) order.State = OrderState.Closed;
				else order.Refunded += fee;
				return reply("0", "", order, "1");
			default:
				status = 404;
				return reply("404", "unknown call " + request.Url.AbsolutePath, null);
			}
		}

		/// <summary>The reply; trade_state is the order's, or the one given (a refund's outcome).</summary>
		static string reply(string code, string message, Order order, string state = null)
		{
			var r = new xdic("code", code, "err_msg", message);
			if (order != null)
			{
				r["out_trade_no"] = order.Id;
				r["trade_id"] = order.TradeNo;
				r["total_amount"] = (order.Amount * 100).ToString("0");
				r["refund_fee"] = (order.Refunded * 100).ToString("0");
				r["trade_state"] = state ?? (order.State == OrderState.Paid ? "1" : order.State == OrderState.Closed ? "4" : "0");
			}
			return xjson.to_string(r);
		}
	}
}
