/*
 * Pins the io.soft.algorithm digests and symmetric ciphers to fixed expected outputs and round
 * trips. It covers SM3 digest and HMAC, SM4 in ECB, CBC and GCM, AES, triple DES and the v1 Cipher
 * file API. Where no fixed value is used, the result is compared with BouncyCastle's output or
 * with a decrypt of the same data. Each test stands alone, and the last one works in its own temp
 * folder.
 */
using System.IO;
using System.Text;
using io.soft.algorithm.api;
using io.soft.algorithm.api.v1;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;
using Hex = io.soft.algorithm.util.Hex;

namespace Jalmevik.Tests.Crypto
{
	/// <summary>SM3, SM4, AES and 3DES of 007 against published test vectors.</summary>
	public class SymmetricTests
	{
		[Fact]
		public void Sm3DigestAndHmac()
		{
			byte[] abc = Encoding.ASCII.GetBytes("abc");
			Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0", Hex.encode(Digest.digest(abc, DigestAlg.SM3)));
			// The string helper must give the same lowercase hex as the byte API.
			Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0", SM.Sm3DigestHex("abc"));
			// No fixed HMAC value is used here, so BouncyCastle's HMAC over SM3 with the same key
			// and message produces the expected 32-byte tag.
			var hmac = new HMac(new SM3Digest());
			hmac.Init(new KeyParameter(Encoding.ASCII.GetBytes("key")));
			hmac.BlockUpdate(abc, 0, 3);
			var expected = new byte[32];
			hmac.DoFinal(expected, 0);
			Assert.Equal(expected, Digest.hmac(Encoding.ASCII.GetBytes("key"), abc, DigestAlg.SM3));
		}

		[Fact]
		public void Sm4EcbCbcAndGcm()
		{
			var key = SymmetricKey.newInstance(SymmetricAlg.SM4, Hex.decode("0123456789abcdeffedcba9876543210"));
			byte[] plain = Hex.decode("0123456789abcdeffedcba9876543210");
			// A single 16-byte block with NoPadding, so the cipher is exactly 16 bytes.
			Assert.Equal("681edf34d206965e86b3e94f536e4246", Hex.encode(key.encryptECB(plain, Padding.NoPadding)));
			// With one block and an all-zero IV, CBC XORs the block with zeros before encrypting,
			// so it must equal the ECB result.
			Assert.Equal("681edf34d206965e86b3e94f536e4246", Hex.encode(key.encryptCBC(plain, new byte[16], Padding.NoPadding)));
			// PKCS7 on a full 16-byte block adds a whole block of padding, making 32 cipher bytes
			// that decrypt must strip back to 16.
			Assert.Equal(plain, key.decryptCBC(key.encryptCBC(plain, Hex.decode("000102030405060708090a0b0c0d0e0f"), Padding.PKCS7Padding), Hex.decode("000102030405060708090a0b0c0d0e0f"), Padding.PKCS7Padding));
			// RFC 8998, A.1: SM4-GCM.
			byte[] iv = Hex.decode("00001234567800000000abcd"), aad = Hex.decode("feedfacedeadbeeffeedfacedeadbeefabaddad2");
			byte[] text = Hex.decode("aaaaaaaaaaaaaaaabbbbbbbbbbbbbbbbccccccccccccccccddddddddddddddddeeeeeeeeeeeeeeeeffffffffffffffffeeeeeeeeeeeeeeeeaaaaaaaaaaaaaaaa");
			// The output is 80 bytes, the 64 bytes of text plus a 16-byte tag, which is the 160
			// hex digits expected below.
			byte[] sealedText = key.encryptGCM(text, iv, aad);
			Assert.Equal("17f399f08c67d5ee19d0dc9969c4bb7d5fd46fd3756489069157b282bb200735d82710ca5c22f0ccfa7cbf93d496ac15a56834cbcf98c397b4024a2691233b8d83de3541e4c2b58177e065a9bf7b62ec", Hex.encode(sealedText));
			// Decrypt needs the same IV and additional data, which the tag covers.
			Assert.Equal(text, key.decryptGCM(sealedText, iv, aad));
		}

