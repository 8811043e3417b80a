// Stand-in for tzyh's bank gateway, which the client library (stubs/TZBClient) talks to: getToken
// checks the app's SHA-256 signature under its secret and hands out a token and a random secret;
// each call then carries the token and the merchant's SHA256withRSA signature of its body and that
// secret. Replies hold their data AES-sealed (base64) under a fresh key, which "signature" carries
// RSA-sealed to the merchant. It keeps the orders ({reqHeader, reqBody}: orderNo on pay,
// orderFlowNo on query, mer_order_id on close).
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using g;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace Stubs.Gateways
{
	public sealed class TzyhGateway : LoopbackGateway
	{
		public readonly string AppKey = Guid.NewGuid().ToString("N"), AppSecret = Guid.NewGuid().ToString("N");
		/// <summary>The merchant's private key as the store holds it: base64 PKCS#8.</summary>
		public readonly string MerchantKey;
		/// <summary>The merchant's public key as the bank has it.</summary>
		AsymmetricKeyParameter merchant;
		readonly Dictionary<string, string> tokens = new Dictionary<string, string>();

		public TzyhGateway()
		{
			AsymmetricCipherKeyPair pair = NewPair();
			MerchantKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded());
			merchant = pair.Public;
		}

		static AsymmetricCipherKeyPair NewPair()
		{
			var g = new RsaKeyPairGenerator();
			g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
			return g.GenerateKeyPair();
		}

		/// <summary>The bank takes a new key for the merchant: what the store signs with its old one is refused from now on.</summary>
		public void ChangeMerchantKeys() => merchant = NewPair().Public;

		static string Sha256(string text)
		{
			using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			var q = (xdic)xjson.to_object(body);
			if (request.Url.AbsolutePath.EndsWith("/auth/getToken"))
			{
				if (q.GetString("appKey") != AppKey || q.GetString("sign") != Sha256(AppKey + q.GetString("clientIp") + q.GetString("timestamp") + AppSecret))
					return xjson.to_string(new xdic("retType", "E", "retCode", "10000003", "retMsg", "签名错误"));
				string token = Guid.NewGuid().ToString("N"), secret = Guid.NewGuid().ToString("N").Substring(0, 16);
				tokens[token] = secret;
				return xjson.to_string(new xdic("retType", "S", "retCode", "00000000", "token", token, "randomSec", secret));
			}
			if (!tokens.TryGetValue(request.Headers["token"] ?? "", out string randomSec)) return xjson.to_string(new xdic("code", "1000", "msg", "令牌无效"));
			ISigner verifier = SignerUtilities.GetSigner("SHA256withRSA");
			verifier.Init(false, merchant);
			byte[] signed = Encoding.UTF8.GetBytes(body + randomSec);
			verifier.BlockUpdate(signed, 0, signed.Length);
			if (!verifier.VerifySignature(Convert.FromBase64String(request.Headers["sign"] ?? ""))) return xjson.to_string(new xdic("code", "1003", "msg", "sign验签报错"));
			var b = (xdic)q["reqBody"];
			string path = request.Url.AbsolutePath, state;
			Order o = path.EndsWith("/payClose") ? Find(b.GetString("mer_order_id")) : path.EndsWith("/payQueryOrder") ? Find(b.GetString("orderFlowNo"))
				: Keep(b.GetString("orderNo"), b.GetDecimal("trxAmt"));
			if (o != null && path.EndsWith("/payClose")) o.State = OrderState.Closed;
			state = o == null ? "3" : path.EndsWith("/payClose") ? "1" : o.State == OrderState.Waiting ? "0" : o.State == OrderState.Paid ? "1" : "5";
			string key = Guid.NewGuid().ToString("N").Substring(0, 16);
			byte[] data = Encoding.UTF8.GetBytes(xjson.to_string(new xdic("order_status", state, "trade_no", o?.TradeNo)));
			string sealedData;
			using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
				sealedData = Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length));
			var rsa = new Pkcs1Encoding(new RsaEngine());
			rsa.Init(true, merchant);
			byte[] k = Encoding.UTF8.GetBytes(key);
			return xjson.to_string(new xdic("code", "0000", "msg", "成功", "signature", Convert.ToBase64String(rsa.ProcessBlock(k, 0, k.Length)), "data", sealedData));
		}
	}
}
