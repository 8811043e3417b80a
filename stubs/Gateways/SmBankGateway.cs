// Stand-in for the bank gateways of the providers that sign with SM2/SM3 and seal with SM4 (or
// MD5 and AES): one dialect per bank, chosen by the first segment of the path (the gateways
// setting points each bank's host at Url + "/<dialect>"). Each dialect checks the request's
// signature with the merchant keys the bank holds, keeps the orders, answers "waiting" until the
// test's MarkPaid, closes an order on cancel, and answers in the bank's own form.
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using g;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using Stubs.Platforms;
using Hex = Org.BouncyCastle.Utilities.Encoders.Hex;

namespace Stubs.Gateways
{
	public sealed class SmBankGateway : LoopbackGateway
	{
		/// <summary>The merchants' SM2 pairs (the bank checks with the public half) and signing keys.</summary>
		public (byte[] pub, byte[] priv) Cqyh, Xyd, Ycyh, Evlara, Lzyh;
		public string Sm3Key, Md5Key, LzyhSecret;
		/// <summary>The welrarex platform (scnx), with its keys and the app's.</summary>
		public WelrarexPlatform Welrarex { get; private set; }
		public const string WelrarexSecret = "5c2e8a41-7b9d-4f06-a3e1-d0c6b8f24a97";
		/// <summary>The envelope keys shared with the merchants, and the bank's own pair (evlara signs its replies).</summary>
		public readonly string Sm4Key = Key(16), AesKey = Key(16), LzyhSm4 = Key(32);
		public readonly (byte[] pub, byte[] priv) EvlaraBank = Sm.NewKeyPair();
		bool signReply;

		public SmBankGateway() => ChangeMerchantKeys();

		/// <summary>The bank takes new keys for its merchants: what the store signs with its old ones is refused from now on.</summary>
		public void ChangeMerchantKeys()
		{
			(Cqyh, Xyd, Ycyh, Evlara, Lzyh) = (Sm.NewKeyPair(), Sm.NewKeyPair(), Sm.NewKeyPair(), Sm.NewKeyPair(), Sm.NewKeyPair());
			(Sm3Key, Md5Key, LzyhSecret) = (Key(32), Key(32), Key(32));
			Welrarex = new WelrarexPlatform(WelrarexSecret, Scnx);
		}

		static string Key(int length) => Guid.NewGuid().ToString("N").Substring(0, length);
		static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
		static string Json(params object[] pairs) => xjson.to_string(new xdic(pairs));

		/// <summary>key=value of the non-empty fields in ordinal key order, joined by &amp;.</summary>
		static string Canonical(xdic fields, string skip = null) => string.Join("&", fields.Where(kv => kv.Key != skip && fields.GetString(kv.Key).Length > 0)
			.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + fields.GetString(kv.Key)));

		/// <summary>The status word of the order: waiting, paid, or closed (also for an unknown order).</summary>
		static string Of(Order o, string waiting, string paid, string closed) => o?.State == OrderState.Waiting ? waiting : o?.State == OrderState.Paid ? paid : closed;

		Order Close(string no)
		{
			Order o = Find(no);
			if (o != null) o.State = OrderState.Closed;
			return o;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			string path = request.Url.AbsolutePath;
			int slash = path.IndexOf('/', 1);
			string rest = path.Substring(slash), op = rest.Substring(rest.LastIndexOf('/') + 1);
			signReply = false;
			switch (path.Substring(1, slash - 1))
			{
				case "cqyh": return CqyhAnswer(request, op, body);
				case "hxt": return HxtAnswer(op, (xdic)xjson.to_object(body));
				case "ykt": return YktAnswer(op, (xdic)xjson.to_object(body));
				case "xyd": return XydAnswer((xdic)xjson.to_object(body));
				case "ycyh": return YcyhAnswer((xdic)xjson.to_object(body));
				case "evlara": return EvlaraAnswer(request.Headers["velmeno-sign"], body);
				case "lzyh": return LzyhAnswer(request, rest, body);
				case "scnx": return Welrarex.Handle(rest, body);
			}
			status = 404;
			return "";
		}

