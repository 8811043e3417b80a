// Stand-in for the Alipay open API gateway that g.alipay.AlipayApi posts to: checks the RSA
// (SHA-1) signature of the app's form against the app's public key, keeps the trades in memory,
// answers alipay.trade.pay, .query, .cancel and .refund, and signs each reply with its own key.
// A trade waits for the buyer (pay: code 10003; query: WAIT_BUYER_PAY) until the test's MarkPaid.
// CreateKeys makes key pairs in the text form the Aop.Api stand-in reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Aop.Api.Util;
using g;

namespace Stubs.Gateways
{
	public class AlipayGateway : LoopbackGateway
	{
		readonly string _appId, _appPublicKey, _privateKey;

		/// <summary>The gateway's public key, which checks its replies.</summary>
		public string PublicKey { get; }

		public AlipayGateway(string appId, string appPublicKey)
		{
			_appId = appId;
			_appPublicKey = appPublicKey;
			CreateKeys(out _privateKey, out string publicKey);
			PublicKey = publicKey;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			var form = HttpUtility.ParseQueryString(body, Encoding.UTF8);
			string content = string.Join("&", form.AllKeys.Where(k => k != "sign" && form[k] != "").OrderBy(k => k, StringComparer.Ordinal).Select(k => k + "=" + form[k]));
			string method = form["method"] ?? "";
			if (form["app_id"] != _appId || !AlipaySignature.RSACheckContent(content, form["sign"] ?? "", _appPublicKey, "utf-8", false))
				return reply("error_response", new xdic("code", "40002", "msg", "Invalid Arguments", "sub_code", "isv.invalid-signature"));

			xdic biz = xjson.to_dic(form["biz_content"]);
			string key = method.Replace('.', '_') + "_response";
			if (method == "alipay.trade.pay")
				return reply(key, ok(Keep(biz.str("out_trade_no"), biz.GetDecimal("total_amount")), "10003", "Waiting for the buyer to pay"));
			Order trade = Find(biz.str("trade_no") != "" ? biz.str("trade_no") : biz.str("out_trade_no"));
			if (trade == null)
				return reply(key, new xdic("code", "40004", "msg", "Business Failed", "sub_code", "ACQ.TRADE_NOT_EXIST"));
			switch (method)
			{
			case "alipay.trade.query":
				return reply(key, ok(trade).add("trade_status", trade.State == OrderState.Paid ? "TRADE_SUCCESS" : trade.State == OrderState.Closed ? "TRADE_CLOSED" : "WAIT_BUYER_PAY", true));
			case "alipay.trade.cancel":
				bool paid = trade.State == OrderState.Paid;
				trade.State = OrderState.Closed;
				return reply(key, ok(trade).add("retry_flag", "N", true).add("action", paid ? "refund" : "close", true));
			case "alipay.trade.refund":
				decimal refunded = trade.Refunded + biz.GetDecimal("refund_amount");
				if (trade.State != OrderState.Paid || refunded > trade.Amount)
					return reply(key, new xdic("code", "40004", "msg", "Business Failed", "sub_code", "ACQ.REFUND_AMT_NOT_EQUAL_TOTAL"));
				trade.Refunded = refunded;
				return reply(key, ok(trade).add("refund_fee", refunded.ToString("0.00"), true).add("fund_change", "Y", true));
			default:
				return reply("error_response", new xdic("code", "40004", "msg", "Business Failed", "sub_code", "isv.invalid-method"));
			}
		}

		static xdic ok(Order trade, string code = "10000", string msg = "Success") =>
			new xdic("code", code, "msg", msg, "trade_no", trade.TradeNo, "out_trade_no", trade.Id, "total_amount", trade.Amount.ToString("0.00"));

		string reply(string key, xdic response)
		{
			string json = xjson.to_string(response);
			return "{\"" + key + "\":" + json + ",\"sign\":\"" + AlipaySignature.Sign(json, _privateKey, "utf-8") + "\"}";
		}

		/// <summary>A new RSA key pair: the private key as base64 PKCS#1 DER, the public key as
		/// base64 SubjectPublicKeyInfo DER.</summary>
		public static void CreateKeys(out string privateKey, out string publicKey)
		{
			using (var rsa = new RSACryptoServiceProvider(2048))
			{
				RSAParameters p = rsa.ExportParameters(true);
				privateKey = Convert.ToBase64String(tlv(0x30, integer(new byte[] { 0 }), integer(p.Modulus), integer(p.Exponent), integer(p.D),
					integer(p.P), integer(p.Q), integer(p.DP), integer(p.DQ), integer(p.InverseQ)));
				byte[] rsaEncryption = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x05, 0x00 };
				publicKey = Convert.ToBase64String(tlv(0x30, tlv(0x30, rsaEncryption),
					tlv(0x03, new byte[] { 0 }, tlv(0x30, integer(p.Modulus), integer(p.Exponent)))));
			}
		}

		static byte[] integer(byte[] v) => tlv(0x02, v[0] >= 0x80 ? new byte[] { 0 } : new byte[0], v);

		static byte[] tlv(byte tag, params byte[][] parts)
		{
			byte[] v = parts.SelectMany(b => b).ToArray();
			byte[] len = v.Length < 0x80 ? new[] { (byte)v.Length }
				: v.Length < 0x100 ? new byte[] { 0x81, (byte)v.Length } : new byte[] { 0x82, (byte)(v.Length >> 8), (byte)v.Length };
			return new[] { tag }.Concat(len).Concat(v).ToArray();
		}
	}
}
