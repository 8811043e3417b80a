// Base of the payment gateway stand-ins that speak several providers' dialects on one port: a
// request to /<dialect>/<path> goes to that dialect (the gateways setting points each provider's
// host at Url + "/<dialect>"). Keys holds what the gateway knows of each merchant (its MD5, AES or
// HMAC secret, its public key, its password), by dialect; a request that does not verify with it is
// refused in the dialect's own error form. Here too the helpers the dialects share: form fields,
// sorted "k=v" text, RSA, the order operations, and key pairs and PFX files for the tests.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using g;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Stubs.Gateways
{
	public abstract class DialectGateway : LoopbackGateway
	{
		/// <summary>The merchants' keys by dialect (secrets, public keys as base64 SubjectPublicKeyInfo, passwords).</summary>
		public readonly ConcurrentDictionary<string, string> Keys = new ConcurrentDictionary<string, string>();

		/// <summary>The reply to a request of dialect whose path is path (after /dialect).</summary>
		protected abstract string Answer(string dialect, string path, HttpListenerRequest request, string body, ref string contentType);

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			string path = request.Url.AbsolutePath;
			int slash = path.IndexOf('/', 1);
			return Answer(slash < 0 ? path.Substring(1) : path.Substring(1, slash - 1), slash < 0 ? "/" : path.Substring(slash), request, body, ref contentType);
		}

		/// <summary>A form's fields ("k=v&amp;.." URL-decoded), in the order sent.</summary>
		protected static xdic Form(string body)
		{
			var form = new xdic();
			foreach (string pair in body.Split('&').Where(p => p.Contains('=')))
				form[pair.Substring(0, pair.IndexOf('='))] = Uri.UnescapeDataString(pair.Substring(pair.IndexOf('=') + 1).Replace('+', ' '));
			return form;
		}

		/// <summary>"k=v&amp;.." of the non-empty fields but skip, sorted by key (ordinal) unless asSent.</summary>
		protected static string Text(xdic fields, bool asSent, params string[] skip)
		{
			var keys = fields.Keys.Where(k => fields.GetString(k) != "" && !skip.Contains(k));
			return string.Join("&", (asSent ? keys : keys.OrderBy(k => k, StringComparer.Ordinal)).Select(k => k + "=" + fields.GetString(k)));
		}

		protected static string Md5(string text) => xapi.md5(text);

		protected static string Json(params object[] kv) => xjson.to_string(new xdic(kv));

		/// <summary>Whether signature (base64, or hex) is text's RSA signature (SHA1, SHA256) under the public key of Keys[dialect].</summary>
		protected bool RsaVerify(string dialect, string text, string signature, string hash = "SHA256", bool hex = false)
		{
			try
			{
				ISigner signer = SignerUtilities.GetSigner(hash + "WITHRSA");
				signer.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(Keys[dialect])));
				byte[] data = Encoding.UTF8.GetBytes(text);
				signer.BlockUpdate(data, 0, data.Length);
				return signer.VerifySignature(hex ? xapi.unhex(signature) : Convert.FromBase64String(signature));
			}
			catch { return false; }
		}

		/// <summary>RSA (PKCS#1 v1.5) deciphering of the concatenated base64 blocks of text with the private key (base64 PKCS#8).</summary>
		protected static string RsaDecrypt(string privateKey, string text)
		{
			IBufferedCipher rsa = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
			rsa.Init(false, PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey)));
			int block = (rsa.GetBlockSize() + 2) / 3 * 4;
			var plain = new MemoryStream();
			for (int i = 0; i < text.Length; i += block)
			{
				byte[] part = rsa.DoFinal(Convert.FromBase64String(text.Substring(i, Math.Min(block, text.Length - i))));
				plain.Write(part, 0, part.Length);
			}
			return Encoding.UTF8.GetString(plain.ToArray());
		}

		/// <summary>The word of the order's state: waiting, paid or closed.</summary>
		protected static string State(Order order, string waiting, string paid, string closed) =>
			order.State == OrderState.Paid ? paid : order.State == OrderState.Closed ? closed : waiting;

		/// <summary>Closes a waiting order (a closed one stays closed); false for a paid one.</summary>
		protected static bool Close(Order order)
		{
			if (order.State == OrderState.Paid) return false;
			order.State = OrderState.Closed;
			return true;
		}

		/// <summary>A refund: closes a waiting order (the refund cancels it), refunds amount of a paid one; false when nothing may be refunded.</summary>
		protected static bool Refund(Order order, decimal amount)
		{
			if (order.State == OrderState.Waiting) return Close(order);
			if (order.State == OrderState.Closed || amount <= 0 || order.Refunded + amount > order.Amount) return false;
			order.Refunded += amount;
			return true;
		}

		/// <summary>A new 2048-bit RSA key pair: the private key as base64 PKCS#8 DER, the public key as base64 SubjectPublicKeyInfo DER.</summary>
		public static void CreateKeys(out string privateKey, out string publicKey)
		{
			var generator = new RsaKeyPairGenerator();
			generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
			AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
			privateKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded());
			publicKey = Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
		}

		/// <summary>A PKCS#12 file holding the private key (base64 PKCS#8) and a self-signed certificate of it, under password.</summary>
		public static byte[] Pfx(string privateKey, string publicKey, string password)
		{
			AsymmetricKeyParameter key = PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey));
			var certificate = new X509V3CertificateGenerator();
			var name = new X509Name("CN=store");
			certificate.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
			certificate.SetIssuerDN(name);
			certificate.SetSubjectDN(name);
			certificate.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			certificate.SetNotAfter(DateTime.UtcNow.AddYears(1));
			certificate.SetPublicKey(PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey)));
			Pkcs12Store store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry("store", new AsymmetricKeyEntry(key), new[] { new X509CertificateEntry(certificate.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key))) });
			var file = new MemoryStream();
			store.Save(file, password.ToCharArray(), new SecureRandom());
			return file.ToArray();
		}
	}
}
