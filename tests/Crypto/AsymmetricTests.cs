/*
 * Exercises the io.soft.algorithm asymmetric and keyed APIs through round trips. Each test builds
 * a key or key pair, makes a signature, MAC, envelope or cipher file, and checks that the matching
 * verify or decrypt call accepts or restores the original. Where a changed message is tried, it
 * must be rejected. The tests share only the fixed Data message, and the file test works in its
 * own temp folder.
 */
using System.IO;
using System.Text;
using io.soft.algorithm.api;
using io.soft.algorithm.api.v1;
using io.soft.algorithm.custom.calviro;
using Xunit;
using Hex = io.soft.algorithm.util.Hex;

namespace Jalmevik.Tests.Crypto
{
	/// <summary>RSA, MAC, ECC signatures, envelopes and calviro's file encryption in 007.</summary>
	public class AsymmetricTests
	{
		private static readonly byte[] Data = Encoding.UTF8.GetBytes("settle batch 20240101");

		[Fact]
		public void RsaSignsAndEncrypts()
		{
			// One instance holds both halves of the key, so it signs, verifies, encrypts and
			// decrypts without separate key objects.
			var rsa = RSA.newInstance(1024, 65537);
			byte[] sig = rsa.sign(Data, DigestAlg.SHA256);
			Assert.True(rsa.verify(sig, Data, DigestAlg.SHA256));
			// The same signature checked against a different message must fail, which shows verify
			// looks at the data and not only at the signature's form.
			Assert.False(rsa.verify(sig, Encoding.UTF8.GetBytes("other"), DigestAlg.SHA256));
			// Encrypt and decrypt get the same padding in each round trip: PKCS#1 v1.5 here and
			// OAEP with SHA-256 on the next line.
			Assert.Equal(Data, rsa.decrypt(rsa.encrypt(Data, RSAPadding.PKCS1Padding), RSAPadding.PKCS1Padding));
			Assert.Equal(Data, rsa.decrypt(rsa.encrypt(Data, RSAPadding.OAEPWithMGFAndSHA256Padding), RSAPadding.OAEPWithMGFAndSHA256Padding));
		}

		[Fact]
		public void MacAndEccSignature()
		{
			// RFC 4231 test case 2: HMAC-SHA256.
			Assert.Equal("5bdcc146bf60754e6a042426089575c75a003f089d2739839dec58b964ec3843",
				Hex.encode(MAC.getInstance(Algorithm.SHA256).mac(Encoding.ASCII.GetBytes("Jefe"), Encoding.ASCII.GetBytes("what do ya want for nothing?"))));
			// A fresh secp256k1 pair, and the signer is given the same curve name through setCurve
			// before it signs.
			var keys = KeyPairGenerator.getECC("secp256k1").generator();
			var signer = Signature.getInstance(Algorithm.ECC, Algorithm.SHA256);
			signer.setCurve("secp256k1");
			byte[] sig = signer.sign(keys.getPrivateKey(), Data);
			Assert.True(signer.verify(keys.getPublicKey(), Data, sig));
			Assert.False(signer.verify(keys.getPublicKey(), Encoding.UTF8.GetBytes("other"), sig));
		}

		[Fact]
		public void DigitalEnvelopeOpensWithTheKeyPair()
		{
			var sm2 = SM2.newInstance();
			// The envelope wraps a 128-bit SM4 key for the SM2 pair, and the same envelope object
			// seals and opens with the same 16-byte IV.
			var envelope = DigitalEnvelope.newInstance(sm2, SymmetricAlg.SM4, 128);
			var sealedData = envelope.encryptCBC(Data, new byte[16], Padding.PKCS7Padding);
			Assert.Equal(Data, envelope.decryptCBC(sealedData, new byte[16], Padding.PKCS7Padding));
			// The RSA form also takes the RSA padding, and it uses ECB, so no IV is passed.
			var rsaEnvelope = DigitalEnvelope.newInstance(RSA.newInstance(1024, 65537), RSAPadding.PKCS1Padding, SymmetricAlg.AES, 256);
			Assert.Equal(Data, rsaEnvelope.decryptECB(rsaEnvelope.encryptECB(Data, Padding.PKCS7Padding), Padding.PKCS7Padding));
		}

		[Fact]
		public void CalviroEncryptsAndDecryptsAFile()
		{
			// A GUID in the folder name keeps parallel or repeated runs from sharing files.
			string dir = Path.Combine(Path.GetTempPath(), "calviro-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string plain = Path.Combine(dir, "plain.bin"), cipher = Path.Combine(dir, "cipher.txt"), back = Path.Combine(dir, "back.bin");
			var content = new byte[5000];
			// The seeded Random gives the same 5000 bytes on every run, so a failure can be
			// repeated.
			new System.Random(7).NextBytes(content);
			File.WriteAllBytes(plain, content);
			var api = new UnionFileEncAPI();
			string key = "0123456789abcdeffedcba9876543210";
			// Decrypt is given the same key string, "S" and 1, 1, null as encrypt, and both calls
			// are expected to return 0.
			Assert.Equal(0, api.unionEncryptFile(plain, cipher, 2, "S", key, 1, 1, null));
			Assert.NotEqual(content, File.ReadAllBytes(cipher));
			Assert.Equal(0, api.unionDecryptFile(cipher, back, key, "S", 1, 1, null));
			Assert.Equal(content, File.ReadAllBytes(back));
			Directory.Delete(dir, true);
		}
	}
}
