// Stand-in for the JSON payment gateways whose requests are signed with MD5 or SHA-1 (or carry a
// login's token): one table row per dialect, found by the request's path, checks the provider's
// own scheme with the key the test gave (Keys, by merchant, app, store or login), keeps the orders
// in memory and answers in the dialect's reply form:
//   dlb, jd    /v1/agent, /v2/agent      Authorization accessKey=&timestamp=&token=SHA1(secretKey=..&timestamp=..&path=..[&body=..])
//   jdf        /api/devicepay            md5(sorted k=v&..&key=K)                  return_code, result_code
//   shfy       /aggregatePay             md5(values of the signed list|..|K)        result_code 000000, trans_stat
//   shzf       /openapi-pay/mobileTrade  hmac MD5(sorted k=v&.. with reqData={k=v,..}, key=K)   code, data.tradeStatus
//   zyzf       /trade/united             MD5(sorted k=v&..K)                       resultCode 1/2/0
//   wlk        /openpayapi               md5(sorted k=v&..&key=K)                  return_code 00000, data.order_state
//   lkkf       /quickpay                 GetToken, then header signature MD5(timestamp nonce merchantno merchantkey body)
//   qfkj       /app                      ?sign=MD5(sorted k=v&..&key=K)            result, data.success
//   fbd        /posapi                   login, then the accessToken header       code 200, data.status
//   bjjl       /comlink-interface-boc    header sign md5(body&K)                   respCode 00
//   zsy, ghkgy /v1/store                 login, then Bearer token                  code 0, data.status
//   dy         /oauth, /goodlife         client_token, then access-token header   data.error_code, data.certificate.status
// Amounts come in fen or yuan as the dialect sends them. An order waits for the buyer until the
// test's MarkPaid; a cancel or close closes a waiting order, a refund refunds a paid one, and the
// dialect answers such an operation with its success value. A refused signature or token and an
// unknown order get the dialect's error reply.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using g;

namespace Stubs.Gateways
{
	public class JsonGateway : LoopbackGateway
	{
		/// <summary>The keys, by the merchant, app, store or login that a request names.</summary>
		public readonly Dictionary<string, string> Keys = new Dictionary<string, string>();
		readonly HashSet<string> _tokens = new HashSet<string>();

		delegate string Dialect(HttpListenerRequest request, string path, string body, xdic req);

		readonly (string path, Dialect answer)[] _dialects;

		public JsonGateway()
		{
			_dialects = new (string, Dialect)[] { ("/v1/agent/", dlb), ("/v2/agent/", dlb), ("/api/devicepay/", jdf), ("/aggregatePay/", shfy),
				("/mobileTrade/", shzf), ("/trade/united/", zyzf), ("/openpayapi/", wlk), ("/quickpay/", lkkf), ("/app/", qfkj), ("/posapi/", fbd),
				("/comlink-interface-boc/", bjjl), ("/v1/store/", zsy), ("/oauth/", dy), ("/goodlife/", dy) };
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			string path = request.Url.AbsolutePath;
			var dialect = _dialects.FirstOrDefault(d => path.Contains(d.path));
			if (dialect.answer == null)
			{
				status = 404;
				return "{\"message\":\"unknown call " + path + "\"}";
			}
			return dialect.answer(request, path, body, body.TrimStart().StartsWith("{") ? xjson.to_dic(body) : new xdic());
		}

		string key(string id) => id != null && Keys.TryGetValue(id, out string k) ? k : null;

		static string json(params object[] kv) => xjson.to_string(new xdic(kv));

		static string sorted(xdic req, string skip, Func<object, string> value = null) => string.Join("&", req.Keys.Where(k => k != skip && req.str(k) != "")
			.OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + (value == null || !(req[k] is xdic) ? req.str(k) : value(req[k]))));

		/// <summary>The operation (pay keeps the order): the order, null if unknown; done when a close, cancel or refund could be made.</summary>
		Order act(string op, string no, decimal amount, out bool done)
		{
			Order o = op == "pay" ? Keep(no, amount) : Find(no);
			done = o != null && (op == "close" ? o.State == OrderState.Waiting : op != "refund" || o.State == OrderState.Paid && o.Refunded + amount <= o.Amount);
			if (done && op == "close") o.State = OrderState.Closed;
			if (done && op == "refund") o.Refunded += amount;
			return o;
		}

		static string state(Order o, string waiting, string paid, string closed) => o.State == OrderState.Paid ? paid : o.State == OrderState.Closed ? closed : waiting;

		static string op(string path, string pay, string query, string close, string refund = "\0") =>
			path.Contains(pay) ? "pay" : path.Contains(query) ? "query" : path.Contains(close) ? "close" : path.Contains(refund) ? "refund" : "";

