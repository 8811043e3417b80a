// Stand-in for the SwiftPass ("unified.trade.*") gateway that weixin, wft, hwc, gdyt and zgyl post
// to: the request is <xml><k><![CDATA[v]]></k>..</xml>, signed over its non-empty fields but sign,
// sorted, as "k=v&..": sign_type MD5 is the upper-case MD5 of that and "&key=<merchant's key>",
// RSA_1_256 an RSA SHA-256 signature (base64) that the merchant's public key checks. Amounts are
// in fen. The reply is flat CDATA XML (the classes parse it by string replaces): status 0 when
// the request was taken (400 and a message for a refused signature), then result_code 0, or 1
// with err_code (USERPAYING and need_query Y while the buyer has not paid, "Order not exists").
// An order waits until the test's MarkPaid; a reverse closes a waiting one, a refund gives back
// refund_fee of a paid one, a refund query names what was refunded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using g;

namespace Stubs.Gateways
{
	public class SwiftPassGateway : LoopbackGateway
	{
		/// <summary>The merchants' MD5 keys and RSA public keys, by mch_id.</summary>
		public readonly Dictionary<string, string> Keys = new Dictionary<string, string>();
		public readonly Dictionary<string, RSA> PublicKeys = new Dictionary<string, RSA>();

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			contentType = "text/xml";
			var req = new SortedDictionary<string, string>(StringComparer.Ordinal);
			foreach (Match m in Regex.Matches(body, @"<(\w+)><!\[CDATA\[(.*?)\]\]></\1>", RegexOptions.Singleline))
				req[m.Groups[1].Value] = m.Groups[2].Value;
			string mch = req.TryGetValue("mch_id", out string v) ? v : "", sign = req.TryGetValue("sign", out v) ? v : "";
			byte[] signed = Encoding.UTF8.GetBytes(string.Join("&", req.Where(kv => kv.Key != "sign" && kv.Value != "").Select(kv => kv.Key + "=" + kv.Value)));
			bool ok = req.TryGetValue("sign_type", out v) && v == "RSA_1_256"
				? PublicKeys.TryGetValue(mch, out RSA rsa) && Verify(rsa, signed, sign)
				: Keys.TryGetValue(mch, out string key) && xapi.md5(Encoding.UTF8.GetString(signed) + "&key=" + key).ToUpper() == sign;
			if (!ok) return reply(new xdic("status", "400", "message", "签名错误"));

			string service = req.TryGetValue("service", out v) ? v : "", no = req.TryGetValue("out_trade_no", out v) ? v : "";
			Order order = service == "unified.trade.micropay" ? Keep(no, decimal.Parse(req["total_fee"]) / 100) : Find(no);
			if (order == null)
				return reply(new xdic("status", "0", "result_code", "1", "err_code", "Order not exists", "err_msg", "订单不存在"));
			var r = new xdic("status", "0", "result_code", "0", "mch_id", mch, "out_trade_no", order.Id, "transaction_id", order.TradeNo);
			switch (service)
			{
			case "unified.micropay.reverse":
				if (order.State != OrderState.Waiting) return reply(r.add("result_code", "1", true).add("err_code", "REVERSE_REFUSED", true).add("err_msg", "订单不可撤销", true));
				order.State = OrderState.Closed;
				return reply(r.add("recall", "N", true));
			case "unified.trade.micropay":
			case "unified.trade.query":
				if (order.State == OrderState.Waiting && service.EndsWith("micropay"))
					return reply(r.add("result_code", "1", true).add("err_code", "USERPAYING", true).add("need_query", "Y", true).add("err_msg", "需要用户输入支付密码", true));
				r["trade_state"] = order.State == OrderState.Paid ? "SUCCESS" : order.State == OrderState.Closed ? "REVERSE" : "USERPAYING";
				if (order.State == OrderState.Paid) r.add("pay_result", "0", true).add("total_fee", (order.Amount * 100).ToString("0"), true);
				return reply(r);
			case "unified.trade.refund":
				if (order.State != OrderState.Paid || !decimal.TryParse(req.TryGetValue("refund_fee", out v) ? v : "", out decimal fee) || fee <= 0 || order.Refunded + fee / 100 > order.Amount)
					return reply(r.add("result_code", "1", true).add("err_code", "REFUND_REFUSED", true).add("err_msg", "退款金额无效", true));
				order.Refunded += fee / 100;
				return reply(r.add("refund_fee", fee.ToString("0"), true));
			case "unified.trade.refundquery":
				return reply(r.add("refund_count", order.Refunded > 0 ? "1" : "0", true).add("refund_fee_0", (order.Refunded * 100).ToString("0"), true));
			default:
				return reply(new xdic("status", "400", "message", "不支持的接口:" + service));
			}
		}

		static bool Verify(RSA rsa, byte[] data, string sign)
		{
			try { return rsa.VerifyData(data, Convert.FromBase64String(sign), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
			catch (FormatException) { return false; }
		}

		static string reply(xdic r) => "<xml>" + string.Concat(r.Select(kv => "<" + kv.Key + "><![CDATA[" + kv.Value + "]]></" + kv.Key + ">")) + "</xml>";

		/// <summary>A new RSA key: the private key as base64 PKCS#8 DER (the form the providers read), and the key itself.</summary>
		public static RSA CreateKey(out string pkcs8)
		{
			var rsa = new RSACryptoServiceProvider(1024);
			var pair = Org.BouncyCastle.Security.DotNetUtilities.GetRsaKeyPair(rsa);
			pkcs8 = Convert.ToBase64String(Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded());
			return rsa;
		}
	}
}