		// cqyh: {signature, payload} with the head fields; the SM2 signature (ID = the SM4 key) covers
		// the HTTP headers, the head and the SM4-sealed payload's fields; the reply's payload is sealed too.
		string CqyhAnswer(HttpListenerRequest r, string op, string body)
		{
			var head = (xdic)xjson.to_object(body);
			string text = Encoding.UTF8.GetString(Sm.Sm4Ecb(false, Utf8(Sm4Key), xapi.unhex(head.GetString("payload"))));
			var q = (xdic)xjson.to_object(text.TrimEnd(Enumerable.Range(0, 17).Select(i => (char)i).ToArray()));
			var signed = new xdic("Content-Type", r.ContentType, "charset", r.Headers["charset"]);
			foreach (var kv in head.Concat(q)) if (kv.Key != "signature" && kv.Key != "payload") signed[kv.Key] = kv.Value;
			if (!Sm.Verify(Cqyh.pub, Utf8(Canonical(signed)), Hex.Decode(head.GetString("signature")), Utf8(Sm4Key)))
				return Json("code", "OPEN0403", "msg", "验签失败");
			string no = q.GetString("TradeNo");
			Order o = Find(no);
			xdic answer;
			switch (op)
			{
				case "OP3136530102000100011500": // unified.trade.micropay
					o = Keep(no, q.GetDecimal("TotalAmt") / 100);
					answer = o.State == OrderState.Paid ? new xdic("PayResult", "0", "ResultCode", "0") : new xdic("NeedQuery", "Y", "ResultCode", "0");
					break;
				case "OP3136530102000100011600": // unified.micropay.reverse
					answer = Close(no) == null ? new xdic("ResultCode", "1", "ErrMsg", "订单不存在") : new xdic("ResultCode", "0");
					break;
				default: // unified.trade.query
					answer = o == null ? new xdic("ResultCode", "1", "ErrMsg", "订单不存在") : new xdic("ResultCode", "0", "TranStatus", Of(o, "USERPAYING", "SUCCESS", "CLOSED"));
					break;
			}
			return Json("code", "000000", "msg", "成功", "payload", xapi.hex(Sm.Sm4Ecb(true, Utf8(Sm4Key), Utf8(xjson.to_string(answer)))));
		}

		// hxt: plain JSON signed by the SM3 digest of its sorted fields and the merchant's key.
		string HxtAnswer(string op, xdic q)
		{
			string sign = Hex.ToHexString(DigestUtilities.CalculateDigest("SM3", Utf8(Canonical(q, "sign") + Sm3Key)));
			if (!sign.Equals(q.GetString("sign"), StringComparison.OrdinalIgnoreCase)) return Json("code", "2051", "msg", "签名验证失败");
			string no = q.GetString("serial");
			string state = op == "qrcode" ? Of(Keep(no, q.GetDecimal("amount") / 100), "USERPAYING", "SUCCESS", "CLOSED")
				: op == "reverse" ? (Close(q.GetString("originalSerial") == "" ? no : q.GetString("originalSerial")) == null ? "NOTFOUND" : "SUCCESS")
				: Of(Find(no), "USERPAYING", "SUCCESS", "NOTFOUND");
			return Json("code", "0", "msg", "成功", "data", new xdic("tradeStatus", state));
		}

