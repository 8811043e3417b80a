// Stand-in for the Fubei payment gateway that g.szpay posts to: checks the MD5 signature of the
// app it was given, keeps the orders in memory and answers openapi.payment.order.scan, .query
// and .close in the gateway's reply form {result_code, result_message, data}. An order is
// USERPAYING until the test's MarkPaid (then SUCCESS); close makes a waiting one CLOSED.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using g;

namespace Stubs.Gateways
{
	public class FubeiGateway : LoopbackGateway
	{
		readonly string _appId, _appSecret;

		public FubeiGateway(string appId, string appSecret)
		{
			_appId = appId;
			_appSecret = appSecret;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			xdic req = xjson.to_dic(body);
			string signed = string.Join("&", req.Keys.Where(k => k != "sign").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + req.str(k)));
			if (req.str("app_id") != _appId || xapi.md5(signed + _appSecret).ToUpper() != req.str("sign"))
				return reply(400, "签名错误", null);

			xdic biz = xjson.to_dic(req.str("biz_content"));
			Order order;
			switch (req.str("method"))
			{
			case "openapi.payment.order.scan":
				order = Keep(biz.str("merchant_order_sn"), biz.GetDecimal("total_fee"));
				order.Data = new xdic("type", biz.int32("type"), "body", biz.str("body"));
				return reply(200, "success", data(order));
			case "openapi.payment.order.query":
			case "openapi.payment.order.close":
				if ((order = Find(biz.str("order_sn"))) == null)
					return reply(400, "订单不存在", null);
				if (req.str("method").EndsWith("close"))
				{
					if (order.State == OrderState.Paid)
						return reply(400, "订单已支付", null);
					order.State = OrderState.Closed;
				}
				return reply(200, "success", data(order));
			default:
				return reply(400, "method not supported", null);
			}
		}

		static xdic data(Order order) => new xdic("order_sn", order.TradeNo, "merchant_order_sn", order.Id, "type", order.Data["type"],
			"total_fee", order.Amount, "body", order.Data["body"],
			"trade_state", order.State == OrderState.Paid ? "SUCCESS" : order.State == OrderState.Closed ? "CLOSED" : "USERPAYING");

		static string reply(int code, string message, xdic data) =>
			xjson.to_string(new xdic("result_code", code, "result_message", message).add("data", data, data != null));
	}
}
