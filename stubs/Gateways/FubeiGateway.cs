// Stand-in for the Fubei payment gateway that g.szpay and the 生活圈/付呗 providers (sz and its
// subclasses, fbpay) post to: checks the MD5 signature of the app it was given (the sorted
// non-empty fields but sign, then the secret), keeps the orders in memory and answers
// openapi.payment.order.scan, .query and .close and fbpay.order.pay, .query, .close and .refund in
// the gateway's reply form {result_code, result_message, data}; a refused signature is 1010 (the
// code's "HMAC验证失败"). An order is USERPAYING until the test's MarkPaid (then SUCCESS); close
// makes a waiting one CLOSED. data's order_status (and, in the fbpay.* calls, trade_state) tells a
// close's or refund's outcome (SUCCESS, REFUND_SUCCESS), else the order's state.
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
			string signed = string.Join("&", req.Keys.Where(k => k != "sign" && req.str(k) != "").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + req.str(k)));
			if (req.str("app_id") != _appId || xapi.md5(signed + _appSecret).ToUpper() != req.str("sign"))
				return reply(1010, "签名错误", null);

			xdic biz = xjson.to_dic(req.str("biz_content"));
			string method = req.str("method");
			Order order = Find(biz.str("order_sn")) ?? Find(biz.str("merchant_order_sn")) ?? Find(biz.str("ins_order_sn"));
			if (method == "openapi.payment.order.scan" || method == "fbpay.order.pay")
			{
				order = Keep(biz.str("merchant_order_sn"), biz.GetDecimal(method == "fbpay.order.pay" ? "total_amount" : "total_fee"));
				order.Data = new xdic("type", biz.int32("type"), "body", biz.str("body"));
				return reply(200, "success", data(order, method, null));
			}
			if (order == null)
				return reply(400, "订单不存在", null, "ACQ.TRADE_NOT_EXIST");
			switch (method)
			{
			case "openapi.payment.order.query":
			case "fbpay.order.query":
				return reply(200, "success", data(order, method, null));
			case "openapi.payment.order.close":
			case "fbpay.order.close":
				if (order.State == OrderState.Paid)
					return reply(400, "订单已支付", null);
				order.State = OrderState.Closed;
				return reply(200, "success", data(order, method, "SUCCESS"));
			case "fbpay.order.refund":
				decimal amount = biz.GetDecimal("refund_amount");
				if (order.State != OrderState.Paid || order.Refunded + amount > order.Amount)
					return reply(400, "无法退款", null);
				order.Refunded += amount;
				return reply(200, "success", data(order, method, "REFUND_SUCCESS").add("refund_sn", "R" + order.TradeNo, true)
					.add("merchant_refund_sn", biz.str("merchant_refund_sn"), true).add("refund_amount", amount, true).add("refund_status", "REFUND_SUCCESS", true));
			default:
				return reply(400, "method not supported", null);
			}
		}

		static xdic data(Order order, string method, string outcome)
		{
			string state = order.State == OrderState.Paid ? "SUCCESS" : order.State == OrderState.Closed ? "CLOSED" : "USERPAYING";
			return new xdic("order_sn", order.TradeNo, "merchant_order_sn", order.Id, "type", order.Data["type"], "total_fee", order.Amount,
				"total_amount", order.Amount, "order_price", order.Amount, "body", order.Data["body"],
				"trade_state", method.StartsWith("fbpay.") ? outcome ?? state : state, "order_status", outcome ?? state);
		}

		static string reply(int code, string message, xdic data, string subCode = null) =>
			xjson.to_string(new xdic("result_code", code, "result_message", message).add("sub_code", subCode, subCode != null).add("data", data, data != null));
	}
}