		string dlb(HttpListenerRequest request, string path, string body, xdic req)
		{
			var auth = HttpUtility.ParseQueryString(request.Headers["Authorization"] ?? "");
			string secret = key(auth["accessKey"] ?? ""), fail = json("result", "fail", "error", new xdic("errorCode", "ORDER_NOT_EXIST", "errorMsg", "订单不存在"));
			if (secret == null || xapi.sha1("secretKey=" + secret + "&timestamp=" + auth["timestamp"] + "&path=" + path + (body != "" ? "&body=" + body : "")).ToUpper() != auth["token"])
				return json("result", "fail", "error", new xdic("errorCode", "TOKEN_ERROR", "errorMsg", "签名错误"));
			string o = op(path, "/passive/create", "/order/payresult/", "/order/cancel", "/order/refund");
			string no = o == "query" ? path.Substring(path.LastIndexOf('/') + 1) : req.str("requestNum");
			Order order = act(o, no, o == "pay" ? req.GetDecimal("amount") : Find(no)?.Amount ?? 0, out bool done);
			return order == null || !done ? fail : json("result", "success", "data", new xdic("requestNum", order.Id, "orderNum", order.TradeNo, "orderAmount", order.Amount,
				"status", o == "close" || o == "refund" ? "SUCCESS" : state(order, "INIT", "SUCCESS", "CANCEL")));
		}

		string jdf(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(req.str("store_id"));
			if (k == null || xapi.md5(sorted(req, "sign") + "&key=" + k) != req.str("sign")) return json("return_code", "FALL", "return_msg", "签名错误");
			string o = op(path, "/scan_pay", "/order_query", "/order_pay_cancel", "/refund");
			Order order = act(o, req.str(o == "pay" || o == "query" ? "other_no" : "out_trade_no"), o == "pay" ? req.GetDecimal("total_amount") : req.GetDecimal("refund_amount"), out bool done);
			return json("return_code", "SUCCESS", "result_code", order == null ? "NOTFOUND" : o == "close" || o == "refund" ? (done ? "SUCCESS" : "FAIL") : state(order, "USERPAYING", "SUCCESS", "CLOSED"),
				"result_message", order == null ? "订单不存在" : "", "out_trade_no", order?.Id, "total_amount", order?.Amount);
		}

		string shfy(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(req.str("mchnt_cd")), signed = string.Concat("mchnt_cd,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,term_id,term_ip,auth_code,random_str,version"
				.Split(',').Where(f => req.str(f) != "").Select(f => req.str(f) + "|"));
			if (k == null || xapi.md5(signed + k) != req.str("sign")) return json("result_code", "9999", "result_msg", "签名错误");
			string o = op(path, "/micropay", "/commonQuery", "/closeorder", "/commonRefund");
			Order order = act(o, req.str("mchnt_order_no"), req.GetDecimal(o == "pay" ? "order_amt" : "refund_amt") / 100, out bool done);
			if (order == null) return json("result_code", "1010", "result_msg", "订单不存在");
			return json("result_code", o == "pay" ? state(order, "USERPAYING", "000000", "030001") : o == "query" || done ? "000000" : "030001", "result_msg", "",
				"mchnt_order_no", order.Id, "transaction_id", order.TradeNo, "trans_stat", state(order, "USERPAYING", "SUCCESS", "CLOSED"));
		}

		string shzf(HttpListenerRequest request, string path, string body, xdic req)
		{
			var data = req["reqData"] as xdic ?? new xdic();
			string k = key(req.str("appId")), flat = string.Join(",", data.Keys.Select(f => f + "=" + data.str(f)));
			string signed = string.Concat(req.Keys.Where(f => f != "hmac").OrderBy(f => f, StringComparer.Ordinal).Select(f => f + "=" + (f == "reqData" ? "{" + flat + "}" : req.str(f)) + "&"));
			if (k == null || xapi.md5(signed + "key=" + k).ToUpper() != req.str("hmac")) return json("code", "100001", "msg", "签名错误");
			string o = op(path, "/scanPay", "/scanQuery", "/scanClose", "/scanRefund");
			Order order = act(o, data.str(o == "pay" ? "orderId" : o == "refund" ? "originChannelWaterId" : "originOrderId"), data.GetDecimal(o == "pay" ? "tradeAmt" : "refundAmt") / 100, out bool done);
			if (order == null || o != "pay" && o != "query" && !done) return json("code", "100004", "msg", order == null ? "订单不存在" : "订单状态不允许");
			return json("code", "000000", "msg", "", "data", new xdic("orderId", order.Id, "waterId", order.TradeNo, "tradeAmt", (order.Amount * 100).ToString("0"),
				"tradeStatus", done && o != "pay" && o != "query" ? "2" : state(order, "1", "2", "4")));
		}

