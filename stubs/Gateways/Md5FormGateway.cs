// Stand-in for the gateways of the MD5-signed form/GET family of providers, one dialect each (the
// path's first segment, Keys by dialect): ltfu, zyoo, ylzf, yzf, yyb, yybjh, zg (JSON), xh (AES
// body, also jxnx and sxxh), yst (XML envelope, AES body), scys (3DES body after binding the
// device), lamic (MD5, then SHA1withRSA) and tlzf (MD5, or SHA1withRSA without a secret). Each
// checks the request's signature as its provider signs it, keeps the orders in memory and answers
// pay, query, cancel and (where the provider sends one) refund with the status words the provider
// reads: an order waits for the buyer until the test's MarkPaid; a cancel closes a waiting order
// and answers the provider's word for a done cancel; a refund that names no order or amount is refused.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using g;

namespace Stubs.Gateways
{
	public class Md5FormGateway : DialectGateway
	{
		/// <summary>The device keys scys's device binding handed out, by device number.</summary>
		readonly ConcurrentDictionary<string, string> _devices = new ConcurrentDictionary<string, string>();

		protected override string Answer(string dialect, string path, HttpListenerRequest request, string body, ref string contentType)
		{
			string op = path.Substring(path.LastIndexOf('/') + 1);
			switch (dialect)
			{
			case "ltfu": return Ltfu(op, Form(body));
			case "zyoo": return Zyoo(op, Form(body));
			case "ylzf": return Ylzf(Form(body));
			case "yzf": return Yzf(path, Form(body));
			case "yyb": return Yyb(op, Form(body));
			case "yybjh": return Yybjh(op, Form(request.Url.Query.TrimStart('?')));
			case "zg": return Zg(op, xjson.to_dic(body));
			case "xh": return Xh(op, Form(body));
			case "yst": contentType = "text/xml"; return Yst(body);
			case "scys": return Scys(path, xjson.to_dic(Uri.UnescapeDataString(body)));
			case "lamic": return Lamic(op, Form(body));
			case "tlzf": return Tlzf(op, Form(body));
			default: return Json("code", "404", "msg", "unknown gateway " + dialect);
			}
		}

		// 联拓富: sorted k=v + "&key=" secret, MD5 lower; code + orderStatus.
		string Ltfu(string op, xdic f)
		{
			if (Md5(Text(f, false, "sign") + "&key=" + Keys["ltfu"]) != f.GetString("sign")) return Json("code", "FAIL", "subMsg", "签名错误");
			Order o = op == "pay" ? Keep(f.GetString("outTradeNo"), f.GetDecimal("totalAmount")) : Find(f.GetString("outTradeNo"));
			if (o == null || op == "cancel" && !Close(o) || op == "refund" && !Refund(o, f.GetDecimal("refundAmount"))) return Json("code", "FAIL", "subMsg", "订单或退款金额无效");
			return Json("code", "SUCCESS", "outTradeNo", o.Id, "totalAmount", o.Amount, "orderStatus", op == "cancel" || op == "refund" ? "SUCCESS" : State(o, "USERPAYING", "SUCCESS", "CLOSED"));
		}

		// 掌优: sorted k=v + secret, MD5; orderState 1 waiting, 7 paid, 4 closed, 10 done (cancel, refund).
		string Zyoo(string op, xdic f)
		{
			if (Md5(Text(f, false, "signature") + Keys["zyoo"]) != f.GetString("signature")) return Json("result", "false", "message", "签名错误");
			Order o = op == "create" ? Keep(f.GetString("outOrderId"), f.GetDecimal("totalFee") / 100) : Find(f.GetString("outOrderId"));
			if (o == null || op == "close" && !Close(o) || op == "refundOrder" && !Refund(o, f.GetDecimal("refundFee") / 100))
				return Json("result", "false", "message", "订单不可操作", "refundState", "4");
			return Json("result", "true", "outOrderId", o.Id, "orderId", o.TradeNo, "orderState", op == "close" ? "10" : State(o, "1", "7", "4"), "refundState", "10");
		}