		// ykt: {shop_channel, ciphertext}, the request AES-sealed, signed by MD5 of its sorted fields and key=.
		string YktAnswer(string op, xdic outer)
		{
			xdic q;
			using (var aes = new RijndaelManaged { Key = Utf8(AesKey), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
			{
				byte[] sealedBytes = Convert.FromBase64String(outer.GetString("ciphertext"));
				q = (xdic)xjson.to_object(Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(sealedBytes, 0, sealedBytes.Length)));
			}
			string sign;
			using (var md5 = MD5.Create()) sign = BitConverter.ToString(md5.ComputeHash(Utf8(Canonical(q, "sign") + "&key=" + Md5Key))).Replace("-", "");
			if (sign != q.GetString("sign")) return Json("code", "2051", "msg", "签名验证失败");
			switch (op)
			{
				case "scanPay":
					if (q.GetString("code") == "") return Json("code", "900892", "msg", "“扫码支付”参数中Code码不能为空");
					return Keep(q.GetString("order_id"), q.GetDecimal("order_price")).State == OrderState.Paid ? Json("code", "200", "msg", "支付成功") : Json("code", "2", "msg", "等待用户支付");
				case "refundOrder":
					return Close(q.GetString("out_order_id")) == null ? Json("code", "2003", "msg", "订单号不存在") : Json("code", "200", "msg", "退款成功", "data", new xdic("status", "12"));
				default:
					Order o = Find(q.GetString("out_order_id"));
					return o == null ? Json("code", "2003", "msg", "订单号不存在") : Json("code", "200", "msg", "查询成功", "data", new xdic("status", Of(o, "2", "12", "6")));
			}
		}

		// xyd: {mchntCd, data, sign}, SM2 (ID = the merchant number) over the sorted data fields.
		string XydAnswer(xdic q)
		{
			var d = (xdic)q["data"];
			if (!Sm.Verify(Xyd.pub, Utf8(Canonical(d)), Hex.Decode(q.GetString("sign")), Utf8(q.GetString("mchntCd"))))
				return Json("respCode", "01", "respDesc", "验签失败");
			string state;
			switch (d.GetString("transType"))
			{
				case "1101": state = Of(Keep(d.GetString("traceNo"), d.GetDecimal("transAmount") / 100), "01", "02", "04"); break;
				case "1105": state = Close(d.GetString("origTraceNo")) == null ? "06" : "02"; break;
				default: state = Of(Find(d.GetString("traceNo")), "01", "02", "06"); break;
			}
			return Json("respCode", "00", "respDesc", "成功", "transInfo", new xdic("transStatus", state));
		}

		// ycyh: flat JSON whose signature is SM2 (upper-case hex text) over the values of the signed fields joined by spaces.
		string YcyhAnswer(xdic q)
		{
			string text = string.Join(" ", "txnCode,platformID,reqTraceID,reqDate,txnAMT,mchtNo,respCd".Split(',').Where(q.ContainsKey).Select(k => q.GetString(k).Trim()));
			if (!Sm.Verify(Ycyh.pub, Utf8(text), Hex.Decode(q.GetString("signature")))) return Json("respCd", "9999", "respMsg", "验签失败");
			switch (q.GetString("txnCode"))
			{
				case "8003":
					return Keep(q.GetString("reqTraceID"), q.GetDecimal("txnAMT")).State == OrderState.Paid ? Json("respCd", "0000", "respMsg", "交易成功")
						: Json("respCd", "4444", "respMsg", "交易处理中", "txnSta", "02");
				case "8010":
					return Close(q.GetString("orgReqTraceID")) == null ? Json("respCd", "9001", "respMsg", "原交易不存在") : Json("respCd", "0000", "respMsg", "关单成功", "txnSta", "03");
				default:
					Order o = Find(q.GetString("orgReqTraceID"));
					return o == null ? Json("respCd", "9001", "respMsg", "原交易不存在") : Json("respCd", "0000", "respMsg", "查询成功", "txnSta", Of(o, "02", "03", "04"));
			}
		}

		// evlara: {"request":{..}} signed in the velmeno-sign header (SM2 with SHA-256); the reply is signed the same way.
		string EvlaraAnswer(string sign, string body)
		{
			var q = (xdic)((xdic)xjson.to_object(body))["request"];
			signReply = true;
			if (!Sm.Verify(Evlara.pub, Utf8(body), Hex.Decode(sign ?? ""), null, new Sha256Digest()))
				return Json("response", new xdic("code", "100003", "subCode", "100003", "subMsg", "验签失败"));
			string state;
			switch (q.GetString("service"))
			{
				case "PassiveScan": state = Of(Keep(q.GetString("tradeNo"), q.GetDecimal("totalAmt") / 100), "0", "1", "3"); break;
				case "CloseOrder": state = Close(q.GetString("originTradeNo")) == null ? "2" : "1"; break;
				default: state = Of(Find(q.GetString("tradeNo")), "0", "1", "3"); break;
			}
			return Json("response", new xdic("code", "000000", "subCode", "000000", "subMsg", "成功", "state", state));
		}

		protected override xdic ReplyHeaders(string reply) =>
			signReply ? new xdic("velmeno-sign", Hex.ToHexString(Sm.Sign(EvlaraBank.priv, Utf8(reply), null, new Sha256Digest())).ToUpperInvariant()) : null;

		// lzyh: the Sign header is base64 SM3 of path&body&merchant&time and the key; getSm4Key hands
		// out the session key SM2-sealed (C1C3C2) to the merchant, the other calls are SM4-sealed (base64) both ways.
		string LzyhAnswer(HttpListenerRequest r, string path, string body)
		{
			string sign = Convert.ToBase64String(DigestUtilities.CalculateDigest("SM3", Utf8(path + "&" + body + "&" + r.Headers["Mer-Id"] + "&" + r.Headers["Time-Stamp"] + LzyhSecret)));
			if (sign != r.Headers["Sign"]) return Json("code", "00000300", "msg", "验签失败");
			if (path.EndsWith("/getSm4Key"))
				return Json("code", "00000200", "msg", "成功", "data", new xdic("sm4Key", xapi.hex(Sm.Encrypt(Sm.Public(Lzyh.pub), Utf8(LzyhSm4), true, true))));
			var q = (xdic)xjson.to_object(Encoding.UTF8.GetString(Sm.Sm4Ecb(false, Hex.Decode(LzyhSm4), Convert.FromBase64String(body), true)));
			string no = q.GetString("outTradeNo");
			Order o = path.EndsWith("/trade/pay") ? Keep(no, q.GetDecimal("totalAmount")) : Find(no);
			string reply = Json("code", "00000200", "msg", "成功", "data", new object[] { new xdic("outTradeNo", no, "orderStatus", Of(o, "PAYING", "SUCCESS", "FAIL")) });
			return Convert.ToBase64String(Sm.Sm4Ecb(true, Hex.Decode(LzyhSm4), Utf8(reply), true));
		}

		// scnx: the welrarex platform has opened the request; the body's reqSsn/origReqSsn name the order.
		xdic Scnx(string path, xdic q)
		{
			string no = q.GetString("origReqSsn");
			switch (path.Substring(path.LastIndexOf('/') + 1))
			{
				case "OPC321560202000100000000":
					return new xdic("respCode", "00", "respMsg", "成功", "orderState", Of(Keep(q.GetString("reqSsn"), q.GetDecimal("orderAmt")), "10", "00", "09"));
				case "OPC321560202000100001000":
					return Close(no) == null ? new xdic("respCode", "EBAP001006", "respMsg", "原交易不存在") : new xdic("respCode", "00", "respMsg", "撤销成功", "orderState", "00");
				default:
					return new xdic("respCode", "00", "respMsg", "成功", "orderState", Of(Find(no), "10", "00", "09"));
			}
		}
	}
}