		string zyzf(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(req.str("mchtNo"));
			if (k == null || xapi.md5(sorted(req, "sign") + k).ToUpper() != req.str("sign")) return json("resultCode", "0", "message", "签名错误");
			string o = op(path, "/microPay", "/query", "/close", "/openRefund");
			Order order = act(o, req.str("outOrderNo") != "" ? req.str("outOrderNo") : req.str("orderNo"), req.GetDecimal(o == "pay" ? "tradeAmount" : "refundAmount") / 100, out bool done);
			return json("resultCode", order == null || o != "pay" && o != "query" && !done ? "0" : o == "close" || o == "refund" ? "1" : state(order, "2", "1", "0"),
				"message", order == null ? "订单不存在" : "", "outOrderNo", order?.Id, "orderNo", order?.TradeNo);
		}

		string wlk(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(req.str("isv_no"));
			if (k == null || xapi.md5(sorted(req, "sign", xjson.to_string) + "&key=" + k) != req.str("sign")) return json("return_code", "10001", "return_msg", "签名错误");
			string o = op(path, "/openMicroPay", "/openQuery", "/close", "/openRefund");
			Order order = act(o, req.str(o == "refund" ? "source_order_no" : "mer_order_no"), req.GetDecimal("amount") / 100, out bool done);
			if (order == null || o != "pay" && o != "query" && !done) return json("return_code", "20002", "return_msg", order == null ? "订单不存在" : "订单状态不允许");
			return json("return_code", "00000", "return_msg", "", "data", new xdic("mer_order_no", order.Id, "plat_order_no", order.TradeNo,
				"order_state", o == "close" || o == "refund" ? "SUCCESS" : state(order, "USERPAYING", "SUCCESS", "CLOSED")));
		}

		string lkkf(HttpListenerRequest request, string path, string body, xdic req)
		{
			if (path.EndsWith("/GetToken"))
				return key(req.str("store_no")) == null ? json("code", "FAIL", "msg", "门店不存在")
					: json("code", "SUCCESS", "data", new xdic("merchant_no", "M" + req.str("store_no"), "merchant_key", key(req.str("store_no")), "expire_time", DateTime.Now.AddHours(2)));
			string mno = request.Headers["merchantno"] ?? "", k = mno.Length > 1 ? key(mno.Substring(1)) : null;
			if (k == null || request.Headers["merchantkey"] != k || xapi.md5(request.Headers["timestamp"] + request.Headers["nonce"] + mno + k + body).ToUpper() != request.Headers["signature"])
				return json("code", "SIGN_ERROR", "msg", "签名错误");
			string o = op(path, "/Pay", "/Query", "/Cancel", "/Refund");
			Order order = act(o, req.str("order_no"), req.GetDecimal(o == "pay" ? "amount" : "refund_amount") / 100, out bool done);
			if (order == null || o != "pay" && o != "query" && !done) return json("code", "FAIL", "msg", order == null ? "交易不存在" : "交易状态不允许");
			return json("code", "SUCCESS", "msg", "", "data", o == "close" ? (object)true
				: new xdic("order_no", order.Id, "trade_no", order.TradeNo, "transaction_status", o == "refund" ? "SUCCESSED" : state(order, "PAYING", "SUCCESSED", "CLOSED")));
		}

		string qfkj(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(request.QueryString["appid"]);
			if (k == null || path.EndsWith("/pospay") && xapi.md5(sorted(req, "sign") + "&key=" + k).ToUpper() != request.QueryString["sign"])
				return json("result", 0, "message", "签名错误");
			Order order = path.EndsWith("/pospay") ? Keep(req.str("orderid"), req.GetDecimal("fee") / 100) : path.EndsWith("/getorder") ? Find(request.QueryString["orderid"]) : null;
			return order == null ? json("result", 0, "message", "订单不存在")
				: json("result", 1, "message", state(order, "等待支付", "", "订单已关闭"), "data", new xdic("orderid", order.Id, "success", order.State == OrderState.Paid ? "1" : "0"));
		}