		// 移领: one URL, service names the call; sorted k=v + "&key=" secret, MD5 upper; result_code.
		string Ylzf(xdic f)
		{
			if (Md5(Text(f, false, "sign") + "&key=" + Keys["ylzf"]).ToUpper() != f.GetString("sign")) return Json("result_code", "FAIL", "result_msg", "签名错误");
			string service = f.GetString("service");
			Order o = service.EndsWith("createandpay") ? Keep(f.GetString("external_num"), f.GetDecimal("total_fee")) : Find(f.GetString("external_num"));
			if (o == null || service.EndsWith("refund") && !Refund(o, f.GetDecimal("total_fee"))) return Json("result_code", "FAIL", "result_msg", "订单不可操作");
			return Json("result_code", service.EndsWith("refund") ? "SUCCESS" : State(o, "PAYING", "SUCCESS", "CLOSED"), "external_num", o.Id, "total_fee", o.Amount);
		}

		/// <summary>翼支付's mac: these fields, in this order, named so, then KEY; upper MD5.</summary>
		static readonly xdic YzfMac = new xdic(
			"/barcode/placeOrder", "MERCHANTID=merchantId&ORDERNO=orderNo&ORDERREQNO=orderReqNo&ORDERDATE=orderDate&BARCODE=barcode&ORDERAMT=orderAmt",
			"/query/queryOrder", "MERCHANTID=merchantId&ORDERNO=orderNo&ORDERREQNO=orderReqNo&ORDERDATE=orderDate",
			"/refund/commonRefund", "MERCHANTID=merchantId&MERCHANTPWD=merchantPwd&OLDORDERNO=oldOrderNo&OLDORDERREQNO=oldOrderReqNo&REFUNDREQNO=refundReqNo&REFUNDREQDATE=refundReqDate&TRANSAMT=transAmt&LEDGERDETAIL=ledgerDetail",
			"/reverse/reverse", "MERCHANTID=merchantId&MERCHANTPWD=merchantPwd&OLDORDERNO=oldOrderNo&OLDORDERREQNO=oldOrderReqNo&REFUNDREQNO=refundReqNo&REFUNDREQDATE=refundReqDate&TRANSAMT=transAmt");

		// 电信翼支付: mac over a fixed field list; success + result.transStatus A waiting, B done, C failed. Amounts in cents.
		string Yzf(string path, xdic f)
		{
			string mac = string.Join("&", YzfMac.GetString(path).Split('&').Select(p => p.Split('=')).Select(p => p[0] + "=" + f.GetString(p[1])));
			if (Md5(mac + "&KEY=" + Keys["yzf"]).ToUpper() != f.GetString("mac")) return Json("success", false, "errorMsg", "验签失败");
			bool pay = path.StartsWith("/barcode"), query = path.StartsWith("/query");
			Order o = pay ? Keep(f.GetString("orderNo"), f.GetDecimal("orderAmt") / 100) : Find(f.GetString(query ? "orderNo" : "oldOrderNo"));
			if (o == null || path.StartsWith("/reverse") && !Close(o) || path.StartsWith("/refund") && !Refund(o, f.GetDecimal("transAmt") / 100))
				return Json("success", false, "errorMsg", "订单不可操作");
			return xjson.to_string(new xdic("success", true, "result", new xdic("orderNo", o.Id, "transAmt", (o.Amount * 100).ToString("0"),
				"transStatus", pay || query ? State(o, "A", "B", "C") : "B")));
		}

		// 优友宝: sorted non-empty k=v in lower case + secret, MD5; code 200, data.ord_status 00 waiting, 01 paid (or cancelled), 02 closed.
		string Yyb(string op, xdic f)
		{
			if (Md5(Text(f, false, "sign").ToLower() + Keys["yyb"]) != f.GetString("sign")) return Json("code", "400", "msg", "签名错误");
			Order o = op == "order" ? Keep(f.GetString("out_order_no"), f.GetDecimal("txamt") / 100) : Find(f.GetString("out_order_no"));
			if (o == null || op == "cancelOrder" && !Close(o)) return Json("code", "400", "msg", "订单不可操作");
			return xjson.to_string(new xdic("code", "200", "msg", "", "data", new xdic("out_order_no", o.Id, "prd_ord_no", o.TradeNo,
				"ord_status", op == "cancelOrder" ? "01" : State(o, "00", "01", "02"))));
		}

