// Stand-in for the Alipay .NET SDK (Aop.Api), which no package source serves: the four members
// 003's AlipayApi calls, written from those calls. Signatures are RSA with SHA-1 (sign_type
// "RSA") through System.Security.Cryptography. Keys are given as the SDK takes them: the private
// key as base64 DER (PKCS#1 RSAPrivateKey, or PKCS#8), the public key as base64 DER
// SubjectPublicKeyInfo. Compiled into Jalmevik.dll (003 needs it at compile time) from here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using g;

namespace Aop.Api.Util
{
    public static class AlipaySignature
    {
        /// <summary>
        /// Signs the parameters sorted by name as name=value joined by '&amp;', empty values left
        /// out; charset null means utf-8.
        /// </summary>
        public static string RSASignKeyString(IDictionary<string, string> parameters, string privateKey, string charset)
        {
            string content = string.Join("&", parameters.Where(p => !string.IsNullOrEmpty(p.Key) && !string.IsNullOrEmpty(p.Value))
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            return Sign(content, privateKey, charset);
        }

        internal static string Sign(string content, string privateKey, string charset)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(Der.PrivateKey(Convert.FromBase64String(privateKey)));
                return Convert.ToBase64String(rsa.SignData(Encoding.GetEncoding(charset ?? "utf-8").GetBytes(content), "SHA1"));
            }
        }

        /// <summary>
        /// Whether sign is the signature of content by the holder of publicKey (the key text, or
        /// with keyFromFile the path of a PEM file holding it). A malformed sign fails the check.
        /// </summary>
        public static bool RSACheckContent(string content, string sign, string publicKey, string charset, bool keyFromFile)
        {
            if (keyFromFile)
                publicKey = string.Concat(File.ReadAllLines(publicKey).Where(l => !l.StartsWith("-----")));
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.ImportParameters(Der.PublicKey(Convert.FromBase64String(publicKey)));
                try
                {
                    return rsa.VerifyData(Encoding.GetEncoding(charset ?? "utf-8").GetBytes(content), "SHA1", Convert.FromBase64String(sign));
                }
                catch (FormatException)
                {
                    return false;
                }
            }
        }
    }

    public class WebUtils
    {
        /// <summary>
        /// POSTs the parameters as a form in charset and returns the reply text.
        /// </summary>
        public string DoPost(string url, IDictionary<string, string> parameters, string charset)
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            string body = string.Join("&", parameters.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value ?? "", encoding)));
            using (var wc = new WebClient { Encoding = encoding })
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded;charset=" + charset;
                return wc.UploadString(url, body);
            }
        }
    }

    public static class AopUtils
    {
        /// <summary>
        /// A JSON object as an IDictionary, nested objects as IDictionary too.
        /// </summary>
        public static IDictionary ParseJson(string json)
        {
            return (IDictionary)plain(xjson.to_dic(json));
        }

        static object plain(object value)
        {
            var dic = value as xdic;
            return dic == null ? value : dic.ToDictionary(p => p.Key, p => plain(p.Value));
        }
    }

    /// <summary>
    /// Reads RSA keys from DER.
    /// </summary>
    internal static class Der
    {
        public static RSAParameters PrivateKey(byte[] der)
        {
            var r = new BinaryReader(new MemoryStream(der));
            Seq(r);
            Int(r);
            if (r.PeekChar() == 0x30)
            {
                // PKCS#8: the algorithm, then the PKCS#1 key in an OCTET STRING.
                r.ReadBytes(Len(r, 0x30));
                Len(r, 0x04);
                Seq(r);
                Int(r);
            }
            byte[] n = Int(r), e = Int(r), d = Int(r), p = Int(r), q = Int(r), dp = Int(r), dq = Int(r), iq = Int(r);
            int h = (n.Length + 1) / 2;
            return new RSAParameters { Modulus = n, Exponent = e, D = Pad(d, n.Length), P = Pad(p, h), Q = Pad(q, h), DP = Pad(dp, h), DQ = Pad(dq, h), InverseQ = Pad(iq, h) };
        }

        public static RSAParameters PublicKey(byte[] der)
        {
            var r = new BinaryReader(new MemoryStream(der));
            Seq(r);
            r.ReadBytes(Len(r, 0x30));
            Len(r, 0x03);
            r.ReadByte();
            Seq(r);
            return new RSAParameters { Modulus = Int(r), Exponent = Int(r) };
        }

        static void Seq(BinaryReader r) => Len(r, 0x30);

        static byte[] Int(BinaryReader r)
        {
            byte[] v = r.ReadBytes(Len(r, 0x02));
            int skip = 0;
            while (skip < v.Length - 1 && v[skip] == 0) skip++;
            return v.Skip(skip).ToArray();
        }

        static int Len(BinaryReader r, byte tag)
        {
            if (r.ReadByte() != tag) throw new CryptographicException("bad key");
            int len = r.ReadByte();
            if (len < 0x80) return len;
            int n = len & 0x7f, v = 0;
            for (int i = 0; i < n; i++) v = (v << 8) | r.ReadByte();
            return v;
        }

        static byte[] Pad(byte[] v, int size) => v.Length >= size ? v : new byte[size - v.Length].Concat(v).ToArray();
    }
}
