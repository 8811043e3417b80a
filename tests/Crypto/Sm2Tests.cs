/*
 * Cross-checks the io.soft.algorithm SM2 class against BouncyCastle's SM2 signer and engine, using
 * key pairs from Sm.NewKeyPair. Signatures and ciphertexts made on one side must be accepted or
 * opened by the other. BcVerify and BcDecrypt both work on the shared Data message, so callers
 * pass only keys, ids and the encoding or layout.
 */
using System.Text;
using io.soft.algorithm.api;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Utilities;
using Stubs.Platforms;
using Xunit;

namespace Jalmevik.Tests.Crypto
{
	/// <summary>007's SM2 against BouncyCastle's own SM2.</summary>
	public class Sm2Tests
	{
		private static readonly byte[] Data = Encoding.UTF8.GetBytes("pay 12.50 to store 7");
		private static readonly byte[] UserId = Encoding.UTF8.GetBytes("merchant@7");

		[Fact]
		public void SignaturesRawAndDerVerifyInBouncyCastle()
		{
			var (pub, priv) = Sm.NewKeyPair();
			var sm2 = SM2.newInstance(pub, priv);
			// The raw form is r and s as two 32-byte values, hence 64 bytes.
			byte[] raw = sm2.sign(Data, UserId);
			Assert.Equal(64, raw.Length);
			Assert.True(BcVerify(pub, raw, UserId, PlainDsaEncoding.Instance));
			// The same signature under another user id must fail, because SM2 hashes the id into
			// what it signs.
			Assert.False(BcVerify(pub, raw, Encoding.UTF8.GetBytes("1234567812345678"), PlainDsaEncoding.Instance));
			Assert.True(sm2.verify(raw, Data, UserId));
			Assert.True(BcVerify(pub, sm2.signWithDer(Data, UserId), UserId, StandardDsaEncoding.Instance));
			// An instance built with a null private key can still verify, here a signature made by
			// Sm.Sign with no user id on either side.
			Assert.True(SM2.newInstance(pub, null).verify(Sm.Sign(priv, Data), Data));
		}

		[Fact]
		public void EncryptionInBothLayoutsOpensInBouncyCastle()
		{
			var (pub, priv) = Sm.NewKeyPair();
			var sm2 = SM2.newInstance(pub, priv);
			Assert.Equal(Data, BcDecrypt(priv, sm2.encrypt(Data), SM2Engine.Mode.C1C3C2));
			Assert.Equal(Data, BcDecrypt(priv, sm2.encryptWithC1C2C3(Data), SM2Engine.Mode.C1C2C3));
			Assert.Equal(Data, sm2.decryptWithC1C2C3(Sm.Encrypt(Sm.Public(pub), Data, false)));
		}

		private static bool BcVerify(byte[] pub, byte[] sig, byte[] id, Org.BouncyCastle.Crypto.Signers.IDsaEncoding encoding)
		{
			var s = new SM2Signer(encoding, new SM3Digest());
			s.Init(false, new ParametersWithID(Sm.Public(pub), id));
			s.BlockUpdate(Data, 0, Data.Length);
			return s.VerifySignature(sig);
		}

		private static byte[] BcDecrypt(byte[] priv, byte[] c, SM2Engine.Mode mode)
		{
			// The ciphertext is the message plus 96 bytes: a 64-byte C1 point without its 0x04
			// prefix and a 32-byte SM3 value C3, so the 20-byte Data gives 116.
			Assert.Equal(Data.Length + 96, c.Length);
			var e = new SM2Engine(new SM3Digest(), mode);
			e.Init(false, Sm.Private(priv));
			// BouncyCastle reads C1 as an encoded point starting with 0x04, which the tested
			// output leaves off, so the byte is put back before decrypting.
			c = Arrays.Prepend(c, 0x04);
			return e.ProcessBlock(c, 0, c.Length);
		}
	}
}
