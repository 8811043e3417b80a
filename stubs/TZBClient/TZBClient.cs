// Stand-in for the bank's client library TZBClient.dll (not served anywhere), with the two calls
// tzyh makes: tokenRequest asks the gateway for a token, signing the app's key, address and time
// with SHA-256 under its secret; clientRequest posts a request with that token and the merchant's
// SHA256withRSA signature of the request and the token's random secret. Each returns the
// gateway's reply as it comes; tzyh opens it. The bank's public key it is handed is not needed.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using g;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace TZBClient
{
	public class TZBClient
	{
		public static string tokenRequest(string url, string appKey, string appSecret, string ip, string publicKey, string privateKey)
		{
			string time = DateTime.Now.ToString("yyyyMMddHHmmss");
			string sign;
			using (var sha = SHA256.Create())
				sign = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(appKey + ip + time + appSecret))).Replace("-", "").ToLower();
			return Post(url, xjson.to_string(new xdic("appKey", appKey, "clientIp", ip, "timestamp", time, "sign", sign)), new WebHeaderCollection());
		}

		public static string clientRequest(string url, string appKey, string randomSec, string req, string publicKey, string privateKey, string token)
		{
			ISigner signer = SignerUtilities.GetSigner("SHA256withRSA");
			signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey)));
			byte[] signed = Encoding.UTF8.GetBytes(req + randomSec);
			signer.BlockUpdate(signed, 0, signed.Length);
			return Post(url, req, new WebHeaderCollection { { "appKey", appKey }, { "token", token }, { "sign", Convert.ToBase64String(signer.GenerateSignature()) } });
		}

		static string Post(string url, string body, WebHeaderCollection headers)
		{
			var request = (HttpWebRequest)WebRequest.Create(url);
			request.Method = "POST";
			request.ContentType = "application/json; charset=utf-8";
			request.Headers.Add(headers);
			byte[] data = Encoding.UTF8.GetBytes(body);
			using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
			WebResponse response;
			try { response = request.GetResponse(); }
			catch (WebException e) when (e.Response != null) { response = e.Response; }
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
		}
	}
}
