// Stand-in for jhzf's bank gateway (an XML document posted as RSASignData=, a PKCS#7 signature
// with the document attached) and for the signing server the store runs beside Puma: on a local
// TCP port, a request is an 8-digit length and "AttachedSign" + the certificate's id + the text, or
// "AttachedVerify" + a signed reply; the answer is an 8-digit length and the signature, or the
// text the bank signed. The gateway checks the merchant's signature, keeps the orders and signs
// its replies.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Stubs.Gateways
{
	public sealed class JhzfGateway : LoopbackGateway, IDisposable
	{
		readonly TcpListener signer;
		readonly string certId;
		readonly (AsymmetricKeyParameter key, X509Certificate cert) store = Identity("merchant"), bank = Identity("bank");
		/// <summary>The merchant's certificate as the bank has it.</summary>
		X509Certificate merchantCert;

		/// <param name="certId">The id of the merchant's certificate in the signing server.</param>
		/// <param name="signerPort">The signing server's port on 127.0.0.1.</param>
		public JhzfGateway(string certId, int signerPort)
		{
			this.certId = certId;
			merchantCert = store.cert;
			signer = new TcpListener(IPAddress.Loopback, signerPort);
			signer.Start();
			new Thread(() => { try { while (true) Serve(signer.AcceptTcpClient()); } catch (SocketException) { } catch (ObjectDisposedException) { } }) { IsBackground = true }.Start();
		}

		/// <summary>The bank takes a new certificate for the merchant: what the store signs with its old key is refused from now on.</summary>
		public void ChangeMerchantKeys() => merchantCert = Identity("merchant").cert;

		static (AsymmetricKeyParameter key, X509Certificate cert) Identity(string name)
		{
			var g = new RsaKeyPairGenerator();
			g.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
			AsymmetricCipherKeyPair pair = g.GenerateKeyPair();
			var c = new X509V3CertificateGenerator();
			c.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
			c.SetIssuerDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=" + name));
			c.SetSubjectDN(new Org.BouncyCastle.Asn1.X509.X509Name("CN=" + name));
			c.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			c.SetNotAfter(DateTime.UtcNow.AddYears(1));
			c.SetPublicKey(pair.Public);
			return (pair.Private, c.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)));
		}

		static string Sign((AsymmetricKeyParameter key, X509Certificate cert) who, string text)
		{
			var g = new CmsSignedDataGenerator();
			g.AddSigner(who.key, who.cert, CmsSignedGenerator.DigestSha256);
			g.AddCertificates(CollectionUtilities.CreateStore(new[] { who.cert }));
			return Convert.ToBase64String(g.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(text)), true).GetEncoded());
		}

		/// <summary>The text signed by the holder of cert, or null.</summary>
		static string Open(string signedData, X509Certificate cert)
		{
			try
			{
				var cms = new CmsSignedData(Convert.FromBase64String(signedData));
				var content = new System.IO.MemoryStream();
				cms.SignedContent.Write(content);
				return cms.GetSignerInfos().GetSigners().All(s => s.Verify(cert)) ? Encoding.UTF8.GetString(content.ToArray()) : null;
			}
			catch (Exception) { return null; }
		}

		void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream s = client.GetStream())
			{
				string text = Encoding.UTF8.GetString(Read(s, int.Parse(Encoding.UTF8.GetString(Read(s, 8)))));
				string reply = text.StartsWith("AttachedSign" + certId) ? Sign(store, text.Substring(12 + certId.Length))
					: text.StartsWith("AttachedSign") ? "证书不存在"
					: Open(text.Substring("AttachedVerify".Length), bank.cert) ?? "验签失败";
				byte[] bytes = Encoding.UTF8.GetBytes(Encoding.UTF8.GetByteCount(reply).ToString("D8") + reply);
				s.Write(bytes, 0, bytes.Length);
			}
		}

		static byte[] Read(NetworkStream s, int length)
		{
			var buffer = new byte[length];
			for (int n = 0, read; n < length; n += read)
				if ((read = s.Read(buffer, n, length - n)) == 0) throw new SocketException();
			return buffer;
		}

		protected override string Answer(HttpListenerRequest request, string body, ref int status, ref string contentType)
		{
			contentType = "text/plain";
			string xml = Open(Uri.UnescapeDataString(body.Substring(body.IndexOf('=') + 1)), merchantCert);
			if (xml == null) return Reply("FAILURE", "验签失败");
			XElement doc = XDocument.Parse(xml).Root, b = doc.Element("Body");
			string no = (string)b.Element("PayMerTranNo") ?? (string)b.Element("MerTranNo");
			switch ((string)doc.Element("Head").Element("TranCode"))
			{
				case "MAPIPY5113": return Reply(State(Keep(no, (decimal)b.Element("Amount"))), "");
				case "MAPIPY5198":
					Order o = Find(no);
					if (o == null) return Reply("FAILURE", "原交易不存在");
					o.State = OrderState.Closed;
					return Reply("SUCCESS", "撤销成功");
				default: return Reply(Find(no) == null ? "FAILURE" : State(Find(no)), "");
			}
		}

		static string State(Order o) => o.State == OrderState.Waiting ? "PAYING" : o.State == OrderState.Paid ? "SUCCESS" : "CLOSED";

		/// <summary>The reply document, signed by the bank (the body's elements with nothing between them, as the provider reads them).</summary>
		string Reply(string state, string message) =>
			Sign(bank, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Document><Head><RspTime>" + DateTime.Now.ToString("yyyyMMddHHmmss") + "</RspTime></Head><Body><TranState>"
				+ state + "</TranState><TranStateMsg>" + message + "</TranStateMsg></Body></Document>");

		public new void Dispose()
		{
			signer.Stop();
			base.Dispose();
		}
	}
}
