// Stand-in for the Fubei payment gateway that g.szpay posts to: checks the MD5 signature of the
// app it was given, keeps the orders in memory and answers openapi.payment.order.scan, .query
// and .close in the gateway's reply form {result_code, result_message, data}.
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
		readonly Dictionary<string, xdic> _orders = new Dictionary<string, xdic>();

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
			xdic order;
			switch (req.str("method"))
			{
			case "openapi.payment.order.scan":
				order = new xdic("order_sn", "FB" + (_orders.Count + 1).ToString("D8"), "merchant_order_sn", biz.str("merchant_order_sn"),
					"type", biz.int32("type"), "total_fee", biz.GetDecimal("total_fee"), "body", biz.str("body"), "trade_state", "USERPAYING");
				_orders[order.str("order_sn")] = order;
				return reply(200, "success", order);
			case "openapi.payment.order.query":
			case "openapi.payment.order.close":
				if (!_orders.TryGetValue(biz.str("order_sn"), out order))
					return reply(400, "订单不存在", null);
				if (req.str("method").EndsWith("close"))
				{
					if (order.str("trade_state") == "SUCCESS")
						return reply(400, "订单已支付", null);
					order["trade_state"] = "CLOSED";
				}
				return reply(200, "success", order);
			default:
				return reply(400, "method not supported", null);
			}
		}

		static string reply(int code, string message, xdic data) =>
			xjson.to_string(new xdic("result_code", code, "result_message", message).add("data", data, data != null));
	}
}
