/*
 * Builds request signatures and SM4-encrypted payloads for data held in xdic dictionaries, with
 * keys and settings read from a second dictionary c. GenerateSign joins the sorted request fields
 * with c's sm3Key and hashes the result. SignString makes a raw 64-byte SM2 signature from a
 * private key. Encrypt and Decrypt run SM4 in ECB mode over JSON text and use hex on the wire. The
 * key text must be 16 bytes once UTF-8 encoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using g;
using Jalmevik;

namespace SMx
{
    public class galletra
    {
        public static string GenerateSign(xdic p, xdic c)
        {
            var dataList = new StringBuilder();
            // An ordinal sort makes the string independent of insertion order and culture: for
            // {b=2, a=1, sign=x} the loop builds "a=1&b=2&".
            var list = p.OrderBy(row => row.Key, StringComparer.Ordinal);
            foreach (var kv in list)
            {
                if (kv.Key == "sign") continue;
                // A null value or an empty string drops the whole pair, key included, while values
                // such as 0 or false are written through ToString.
                if (kv.Value == null || (kv.Value is string s && s.Length == 0)) continue;
                dataList.Append(kv.Key).Append('=');
                if (kv.Value is xdic || kv.Value is List<xdic>) dataList.Append(xjson.stringify(kv.Value)); else dataList.Append(kv.Value.ToString());
                dataList.Append("&");
            }
            // Removes the final '&' so that c["sm3Key"] follows the last value directly, as in
            // "a=1&b=2" plus the key; the whole string then goes to SM.Sm3DigestHex.
            dataList.Length -= 1;
            dataList.Append(c["sm3Key"]);
            var strMessage = SM.Sm3DigestHex(dataList.ToString());
            return strMessage;
        }

        public static string Encrypt(xdic request, xdic c)
        {
            var sm4Key = string.Empty;
            var strResult = string.Empty;
            sm4Key = c.GetString("sm4PrivateKey");
            if (string.IsNullOrEmpty(sm4Key))
                throw new Exception("SM4密钥不允许为空!");
            strResult = Sm4Encrypt(xjson.to_string(request), sm4Key);
            return strResult;
        }

        /// <summary>
        /// 使用SM2加密私钥为文件的方式进行签名
        /// </summary>
        /// <param name="srcStr">原始签名文本</param>
        /// <param name="pvkBytes">加密私钥文件内容</param>
        /// <param name="signSN">签名序列号(json->signSN)</param>
        /// <returns>SM2算法签名字符串(R,S对应值的16进制形式,64字节长度)</returns>
        public static string SignString(string srcStr, byte[] pvkBytes,string signSN)
        {
            var privateKey = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pvkBytes);
            var signer = new Org.BouncyCastle.Crypto.Signers.SM2Signer(new Org.BouncyCastle.Crypto.Digests.SM3Digest());

            // The UTF-8 bytes of signSN become the SM2 user ID that enters the digest, so a
            // verifier must use the same value.
            var parameters = new ParametersWithRandom(privateKey as ECPrivateKeyParameters, new Org.BouncyCastle.Security.SecureRandom());
            var compId = Encoding.UTF8.GetBytes(signSN);
            signer.Init(true, new ParametersWithID(parameters, compId));

            var srcData = Encoding.UTF8.GetBytes(srcStr);
            signer.BlockUpdate(srcData, 0, srcData.Length);
            var js = signer.GenerateSignature();
            // BouncyCastle returns the signature DER-encoded as a SEQUENCE of r and s; this
            // unpacks it and writes each integer as 32 big-endian bytes, giving r followed by s in
            // 64 bytes.
            var signature = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(js);
            var bytes = new byte[64];
            var rbyte = (((Org.BouncyCastle.Asn1.DerInteger)signature[0]).Value).ToByteArrayUnsigned();
            part32(bytes, 0, rbyte);
            var sByte = (((Org.BouncyCastle.Asn1.DerInteger)signature[1]).Value).ToByteArrayUnsigned();
            part32(bytes, 32, sByte);
            return xapi.hex(bytes);
        }

        /// <summary>
        /// Fits an unsigned big-endian integer into a 32-byte slot at p: 32 bytes go straight in, a
        /// 31-byte value lands at p+1 behind one zero byte, a 33-byte value drops its leading zero,
        /// and any other length throws.
        /// </summary>
        private static void part32(byte[] bf, int p, byte[] src)
        {
            if (src.Length == 32)
            {
                Array.Copy(src, 0, bf, p, src.Length);
            }
            else if (src.Length < 32)
            {
                Array.Copy(src, 0, bf, p + 32 - src.Length, src.Length);
            }
            else if (src.Length == 33 && src[0] == 0) 
            {
                Array.Copy(src, 1, bf, p, 32);
            }
            else
            {
                throw new ArgumentException("1246");
            }
        }

        /// <summary>  
        /// SM4加密  
        /// </summary>  
        /// <param name="src">待加密的字符串</param>  
        /// <param name="key">加密密钥</param>  
        /// <returns>加密后经过Hex格式化字符串</returns>  
        public static string Sm4Encrypt(string src, string key)
        {
            // The UTF-8 bytes of the key text are the SM4 key, so the key must be exactly 16
            // bytes, such as 16 ASCII characters, or SM4Engine rejects it.
            var result = EncryptECB(Encoding.UTF8.GetBytes(src), Encoding.UTF8.GetBytes(key));
            return xapi.hex(result);
        }
        /// <summary>  
        /// SM4 ECB模式加密  
        /// </summary> 
        private static byte[] EncryptECB(byte[] data, byte[] key)
        {
            var engine = new SM4Engine();
            engine.Init(true, new KeyParameter(key));
            var output = doblock(engine, data); return output;
        }

        private static byte[] doblock(IBlockCipher cipher, byte[] input)
        {
            var blockSize = cipher.GetBlockSize();
            // Rounds the length up to whole blocks: with 16-byte blocks a 20-byte input gives len
            // 32, a 32-byte input stays at 32, and an empty input gives an empty result.
            var len = (input.Length + blockSize - 1) / blockSize * blockSize;
            byte[] output = new byte[len];
            var pos = 0;
            while (pos < len)
            {
                var curlen = Math.Min(blockSize, input.Length - pos);
                if (curlen == blockSize)
                {
                    cipher.ProcessBlock(input, pos, output, pos);
                    pos += blockSize;
                }
                else
                {
                    // A short final block is filled out with copies of its pad length, so 4 data
                    // bytes are followed by 12 bytes of value 12, and the block is then encrypted
                    // in place in output.
                    var temp = blockSize - curlen;
                    Array.Copy(input, pos, output, pos, curlen);

                    for (int i = 0; i < temp; i++)
                    {
                        output[pos + curlen + i] = (byte)temp;
                    }

                    cipher.ProcessBlock(output, pos, output, pos);
                    pos += blockSize;
                }
            }

            return output;
        }

        public static string Decrypt(xdic request, xdic c)
        {
            var sm4Key = c.GetString("sm4PrivateKey");
            if (string.IsNullOrEmpty(sm4Key)) throw new Exception("SM4密钥不允许为空!");
            return Decrypt(request.str("payload"), sm4Key);
        }

        /// <summary>
        /// SM4解密
        /// </summary>
        internal static string Decrypt(string payload, string key, Encoding encoding = null)
        {
            // The payload is hex-decoded and then processed by DecryptECB in 16-byte blocks.
            var retData = DecryptECB(xapi.unhex(payload), Encoding.UTF8.GetBytes(key));
            var j = retData.Length;
            while (j > 0 && retData[j - 1] == 0) j--;
            return (encoding ?? Encoding.UTF8).GetString(retData, 0, j);
        }

        /// <summary>
        /// SM4 ECB模式解密
        /// </summary>
        private static byte[] DecryptECB(byte[] data, byte[] key)
        {
            var engine = new SM4Engine();
            engine.Init(false, new KeyParameter(key));
            var retData = new byte[data.Length];
            for (int index = 0; index < data.Length; index += 16)
                engine.ProcessBlock(data, index, retData, index);
            return retData;
        }
    }
}