		// 优友宝聚合支付: GET; as yyb's signature; code 00 waiting, 200 done, the query's data.status 00/01/09.
		string Yybjh(string op, xdic f)
		{
			if (Md5(Text(f, false, "sign").ToLower() + Keys["yybjh"]) != f.GetString("sign")) return Json("code", "500", "msg", "签名错误");
			Order o = op == "merPay" ? Keep(f.GetString("orderNo"), f.GetDecimal("amt")) : Find(f.GetString("orderNo"));
			if (o == null || op == "cancel" && !Close(o)) return Json("code", "500", "msg", "订单不可操作");
			if (op == "query") return xjson.to_string(new xdic("code", "200", "data", new xdic("status", State(o, "00", "01", "09"), "msg", "")));
			return Json("code", op == "cancel" ? "200" : "00", "msg", "", "orderNo", o.Id);
		}

		// 正禾支付: JSON; sorted k=v + "&key=" secret, MD5; return_code + result_code (USERPAYING, SUCCESS, CLOSED); cents.
		string Zg(string op, xdic j)
		{
			if (Md5(Text(j, false, "sign") + "&key=" + Keys["zg"]) != j.GetString("sign")) return Json("result_code", "TRADE_ERROR", "err_msg", "签名错误");
			Order o = op == "pay" ? Keep(j.GetString("trade_no"), j.GetDecimal("total_amount") / 100) : Find(j.GetString("trade_no"));
			if (o == null || op == "close" && !Close(o) || op == "refund" && !Refund(o, j.GetDecimal("refund_amount") / 100))
				return Json("return_code", "SUCCESS", "result_code", o == null ? "TRADE_NOT_EXIST" : "TRADE_ERROR", "err_msg", "订单不可操作");
			return Json("return_code", "SUCCESS", "result_code", op == "close" || op == "refund" ? "SUCCESS" : State(o, "USERPAYING", "SUCCESS", "CLOSED"),
				"trade_no", o.Id, "total_amount", (int)(o.Amount * 100));
		}

		// 信合 (xh, jxnx, sxxh): form {data: AES hex, open_id, timestamp, sign = md5(sha1(.. open_key ..))}; errcode, data.status 2 waiting, 1 paid or done, 4 closed.
		string Xh(string op, xdic f)
		{
			string key = Keys["xh"];
			if (Md5(xapi.sha1("data=" + f.GetString("data") + "&open_id=" + f.GetString("open_id") + "&open_key=" + key + "&timestamp=" + f.GetString("timestamp"))) != f.GetString("sign"))
				return Json("errcode", "200", "msg", "签名错误");
			xdic data = xjson.to_dic(Aes(f.GetString("data"), key, false));
			Order o = op == "payorder" ? Keep(data.GetString("out_no"), data.GetDecimal("trade_amount") / 100) : Find(data.GetString("out_no"));
			if (o == null || op == "paycancel" && !Close(o) || op == "payrefund" && !Refund(o, data.GetDecimal("refund_amount") / 100))
				return Json("errcode", o == null ? "8002" : "300", "msg", "订单或退款金额无效");
			return Json("errcode", "0", "msg", "", "data", Aes(Json("out_no", o.Id, "ord_no", o.TradeNo, "trade_amount", (int)(o.Amount * 100),
				"status", op == "paycancel" || op == "payrefund" ? "1" : State(o, "2", "1", "4")), key, true));
		}

