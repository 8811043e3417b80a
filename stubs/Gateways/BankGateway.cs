// Stand-in for the bank gateways of the RSA/HMAC family of providers, one dialect each (the path's
// first segment, Keys by dialect: the store's public key, or the secret or password on file): abc
// (SHA1withRSA over the Message JSON), bjyd (SHA256withRSA over MerId|TermId|PayLs|TraceNo, GBK),
// bmp, cqns, gznx, icbc, jhxyd, sxe (SHA256withRSA over sorted fields), hnnx (the same, hex, fields
// partly in the HTTP headers), yszf (SHA1withRSA), ccb (DES/UTF-16BE parameter with an MD5 inside),
// ylsw (HMAC-SHA256 Authorization header), sxyz (body enciphered with the gateway's RSA key, which
// getMchKey hands out) and zgyh (HMAC-SHA256 with the key apikey/get hands out, the scanned code
// RSA-enciphered). Each keeps the orders in memory; an order waits for the buyer until the test's
// MarkPaid; a cancel closes a waiting order; a refund or cancel that names no order or no amount is
// refused. Replies carry the status words the provider reads.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using g;

namespace Stubs.Gateways
{
	public class BankGateway : DialectGateway
	{
		/// <summary>The gateway's own key pair (sxyz's getMchKey and zgyh's apikey/get hand out the public key).</summary>
		public readonly string PrivateKey, PublicKey;
		string _apiKey = "";

		public BankGateway()
		{
			CreateKeys(out PrivateKey, out PublicKey);
		}

		protected override string Answer(string dialect, string path, HttpListenerRequest request, string body, ref string contentType)
		{
			string op = path.Substring(path.LastIndexOf('/') + 1);
			switch (dialect)
			{
			case "abc": return Abc(body);
			case "bjyd": contentType = "application/json; charset=GBK"; return Bjyd(xjson.to_dic(body));
			case "bmp": return Bmp(op, xjson.to_dic(body));
			case "ccb": return Ccb(Form(body));
			case "cqns": return Cqns(request, body);
			case "gznx": return Gznx(xjson.to_dic(body));
			case "hnnx": return Hnnx(request, Form(body));
			case "icbc": return Icbc(path, Form(body));
			case "jhxyd": return Jhxyd(path, Form(body));
			case "sxe": return Sxe(Form(body));
			case "sxyz": return Sxyz(body);
			case "yszf": return Yszf(Form(body));
			case "ylsw": return Ylsw(op, request, body);
			case "zgyh": return Zgyh(path, xjson.to_dic(Form(body).GetString("params")));
			default: return Json("code", "404", "msg", "unknown gateway " + dialect);
			}
		}

