using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Jalmevik.open.cdrcb.sm.sm3;

namespace Jalmevik.open.cdrcb.aes.utils
{
    /// <summary>Keys and SM4 for the open platform: an SM4 key is the first 16 bytes of the SM3 digest of a key, its IV bytes 2 to 18.</summary>
    public static class SecurityUtils
    {
        /// <summary>A new random key of 16 ASCII characters, in base64.</summary>
        public static string getRandomKeyBySm4() => Convert.ToBase64String(RandomKey.getKey(16));

        public static byte[] decryptByBASE64(string s) => Convert.FromBase64String(s);

        public static string encryptByBASE64(byte[] b) => Convert.ToBase64String(b);

        /// <summary>SM4-CBC with PKCS#7 padding under the key and IV drawn from key.</summary>
        public static byte[] sm4(bool forEncryption, byte[] key, byte[] data)
        {
            byte[] d = SM3Helper.digest(key);
            var k = new byte[16];
            var iv = new byte[16];
            Array.Copy(d, 0, k, 0, 16);
            Array.Copy(d, 2, iv, 0, 16);
            var cipher = new PaddedBufferedBlockCipher(new CbcBlockCipher(new SM4Engine()), new Pkcs7Padding());
            cipher.Init(forEncryption, new ParametersWithIV(new KeyParameter(k), iv));
            return cipher.DoFinal(data);
        }
    }

    public static class RandomKey
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>len random letters and digits as ASCII bytes.</summary>
        public static byte[] getKey(int len)
        {
            var random = new SecureRandom();
            var key = new byte[len];
            for (int i = 0; i < len; i++) key[i] = (byte)Chars[random.Next(Chars.Length)];
            return key;
        }
    }

    public static class GMUtil
    {
        public static byte[] hex_decode(string s) => Org.BouncyCastle.Utilities.Encoders.Hex.Decode(s);
    }
}
