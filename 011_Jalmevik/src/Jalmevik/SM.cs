/*
 * Computes SM3 hashes of text with BouncyCastle. Sm3Digest encodes the string as UTF-8, or with
 * another Encoding if one is passed, and returns the 32-byte digest. Sm3DigestHex turns that
 * digest into 64 lower-case hex characters.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Jalmevik
{
    public class SM
    {
        /// <summary>
        /// 获取SM3摘要
        /// </summary>
        /// <param name="s">待摘要子串</param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static byte[] Sm3Digest(string s, Encoding encoding = null)
        {
            // A null encoding falls back to UTF-8, so the same text can hash differently if a
            // caller passes another encoding.
            var bytes = (encoding ?? Encoding.UTF8).GetBytes(s);
            var sm3Digest = new SM3Digest();
            sm3Digest.BlockUpdate(bytes, 0, bytes.Length);
            var md = new byte[sm3Digest.GetDigestSize()];
            sm3Digest.DoFinal(md, 0);
            return md;
        }

        /// <summary>
        /// 获取SM3摘要子串的HEX形式
        /// </summary>
        /// <param name="s">待摘要子串</param>
        /// <param name="encoding"></param>
        /// <returns></returns>
        public static string Sm3DigestHex(string s, Encoding encoding = null) => BitConverter.ToString(Sm3Digest(s, encoding)).Replace("-", "").ToLower();
    }
}