		/// <summary>AES-ECB (PKCS#7) under the key's UTF-8 bytes, as upper-case hex.</summary>
		static string Aes(string text, string key, bool encrypt)
		{
			using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
			{
				byte[] data = encrypt ? Encoding.UTF8.GetBytes(text) : xapi.unhex(text);
				byte[] result = (encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
				return encrypt ? xapi.hex(result).ToUpper() : Encoding.UTF8.GetString(result);
			}
		}

		// 赢商通: <request> {account, dsn = MD5(account + secret + MD5(password)), data = AES-CBC(xml, secret), signature = MD5(secret + dsn + data)};
		// the reply's data is enciphered under dsn's first 16 characters; result Y/N, status W/S/F, total_fee in cents.
		string Yst(string body)
		{
			var request = new XmlDocument();
			request.LoadXml(body);
			Func<XmlNode, string, string> item = (node, name) => node.SelectSingleNode(name)?.InnerText ?? "";
			XmlNode r = request.DocumentElement;
			string secret = Keys["yst"], dsn = Md5(item(r, "account") + secret + Md5(Keys["yst.pass"]).ToUpper()).ToUpper();
			if (item(r, "dsn") != dsn || item(r, "signature") != Md5(secret + dsn + item(r, "data")).ToUpper())
				return YstReply(dsn, "N", "F", null, "验签失败");
			var data = new XmlDocument();
			data.LoadXml(YstAes(item(r, "data"), secret, false));
			XmlNode d = data.DocumentElement;
			string type = item(d, "request_type");
			Order o = type == "unitive_pay_request" ? Keep(item(d, "req_seq"), decimal.Parse(item(d, "total_fee")) / 100)
				: Find(item(d, type == "unitive_refund_request" ? "trans_seq" : "ori_seq"));
			if (o == null || type == "unitive_revoke_request" && !Close(o) || type == "unitive_refund_request" && !Refund(o, decimal.Parse(item(d, "refund_fee")) / 100))
				return YstReply(dsn, "N", "F", o, "订单不可操作");
			return YstReply(dsn, "Y", type == "unitive_refund_request" ? "S" : State(o, "W", "S", "F"), o, "");
		}

		static string YstReply(string dsn, string result, string status, Order o, string msg) =>
			"<response><data>" + YstAes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><data><result>" + result + "</result><status>" + status + "</status><total_fee>"
				+ (o == null ? 0 : o.Amount * 100).ToString("0") + "</total_fee><msg>" + msg + "</msg></data>", dsn.Substring(0, 16), true) + "</data></response>";