		string fbd(HttpListenerRequest request, string path, string body, xdic req)
		{
			if (path.EndsWith("/employee/login"))
			{
				if (key(req.str("account")) != req.str("password")) return json("code", 401, "message", "密码错误");
				string token = Guid.NewGuid().ToString("N");
				_tokens.Add(token);
				return json("code", 200, "accessToken", new xdic("accessToken", token));
			}
			if (!_tokens.Contains(request.Headers["accessToken"] ?? "")) return json("code", 401, "message", "令牌无效");
			Order order = path.EndsWith("/trans/card_pay") ? Keep(req.str("posSeq"), req.GetDecimal("amount")) : path.Contains("/card_pay_record/") ? Find(path.Substring(path.LastIndexOf('/') + 1)) : null;
			if (order == null) return json("code", 404, "message", "记录不存在");
			return order.State == OrderState.Paid ? json("code", 200, "data", new xdic("status", 1, "cardNo", req.str("cardNo"), "posSeq", order.Id))
				: json("code", 10001, "message", state(order, "等待会员确认支付", "", "交易已关闭"), "data", new xdic("status", 0, "posSeq", order.Id));
		}

		string bjjl(HttpListenerRequest request, string path, string body, xdic req)
		{
			string k = key(req.str("mid"));
			if (k == null || xapi.md5(body + "&" + k) != request.Headers["sign"]) return json("respCode", "A0", "respMsg", "签名错误");
			string o = req.str("tranType") == "C" ? "pay" : req.str("tranType") == "G" ? "query" : req.str("tranType") == "D" ? "close" : "refund";
			Order order = act(o, req.str("merTradeNo"), req.GetDecimal("txnAmt") / 100, out bool done);
			if (order == null) return json("respCode", "25", "respMsg", "原交易不存在");
			return json("respCode", o == "pay" || o == "query" ? state(order, "09", "00", "12") : done ? "00" : "12", "respMsg", o == "pay" || o == "query" ? state(order, "交易处理中", "交易成功", "交易已关闭") : "",
				"merTradeNo", order.Id, "tradeNo", order.TradeNo, "txnAmt", (order.Amount * 100).ToString("0"));
		}

		string zsy(HttpListenerRequest request, string path, string body, xdic req)
		{
			if (path.EndsWith("/login"))
			{
				if (key(req.str("username")) != req.str("password")) return json("success", false, "code", 401, "message", "用户名或密码错误");
				string token = Guid.NewGuid().ToString("N");
				_tokens.Add(token);
				// The token is never removed from _tokens, so it keeps working past the expires_in
				// of 7200 that this reply announces.
				return json("success", true, "code", 0, "data", new xdic("access_token", token, "expires_in", 7200));
			}
			if (!_tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", ""))) return json("success", false, "code", 401, "message", "未授权");
			string o = path.EndsWith("/pay/scan") ? "pay" : path.EndsWith("/orders") ? "query" : path.EndsWith("/refund") ? "refund" : "";
			Order order = o == "refund" ? Find(path.Split('/').Skip(path.Split('/').Length - 2).First()) : act(o, req.str("store_trade_no"), req.GetDecimal("amount"), out bool _);
			bool done = false;
			if (order != null && o == "refund") act(order.State == OrderState.Waiting ? "close" : "refund", order.Id, req.GetDecimal("refund_amount"), out done);
			if (order == null || o == "refund" && !done) return json("success", false, "code", 40004, "message", order == null ? "订单不存在" : "订单不可退款");
			return json("success", true, "code", 0, "data", new xdic("order_no", order.TradeNo, "store_trade_no", order.Id, "amount", order.Amount,
				"status", o == "refund" ? "SUCCESS" : state(order, "USERPAYING", "SUCCESS", "CLOSED")));
		}

		string dy(HttpListenerRequest request, string path, string body, xdic req)
		{
			if (path.EndsWith("/client_token/"))
			{
				if (key(req.str("client_key")) != req.str("client_secret")) return json("data", new xdic("error_code", 10002, "description", "client_secret错误"));
				string token = Guid.NewGuid().ToString("N");
				_tokens.Add(token);
				// As with the other logins here, the token stays in _tokens for the gateway's
				// whole life, whatever expires_in says.
				return json("data", new xdic("error_code", 0, "access_token", token, "expires_in", 7200));
			}
			if (!_tokens.Contains(request.Headers["access-token"] ?? "")) return json("data", new xdic("error_code", 2190008, "description", "access_token无效"));
			if (path.EndsWith("/certificate/verify/"))
			{
				Order kept = Keep(req.str("out_order_id"), 0);
				kept.Data["code"] = (req["encrypted_codes"] as object[])?.FirstOrDefault();
				return json("data", new xdic("error_code", 0, "description", "", "verify_results", new object[] { new xdic("result", 0, "certificate_id", kept.TradeNo) }));
			}
			Order order = Orders.Values.FirstOrDefault(x => x.Data.str("code") == request.QueryString["encrypted_code"]);
			return order == null ? json("data", new xdic("error_code", 1208, "description", "券码不存在"))
				: json("data", new xdic("error_code", 0, "certificate", new xdic("certificate_id", order.TradeNo, "status", state(order, "0", "2", "5"))));
		}
	}
}
