/*
 * Loads the built SMx DLLs by path with reflection, calls their static helpers, and checks each
 * result. A result is checked either with BouncyCastle's SM2 verifier or with the same DLL's
 * verify or decrypt. Call picks the public static overload from the runtime types of the
 * arguments, so passing a string or an xdic selects that overload. Keys come fresh from
 * Sm.NewKeyPair and are handed over in hex.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using g;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Stubs.Platforms;
using Xunit;
using Hex = Org.BouncyCastle.Utilities.Encoders.Hex;

namespace Jalmevik.Tests.Crypto
{
	/// <summary>011's SMx helpers, loaded from the built DLLs by file name as OnlinePay loads them.</summary>
	public class SmxDllTests
	{
		/// <summary>
		/// Two folders up from the test output folder, then bin, is where the DLLs are looked for.
		/// </summary>
		private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

		private static object Call(string dll, string type, string method, params object[] args)
		{
			var t = Assembly.LoadFile(Bin + "\\" + dll).GetType(type);
			// Every argument's GetType is read to pick the overload, so a null argument would
			// throw here.
			return t.GetMethod(method, BindingFlags.Public | BindingFlags.Static, null, Array.ConvertAll(args, a => a.GetType()), null).Invoke(null, args);
		}

		private static bool BcVerify(byte[] pub, string data, string sigHex, byte[] id)
		{
			// The signature is taken as plain hex r and s, not DER.
			var s = new SM2Signer(PlainDsaEncoding.Instance, new SM3Digest());
			s.Init(false, new ParametersWithID(Sm.Public(pub), id));
			var b = Encoding.UTF8.GetBytes(data);
			s.BlockUpdate(b, 0, b.Length);
			return s.VerifySignature(Hex.Decode(sigHex));
		}

		[Fact]
		public void SignersOfSmxDll()
		{
			var (pub, priv) = Sm.NewKeyPair();
			// The data is given out of order and with an empty c, and the expected signed text
			// a=1&b=2 shows BuildRequest sorts the keys and drops empty values before signing with
			// the userId.
			string sign = (string)Call("SMx.dll", "SMx.elvino", "BuildRequest", new xdic("userId", "u1", "private_key", Hex.ToHexString(priv), "data", new xdic("b", "2", "a", "1", "c", "")));
			Assert.True(BcVerify(pub, "a=1&b=2", sign, Encoding.UTF8.GetBytes("u1")));
			string pkcs8 = Path.GetTempFileName();
			// The private key is written as a PKCS#8 DER file for PfxFile, and the next check
			// expects sm4PrivateKey to serve as the signing user id.
			File.WriteAllBytes(pkcs8, Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(Sm.Private(priv)).GetDerEncoded());
			string sign2 = (string)Call("SMx.dll", "SMx.valmetro", "GenerateSign", "amount=1", new xdic("PfxFile", pkcs8, "sm4PrivateKey", "1234567812345678"));
			Assert.True(BcVerify(pub, "amount=1", sign2, Encoding.UTF8.GetBytes("1234567812345678")));
			string psbc = (string)Call("SMx.dll", "SMx.SMx", "SM2Sign", "amount=1", Hex.ToHexString(priv));
			// SMx.SMx.SM2Sign takes no user id, and the check uses 1234567812345678, the
			// well-known SM2 default id.
			Assert.True(BcVerify(pub, "amount=1", psbc, Encoding.UTF8.GetBytes("1234567812345678")));
			File.Delete(pkcs8);
		}

		[Fact]
		public void WelrarexEnvelopeRoundTripAndOtherDlls()
		{
			var (encPub, encPriv) = Sm.NewKeyPair();
			var (signPub, signPriv) = Sm.NewKeyPair();
			// One dictionary carries both key pairs in hex and the request parts p and h, and
			// later the built body and header, because BuildRequest and DecryptData both read from
			// it.
			var keys = new xdic("appId", "app", "appSecret", "s", "pub_key_str", Hex.ToHexString(encPub), "pri_key_str", Hex.ToHexString(encPriv),
				"pub_key_sign_str", Hex.ToHexString(signPub), "pri_key_sign_str", Hex.ToHexString(signPriv));
			keys["p"] = new xdic("reqSsn", "0001", "txAmt", "12.50");
			keys["h"] = new xdic("requestId", "r1", "requestTime", "20240101120000");
			var request = (xdic)xjson.to_object((string)Call("SMx.dll", "SMx.welrarex", "BuildRequest", keys));
			// DecryptData reads body and header from the same dictionary, so the built request's
			// parts are stored into it.
			keys["body"] = request["body"];
			keys["header"] = request["header"];
			// The decrypted body must be compact JSON with the keys in the order given.
			Assert.Equal("{\"reqSsn\":\"0001\",\"txAmt\":\"12.50\"}", (string)Call("SMx.dll", "SMx.welrarex", "DecryptData", keys));

			var (pub, priv) = Sm.NewKeyPair();
			string velSign = (string)Call("SMxynrcc.dll", "SMx.velmeno", "evlara_SM2Sign", "a=1", Hex.ToHexString(priv));
			// evlara_SM2VerifySign gets the public key with a leading 04, the uncompressed-point
			// prefix.
			Assert.True((bool)Call("SMxynrcc.dll", "SMx.velmeno", "evlara_SM2VerifySign", "a=1", "04" + Hex.ToHexString(pub), velSign));
			string key = "0123456789abcdeffedcba9876543210";
			// Encrypt returns text that DecryptData turns back into the same JSON when given the
			// same hex key.
			string sealedText = (string)Call("SMx2.0.dll", "SMx.lzbank", "Encrypt", "{\"a\":1}", key);
			Assert.Equal("{\"a\":1}", (string)Call("SMx2.0.dll", "SMx.lzbank", "DecryptData", sealedText, key));
		}
	}
}