		/// <summary>AES-CBC with zero padding, the key also the IV, base64.</summary>
		static string YstAes(string text, string key, bool encrypt)
		{
			using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), IV = Encoding.UTF8.GetBytes(key), Mode = CipherMode.CBC, Padding = PaddingMode.Zeros })
			{
				byte[] data = encrypt ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(text);
				byte[] result = (encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
				return encrypt ? Convert.ToBase64String(result) : Encoding.UTF8.GetString(result).Trim('\0');
			}
		}

		// 四川易生: JSON (URL-encoded) {serialNo, timestamp, data = 3DES(json), signature = MD5(data + secret), organizNo, deviceNo}.
		// /device/bind: secret from every other character of serialNo + timestamp; hands the device its key (organizNo must be the merchant's).
		// Else the secret is MD5 of the device number's MD5 twice and the device key's; data.order_status 0 waiting, 1 paid or done, 5 closed.
		string Scys(string path, xdic j)
		{
			string device = j.GetString("deviceNo"), key;
			if (path == "/device/bind")
			{
				string secret = ScysSecret(j.GetString("serialNo") + j.GetString("timestamp"));
				if (Md5(j.GetString("data") + secret) != j.GetString("signature")) return Json("code", "1003", "msg", "验签失败");
				if (j.GetString("organizNo") != Keys["scys"]) return Json("code", "1001", "msg", "机构未登记");
				_devices[device] = key = Guid.NewGuid().ToString("N");
				string serial = Guid.NewGuid().ToString("N").ToUpper(), stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff"), reply = ScysSecret(serial + stamp);
				string data = Des3(Json("device_no", device, "device_key", key), reply, true);
				return Json("code", "0000", "serialNo", serial, "timestamp", stamp, "data", data, "signature", Md5(data + reply));
			}
			string dataSecret = _devices.TryGetValue(device, out key) ? Md5(Md5(device) + Md5(device) + Md5(key)) : "";
			if (dataSecret == "" || Md5(j.GetString("data") + dataSecret) != j.GetString("signature")) return Json("code", "1003", "msg", "验签失败");
			xdic d = xjson.to_dic(Des3(j.GetString("data"), dataSecret, false));
			bool refund = path.StartsWith("/refund");
			Order o = path.StartsWith("/payment") ? Keep(d.GetString("mer_order_id"), d.GetDecimal("order_amt")) : Find(d.GetString(refund ? "trade_no" : "mer_order_id"));
			if (o == null || refund && !Refund(o, d.GetDecimal("order_amt"))) return Json("code", "1001", "msg", "订单不可操作");
			return Json("code", "0000", "msg", "", "data", Des3(Json("mer_order_id", o.Id, "order_amt", o.Amount, "order_status", refund ? "1" : State(o, "0", "1", "5")), dataSecret, true));
		}

		static string ScysSecret(string text) => Md5(new string(text.Where((c, i) => i % 2 == 0).ToArray()));

		/// <summary>3DES-ECB (PKCS#7) under the key's first 24 characters, base64.</summary>
		static string Des3(string text, string key, bool encrypt)
		{
			using (var des = new TripleDESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(key.Substring(0, 24)), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
			{
				byte[] data = encrypt ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(text);
				byte[] result = (encrypt ? des.CreateEncryptor() : des.CreateDecryptor()).TransformFinalBlock(data, 0, data.Length);
				return encrypt ? Convert.ToBase64String(result) : Encoding.UTF8.GetString(result);
			}
		}

		// 莱米: sorted non-empty k=v, MD5 lower, SHA1withRSA of that; isResultTrue + resultMsg (JSON) trade_status 1 waiting, 2 paid, 3 closed.
		string Lamic(string op, xdic f)
		{
			if (!RsaVerify("lamic", Md5(Text(f, false, "sign")), f.GetString("sign"), "SHA1")) return Json("isResultTrue", "false", "resultMsg", "验签失败");
			Order o = op == "sdkPay" ? Keep(f.GetString("out_trade_no"), f.GetDecimal("total_amount")) : Find(f.GetString("out_trade_no"));
			if (o == null || op == "sdkCloseOrder" && !Close(o)) return Json("isResultTrue", "false", "resultMsg", "订单不可操作");
			return Json("isResultTrue", "true", "resultMsg", Json("out_trade_no", o.Id, "total_amount", o.Amount, "trade_status", State(o, "1", "2", "3")));
		}

		// 通联支付: sorted non-empty k=v with key=secret among them, MD5 upper; or, for a store without a secret, SHA1withRSA without it;
		// retcode + trxstatus 2000 waiting, 0000 paid or done, 3088 closed. Amounts in cents.
		string Tlzf(string op, xdic f)
		{
			string sign = f.GetString("sign");
			xdic signed = f.Clone();
			signed["key"] = Keys["tlzf"];
			if (sign.Length == 32 ? Md5(Text(signed, false, "sign")).ToUpper() != sign : !RsaVerify("tlzf.rsa", Text(f, false, "sign"), sign, "SHA1"))
				return Json("retcode", "FAIL", "retmsg", "签名错误");
			Order o = op == "scanqrpay" ? Keep(f.GetString("reqsn"), f.GetDecimal("trxamt") / 100) : Find(f.GetString(op == "refund" ? "oldtrxid" : "reqsn"));
			if (o == null || op == "cance" && !Close(o) || op == "refund" && !Refund(o, f.GetDecimal("trxamt") / 100)) return Json("retcode", "FAIL", "retmsg", "订单不可操作");
			return Json("retcode", "SUCCESS", "reqsn", o.Id, "trxid", o.TradeNo, "trxstatus", op == "cance" || op == "refund" ? "0000" : State(o, "2000", "0000", "3088"), "errmsg", "");
		}
	}
}
