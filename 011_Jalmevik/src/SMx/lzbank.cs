using System;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;

namespace SMx
{
    /// <summary>
    /// lzyh's SM4 and SM2 helpers: requests and replies are SM4-ECB (PKCS#7) in base64 under the
    /// SM4 key the bank hands out SM2-encrypted (C1C3C2, hex) at getSm4Key. A key of 32 hex
    /// characters is read as hex, any other as its UTF-8 bytes.
    /// </summary>
    public class lzbank
    {
        public static string Encrypt(string data, string key)
            => Convert.ToBase64String(Sm4(true, key, Encoding.UTF8.GetBytes(data)));

        public static string DecryptData(string data, string key)
            => Encoding.UTF8.GetString(Sm4(false, key, Convert.FromBase64String(data)));

        /// <summary>Decrypts hex SM2 cipher text (C1C3C2, with or without the 04 prefix) with a hex private key.</summary>
        public static string DecryptSm2(string data, string privateKey)
        {
            var domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));
            var engine = new SM2Engine(new SM3Digest(), SM2Engine.Mode.C1C3C2);
            engine.Init(false, new ECPrivateKeyParameters(new BigInteger(privateKey, 16), domain));
            byte[] c = Hex.Decode(data.StartsWith("04") ? data : "04" + data);
            return Encoding.UTF8.GetString(engine.ProcessBlock(c, 0, c.Length));
        }

        private static byte[] Sm4(bool forEncryption, string key, byte[] data)
        {
            byte[] k = key.Length == 32 ? Hex.Decode(key) : Encoding.UTF8.GetBytes(key);
            var cipher = new PaddedBufferedBlockCipher(new SM4Engine(), new Pkcs7Padding());
            cipher.Init(forEncryption, new KeyParameter(k));
            return cipher.DoFinal(data);
        }
    }
}