		[Fact]
		public void AesAndTripleDes()
		{
			// FIPS-197 C.1 (ECB) and SP 800-38A F.2.1 (CBC).
			var aes = SymmetricKey.newInstance(SymmetricAlg.AES, Hex.decode("000102030405060708090a0b0c0d0e0f"));
			Assert.Equal("69c4e0d86a7b0430d8cdb78070b4c55a", Hex.encode(aes.encryptECB(Hex.decode("00112233445566778899aabbccddeeff"), Padding.NoPadding)));
			var aes2 = SymmetricKey.newInstance(SymmetricAlg.AES, Hex.decode("2b7e151628aed2a6abf7158809cf4f3c"));
			Assert.Equal("7649abac8119b246cee98e9b12e9197d", Hex.encode(aes2.encryptCBC(Hex.decode("6bc1bee22e409f96e93d7e117393172a"), Hex.decode("000102030405060708090a0b0c0d0e0f"), Padding.NoPadding)));
			// SP 800-67 example: three keys, "The qufck brown fox jump".
			var des = SymmetricKey.newInstance(SymmetricAlg.DES, Hex.decode("0123456789abcdef23456789abcdef01456789abcdef0123"));
			byte[] fox = Encoding.ASCII.GetBytes("The qufck brown fox jump");
			// The text is 24 bytes, three 8-byte blocks, so NoPadding needs no filler.
			byte[] c = des.encryptECB(fox, Padding.NoPadding);
			Assert.Equal("a826fd8ce53b855fcce21c8112256fe668d5c05dd9b6b900", Hex.encode(c));
			Assert.Equal(fox, des.decryptECB(c, Padding.NoPadding));
			// PKCS5Padding always adds padding, so 24 bytes grow by a full 8-byte block before
			// encryption and lose it on decrypt.
			Assert.Equal(fox, des.decryptCBC(des.encryptCBC(fox, new byte[8], Padding.PKCS5Padding), new byte[8], Padding.PKCS5Padding));
			// The v1 file API decrypts the cipher file into the plain one and leaves the cipher file as it was.
			string dir = Path.Combine(Path.GetTempPath(), "symfile-" + System.Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string plain = Path.Combine(dir, "plain.txt"), sealedFile = Path.Combine(dir, "cipher.bin");
			File.WriteAllBytes(plain, fox);
			// Encrypts plain into sealedFile and decrypts it into back, then checks the text and
			// that decrypting left the cipher file's bytes unchanged; both calls reuse the same
			// sealedFile.
			void FileRoundTrip(Cipher cipher, byte[] key, string back)
			{
				cipher.encrypt(key, new java.io.File(plain), new java.io.File(sealedFile));
				// The cipher bytes are read before decrypt so the final compare can catch a change
				// to the file.
				byte[] sealedBytes = File.ReadAllBytes(sealedFile);
				cipher.decrypt(key, new java.io.File(sealedFile), new java.io.File(back));
				Assert.Equal(fox, File.ReadAllBytes(back));
				Assert.Equal(sealedBytes, File.ReadAllBytes(sealedFile));
			}
			FileRoundTrip(Cipher.getInstance(Algorithm.AES, Mode.ECB, Padding.PKCS7Padding), Hex.decode("000102030405060708090a0b0c0d0e0f"), Path.Combine(dir, "aes.txt"));
			// DESede gets the same 24-byte key as the DES vector above, with PKCS5 padding.
			FileRoundTrip(Cipher.getInstance(Algorithm.DESede, Mode.ECB, Padding.PKCS5Padding), Hex.decode("0123456789abcdef23456789abcdef01456789abcdef0123"), Path.Combine(dir, "des.txt"));
			Directory.Delete(dir, true);
		}
	}
}