		// 农行: {Message, Signature-Algorithm, Signature}; MSG.Message {ReturnCode, TrxResponse.Order = base64 JSON, Status 01 waiting, 03 paid, 05 closed}.
		string Abc(string body)
		{
			int start = body.IndexOf('{', body.IndexOf("\"Message\"")), end = body.LastIndexOf(",\"Signature-Algorithm\"");
			xdic j = xjson.to_dic(body), trx = xdic_ext.query(j, "Message.TrxRequest") as xdic;
			if (start < 0 || end < start || !RsaVerify("abc", body.Substring(start, end - start), j.GetString("Signature"), "SHA1"))
				return xjson.to_string(new xdic("MSG", new xdic("Message", new xdic("ReturnCode", "2307", "ErrorMessage", "验签失败"))));
			xdic order = trx["Order"] as xdic;
			Order o = order != null ? Keep(order.GetString("OrderNo"), order.GetDecimal("OrderAmount")) : Find(trx.GetString("OrderNo"));
			string status = o == null ? "AP6404" : State(o, "01", "03", "05");
			string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json("OrderNo", o?.Id, "OrderAmount", o?.Amount, "Status", status)));
			return xjson.to_string(new xdic("MSG", new xdic("Message", new xdic("ReturnCode", "0000", "ErrorMessage", "",
				"TrxResponse", new xdic("ReturnCode", "0000", "ErrorMessage", "", "Order", encoded)))));
		}

		// 北京亚大: one URL, TranId names the call; RespCode (the query: OldRespCode) 000000 done, USERPAYING waiting, SP0050 closed.
		string Bjyd(xdic j)
		{
			if (!RsaVerify("bjyd", j.GetString("MerId") + "|" + j.GetString("TermId") + "|" + j.GetString("PayLs") + "|" + j.GetString("TraceNo"), j.GetString("sign")))
				return Json("RespCode", "1000", "RespMsg", "验签失败");
			string tran = j.GetString("TranId");
			Order o = tran == "201006" ? Find(j.GetString("OldPayLs")) : tran == "201004" || tran == "201005" ? Find(j.GetString("OldOrderNo"))
				: Keep(j.GetString("MerOrderNo"), j.GetDecimal("TranAmt") / 100);
			if (o == null || tran == "201004" && !Close(o) || tran == "201005" && !Refund(o, j.GetDecimal("RefundAmt") / 100))
				return Json("RespCode", "SP0050", "RespMsg", "交易不存在或不可操作");
			return tran == "201006" ? Json("RespCode", "000000", "OldRespCode", State(o, "USERPAYING", "000000", "SP0050"), "RespMsg", "")
				: Json("RespCode", tran == "201004" || tran == "201005" ? "000000" : "USERPAYING", "RespMsg", "", "MerOrderNo", o.Id);
		}

		// 农行BMP: JSON, sorted fields SHA256withRSA; code + trade_state PROCESSING, SUCCESS (paid or done), CLOSED. Cents.
		string Bmp(string op, xdic j)
		{
			if (!RsaVerify("bmp", Text(j, false, "sign"), j.GetString("sign"))) return Json("code", "FAIL", "message", "验签失败");
			Order o = op == "micropay" ? Keep(j.GetString("out_trade_no"), j.GetDecimal("total_fee") / 100) : Find(j.GetString(op == "refund" ? "transaction_id" : "out_trade_no"));
			if (o == null || op == "reverse" && !Close(o) || op == "refund" && !Refund(o, j.GetDecimal("refund_fee") / 100)) return Json("code", "FAIL", "message", "订单不可操作");
			return Json("code", "SUCCESS", "out_trade_no", o.Id, "transaction_id", o.TradeNo,
				"trade_state", op == "reverse" || op == "refund" ? "SUCCESS" : State(o, "PROCESSING", "SUCCESS", "CLOSED"));
		}

		// 建行: form; ccbParam = URL-encoded base64 (+ as ,) of DES(UTF-16BE "k=v&..&SIGN=MD5(k=v..+MD5 key)"), the DES key 8 characters of
		// the public key's last 30; TXCODE PAY100 pay, PAY102 query, PAY103 cancel; RESULT U waiting, Y paid or done, N closed or refused.
		string Ccb(xdic f)
		{
			string text = "", key = Keys["ccb.des"];
			key = (key.Length >= 30 ? key.Substring(key.Length - 30) : key).Substring(0, Math.Min(8, key.Length));
			try
			{
				byte[] data = Convert.FromBase64String(Uri.UnescapeDataString(f.GetString("ccbParam")).Replace(',', '+'));
				byte[] k = Encoding.GetEncoding("ISO-8859-1").GetBytes(key);
				using (var des = new DESCryptoServiceProvider { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
					text = Encoding.BigEndianUnicode.GetString(des.CreateDecryptor(k, k).TransformFinalBlock(data, 0, data.Length));
			}
			catch { }
			int at = text.LastIndexOf("&SIGN=");
			if (at < 0 || Md5(text.Substring(0, at) + Keys["ccb"]) != text.Substring(at + 6)) return Json("RESULT", "N", "ERRMSG", "验签失败");
			xdic p = Form(text.Substring(0, at));
			string tx = p.GetString("TXCODE");
			Order o = tx == "PAY100" ? Keep(p.GetString("ORDERID"), p.GetDecimal("AMOUNT")) : Find(p.GetString("ORDERID"));
			if (o == null || tx == "PAY103" && !Close(o)) return Json("RESULT", "N", "ERRMSG", "未查询到该订单");
			return Json("RESULT", tx == "PAY103" ? "Y" : State(o, "U", "Y", "N"), "ERRMSG", "", "ORDERID", o.Id, "AMOUNT", o.Amount, "TRACEID", o.TradeNo);
		}

		// 重庆农信: query string {appId, method, .., sign} and the bizInfo JSON as the body, SHA256withRSA over the sorted fields with bizInfo;
		// code 00000000, bizInfo.rspCode 111111 waiting, 000000 paid or done, FFFFFF closed.
		string Cqns(HttpListenerRequest request, string body)
		{
			var fields = new xdic("bizInfo", body);
			foreach (string k in request.QueryString.AllKeys) fields[k] = request.QueryString[k];
			if (!RsaVerify("cqns", Text(fields, false, "sign"), fields.GetString("sign"))) return Json("code", "10000001", "msg", "验签失败", "bizInfo", Json("rspMsg", "验签失败"));
			xdic b = xjson.to_dic(body);
			string method = fields.GetString("method");
			Order o = method == "PAYI1SM0001" ? Keep(b.GetString("docId"), b.GetDecimal("txAmt") / 100) : Find(b.GetString("origTellerSeq"));
			if (o == null || method == "PAYI1SM0003" && !Refund(o, b.GetDecimal("noteAmt") / 100)) return Json("code", "00000000", "bizInfo", Json("rspCode", "FFFFFF", "rspMsg", "订单不可操作"));
			return Json("code", "00000000", "msg", "", "bizInfo", Json("rspCode", method == "PAYI1SM0003" ? "000000" : State(o, "111111", "000000", "FFFFFF"), "rspMsg", ""));
		}

		// 贵州农信: {AgwHead (signature), AgwBody}, SHA256withRSA over "head=<head>&body=<body>"; AgwBody.order_status PAYING, SUCCESS, CLOSE.
		string Gznx(xdic j)
		{
			xdic head = j["AgwHead"] as xdic, b = j["AgwBody"] as xdic;
			string sign = head.GetString("signature");
			head.Remove("signature");
			if (!RsaVerify("gznx", "head=" + xjson.to_string(head) + "&body=" + xjson.to_string(b), sign)) return GznxReply("ORDER_FAIL", "验签失败");
			string code = head.GetString("msg_code");
			Order o = code == "siip_order_create_and_pay" ? Keep(b.GetString("ext_order_no"), b.GetDecimal("total_amt") / 100)
				: Find(b.GetString(code == "siip_order_refund" ? "main_order_no" : "query_no"));
			if (o == null || code == "siip_order_refund" && !Refund(o, b.GetDecimal("refund_amt") / 100)) return GznxReply("ORDER_FAIL", "原订单号或退款金额无效");
			return GznxReply(code == "siip_order_refund" ? "SUCCESS" : State(o, "PAYING", "SUCCESS", "CLOSE"), "");
		}

		static string GznxReply(string status, string message) => xjson.to_string(new xdic("AgwHead", new xdic("version", "3.0.1"),
			"AgwBody", new xdic("result_code", status == "ORDER_FAIL" ? "FAIL" : "SUCCESS", "order_status", status, "err_msg", message)));

		/// <summary>The HTTP headers 河南农信 signs beside the payload's fields.</summary>
		static readonly string[] HnnxHeaders = { "appCode", "version", "sequenceId", "timestamp", "charset", "algorithm", "deviceId", "channelId", "branchId" };

		// 河南农信: form {payload JSON, signature hex}, transCode and the rest of the signed fields in the HTTP headers; SHA256withRSA over
		// the sorted k=URL-encoded(v); code 000000, payload.TransStatus 5 waiting, 0 paid, 1 closed.
		string Hnnx(HttpListenerRequest request, xdic f)
		{
			xdic payload = xjson.to_dic(f.GetString("payload")), signed = new xdic();
			foreach (string h in HnnxHeaders) signed[h] = request.Headers[h] ?? "";
			foreach (var kv in payload.Where(kv => kv.Value != null)) signed[kv.Key] = kv.Value;
			string text = string.Join("&", signed.Keys.OrderBy(k => k, StringComparer.Ordinal)
				.Select(k => k + "=" + Regex.Replace(Uri.EscapeDataString(signed.GetString(k)), "%[0-9a-f]{2}", m => m.Value.ToUpper())));
			if (!RsaVerify("hnnx", text, f.GetString("signature"), "SHA256", true)) return Json("code", "PAY1001", "message", "验签失败");
			string tx = request.Headers["transCode"] ?? "";
			Order o = tx.EndsWith("coretoall") ? Keep(payload.GetString("MerSeqNbr"), payload.GetDecimal("TransAmt"))
				: tx.EndsWith("qryQrOrderStatus") ? Find(payload.GetString("MerSeqNbr")) : tx.EndsWith("returntrans") ? Find(payload.GetString("OrigMerSeqNbr")) : null;
			if (o == null || tx.EndsWith("returntrans") && !Refund(o, payload.GetDecimal("OrigTransAmt"))) return Json("code", "PAY1003", "message", "交易码或原交易无效");
			return Json("code", "000000", "message", "", "payload", Json("MerSeqNbr", o.Id, "TransStatus", tx.EndsWith("returntrans") ? "0" : State(o, "5", "0", "1")));
		}

		// 工行: form, SHA256withRSA over "<path>?<sorted fields>"; response_biz_content {return_code, pay_status 0 waiting, 1 paid, 2 closed, -1 failed}. Cents.
		string Icbc(string path, xdic f)
		{
			if (!RsaVerify("icbc", path + "?" + Text(f, false, "sign"), f.GetString("sign"))) return IcbcReply("-1", "验签失败", "-1", null);
			xdic biz = xjson.to_dic(f.GetString("biz_content"));
			bool pay = path.EndsWith("/pay") || path.EndsWith("/pay/V2"), reverse = path.Contains("reverse"), refund = path.Contains("reject") || path.Contains("return");
			Order o = pay ? Keep(biz.GetString("out_trade_no"), biz.GetDecimal("order_amt") / 100) : Find(biz.GetString("out_trade_no"));
			if (o == null || reverse && !Close(o) || refund && !Refund(o, biz.GetDecimal("reject_amt") / 100)) return IcbcReply("4000", "订单或退货金额无效", "", o);
			return IcbcReply("0", "", State(o, "0", "1", "2"), o);
		}

		static string IcbcReply(string code, string message, string status, Order o) => xjson.to_string(new xdic("response_biz_content",
			new xdic("return_code", code, "return_msg", message, "pay_status", status, "out_trade_no", o?.Id, "order_id", o?.TradeNo), "sign", ""));

		// 交行新一代: form, SHA256withRSA over "<path>?<sorted fields>"; rsp_biz_content {biz_state, rsp_head.response_status P/S/F,
		// rsp_body.order_status WAITPAY, PAIED, CLOSED}.
		string Jhxyd(string path, xdic f)
		{
			if (!RsaVerify("jhxyd", path + "?" + Text(f, false, "sign"), f.GetString("sign"))) return JhxydReply("F", "F", null, "验签失败");
			xdic body = xdic_ext.query(xjson.to_dic(f.GetString("biz_content")), "req_body") as xdic;
			bool pay = path.Contains("MPNG210002"), close = path.Contains("MPNG020705");
			Order o = pay ? Keep(body.GetString("pay_mer_tran_no"), body.GetDecimal("total_amount")) : Find(body.GetString("pay_mer_tran_no"));
			if (o == null || close && !Close(o)) return JhxydReply("S", "F", o, "订单不可操作");
			return JhxydReply("S", pay ? "P" : "S", o, "");
		}

		static string JhxydReply(string biz, string head, Order o, string message) => xjson.to_string(new xdic("rsp_biz_content", new xdic("biz_state", biz,
			"rsp_head", new xdic("response_status", head, "response_msg", message),
			"rsp_body", new xdic("pay_mer_tran_no", o?.Id, "order_status", o == null ? "" : State(o, "WAITPAY", "PAIED", "CLOSED")))));

		// 蜀信e: form, SHA256withRSA over the sorted fields (a PFX's key); respCode, orderState 04 waiting, 00 paid or done, 09 closed, 13 refused.
		string Sxe(xdic f)
		{
			if (!RsaVerify("sxe", Text(f, false, "signature"), f.GetString("signature"))) return Json("respCode", "9999999999", "respMsg", "验签失败", "orderState", "13");
			string service = f.GetString("service");
			Order o = service == "ebapOrdPay0007" ? Keep(f.GetString("reqSsn"), f.GetDecimal("orderAmt")) : Find(f.GetString("origReqSsn"));
			bool refund = service == "ebapOrdRefund0001";
			if (o == null || refund && !Refund(o, f.GetDecimal("orderAmt"))) return Json("respCode", "2000000001", "respMsg", "订单或退款金额无效", "orderState", "13");
			return Json("respCode", "0000000000", "respMsg", "", "reqSsn", o.Id, "orderState", refund ? "00" : State(o, "04", "00", "09"));
		}

		// 陕西邮政: "json=" {a: getMchKey, e: merchant, p: password} hands out the gateway's public key; else "s=" RSA blocks + merchant number,
		// the blocks deciphering to {a: payScan | payChk | tuikuan, ..}; f 2 waiting, 1 paid or done, 0 closed or refused.
		string Sxyz(string body)
		{
			string merchant = Keys["sxyz.mcht"];
			if (body.StartsWith("json="))
			{
				xdic ask = xjson.to_dic(Uri.UnescapeDataString(body.Substring(5).Replace('+', ' ')));
				if (ask.GetString("e") != merchant || ask.GetString("p") != Keys["sxyz"]) return Json("f", "0", "m", "商户号或密码错误");
				return xjson.to_string(new xdic("f", "1", "m", "", "d", new xdic("k", "-----BEGIN PUBLIC KEY-----\n" + PublicKey + "\n-----END PUBLIC KEY-----")));
			}
			xdic a;
			try { a = xjson.to_dic(RsaDecrypt(PrivateKey, body.Substring(2, body.Length - 2 - merchant.Length))); }
			catch { return Json("f", "0", "m", "解密失败"); }
			if (!body.EndsWith(merchant) || a == null) return Json("f", "0", "m", "解密失败");
			string call = a.GetString("a");
			Order o = call == "payScan" ? Keep(a.GetString("oo"), a.GetDecimal("j")) : Find(a.GetString("o"));
			if (o == null || call == "tuikuan" && !Refund(o, a.GetDecimal("tj"))) return Json("f", "0", "m", "订单不可操作");
			return Json("f", call == "tuikuan" ? "1" : State(o, "2", "1", "0"), "m", "", "o", o.Id);
		}

		// 银盛: form, SHA1withRSA over the sorted fields; <method>_response {code 10000, trade_status WAIT_BUYER_PAY, TRADE_SUCCESS, TRADE_CLOSED, TRADE_*_REFUND}.
		string Yszf(xdic f)
		{
			string method = f.GetString("method"), key = method.Replace('.', '_') + "_response";
			if (!RsaVerify("yszf", Text(f, false, "sign"), f.GetString("sign"), "SHA1"))
				return xjson.to_string(new xdic(key, new xdic("code", "40004", "msg", "Business Failed", "sub_msg", "验签失败"), "sign", ""));
			xdic biz = xjson.to_dic(f.GetString("biz_content"));
			Order o = method.EndsWith("barcodepay") ? Keep(biz.GetString("out_trade_no"), biz.GetDecimal("total_amount")) : Find(biz.GetString(method.EndsWith("refund") ? "trade_no" : "out_trade_no"));
			if (o == null || method.EndsWith("close") && !Close(o) || method.EndsWith("refund") && !Refund(o, biz.GetDecimal("refund_amount")))
				return xjson.to_string(new xdic(key, new xdic("code", "40004", "msg", "Business Failed", "sub_msg", "订单不可操作"), "sign", ""));
			string status = method.EndsWith("refund") ? (o.Refunded == o.Amount ? "TRADE_ALL_REFUND" : "TRADE_PART_REFUND") : State(o, "WAIT_BUYER_PAY", "TRADE_SUCCESS", "TRADE_CLOSED");
			return xjson.to_string(new xdic(key, new xdic("code", "10000", "msg", "Success", "sub_msg", "", "out_trade_no", o.Id, "trade_no", o.TradeNo, "trade_status", status), "sign", ""));
		}

		// 银联商务: JSON, Authorization "OPEN-BODY-SIG AppId, Timestamp, Nonce, Signature = base64 HMAC-SHA256(secret, AppId + Timestamp + Nonce + hex SHA-256 of the body)";
		// errCode 00 done (the pay: USERPAYING waiting), the query's orderStatus WAIT_BUYER_PAY, TRADE_SUCCESS, TRADE_CLOSED. Cents.
		string Ylsw(string op, HttpListenerRequest request, string body)
		{
			Match m = Regex.Match(request.Headers["Authorization"] ?? "", "AppId=\"(.*?)\", Timestamp=\"(.*?)\", Nonce=\"(.*?)\", Signature=\"(.*?)\"");
			string hash = xapi.hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(body)));
			using (var hmac = new HMACSHA256(Encoding.ASCII.GetBytes(Keys["ylsw"])))
				if (!m.Success || Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value + hash))) != m.Groups[4].Value)
					return Json("errCode", "ER", "subMsg", "签名错误");
			xdic j = xjson.to_dic(body);
			Order o = op == "pay" ? Keep(j.GetString("merchantOrderId"), j.GetDecimal("transactionAmount") / 100) : Find(j.GetString("merchantOrderId"));
			if (o == null || op == "voidpayment" && !Close(o) || op == "refund" && !Refund(o, j.GetDecimal("transactionAmount") / 100)) return Json("errCode", "ER", "subMsg", "订单不可操作");
			return Json("errCode", op == "pay" ? "USERPAYING" : "00", "subMsg", "", "merchantOrderId", o.Id, "orderStatus", State(o, "WAIT_BUYER_PAY", "TRADE_SUCCESS", "TRADE_CLOSED"));
		}

		// 自贡银行: form params=JSON; apikey/get {mchntNo} hands out the HMAC key and the gateway's public key; the others are signed
		// base64 HMAC-SHA256(apiKey, sorted k=v + "&key=" apiKey), the scanned code RSA-enciphered; code 0, data.status 1 waiting, 2 paid, 3 closed.
		string Zgyh(string path, xdic p)
		{
			string merchant = Keys["zgyh"];
			if (path.EndsWith("/apikey/get"))
			{
				if (p.GetString("mchntNo") != merchant) return Json("code", 1, "err_msg", "商户不存在");
				_apiKey = Guid.NewGuid().ToString("N");
				return xjson.to_string(new xdic("code", 0, "data", new xdic("apiKey", _apiKey, "keyIdx", "1", "publicKey", PublicKey)));
			}
			using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_apiKey)))
				if (p.GetString("mchntNo") != merchant || Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(Text(p, false, "sign") + "&key=" + _apiKey))) != p.GetString("sign"))
					return Json("code", 1, "err_msg", "签名错误");
			bool pay = path.EndsWith("/unified") && RsaDecrypt(PrivateKey, p.GetString("authCode")) != "", refund = path.EndsWith("/refund");
			Order o = pay ? Keep(p.GetString("outOrderNo"), p.GetDecimal("transAmt") / 100) : Find(p.GetString(refund ? "orderNo" : "outOrderNo"));
			if (o == null || refund && !Refund(o, p.GetDecimal("refundAmt") / 100)) return Json("code", 1, "err_msg", "原订单号或退款金额无效");
			return xjson.to_string(new xdic("code", 0, "err_msg", "", "data", new xdic("outOrderNo", o.Id, "transAmt", (int)(o.Amount * 100), "status", refund ? "2" : State(o, "1", "2", "3"))));
		}
	}
}
