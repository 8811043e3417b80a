/*
 * Signs text with an SM2 private key read from a file, and encrypts or decrypts request JSON with
 * SM4 in ECB mode, with results carried as hex. GenerateSign checks the file path and the
 * sm4PrivateKey setting in rq, then passes the file bytes and that setting to SignString.
 * SignString returns r and s packed into 64 bytes. Encrypt pads the data through doblock, and
 * Decrypt trims trailing zero bytes.
 */
using System;
using System.IO;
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

namespace SMx
{
    public class valmetro
    {
        /// <summary>
        /// 生成数字签名
        /// </summary>
        public static string GenerateSign(string ls_str, xdic rq)
        {
            var PfxFile = string.Empty;
            var priKeyFile = string.Empty;
            var strSign = string.Empty;

            // Forward slashes become backslashes before the existence check, so "certs/key.pfx" is
            // looked up as "certs\key.pfx".
            PfxFile = rq.GetString("PfxFile").Replace("/", "\\");
            // The value under sm4PrivateKey is passed on as signSN, that is, as the SM2 user ID,
            // and not used as an SM4 key here.
            priKeyFile = rq.GetString("sm4PrivateKey");

            if (!File.Exists(PfxFile))
                throw new Exception("SM2证书文件不存在!");

            if (string.IsNullOrEmpty(priKeyFile))
                throw new Exception("SM4密钥不允许为空!");
            // The raw bytes of the file go to PrivateKeyFactory.CreateKey, so the file must hold a
            // key encoding that this factory accepts, such as PKCS#8 DER.
            var privateKeyBytes = File.ReadAllBytes(PfxFile);
            strSign = SignString(ls_str, privateKeyBytes, priKeyFile);
            return strSign;
        }

        public static string Encrypt(xdic request, xdic c)
        {
            var sm4Key = string.Empty;
            var strResult = string.Empty;
            sm4Key = c.GetString("sm4PrivateKey");
            if (string.IsNullOrEmpty(sm4Key)) throw new Exception("SM4密钥不允许为空!");
            strResult = Sm4Encrypt(g.xjson.to_string(request), sm4Key);
            return strResult;
        }

        /// <summary>
        /// 使用SM2加密私钥为文件的方式进行签名
        /// </summary>
        /// <param name="srcStr">原始签名文本</param>
        /// <param name="pvkBytes">加密私钥文件内容</param>
        /// <param name="signSN">签名序列号(json->signSN)</param>
        /// <returns>SM2算法签名字符串(R,S对应值的16进制形式,64字节长度)</returns>
        public static string SignString(string srcStr, byte[] pvkBytes, string signSN)
        {
            var privateKey = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(pvkBytes);
            var signer = new Org.BouncyCastle.Crypto.Signers.SM2Signer(new Org.BouncyCastle.Crypto.Digests.SM3Digest());

            var parameters = new ParametersWithRandom(privateKey as ECPrivateKeyParameters, new Org.BouncyCastle.Security.SecureRandom());
            var compId = Encoding.UTF8.GetBytes(signSN);
            // The UTF-8 bytes of signSN are the SM2 user ID mixed into the SM3 digest, so
            // verification needs the same value.
            signer.Init(true, new ParametersWithID(parameters, compId));

            var srcData = Encoding.UTF8.GetBytes(srcStr);
            signer.BlockUpdate(srcData, 0, srcData.Length);
            var js = signer.GenerateSignature();
            // The DER SEQUENCE of r and s is split, and each integer is fitted to 32 bytes, so the
            // buffer is always 64 bytes before the hex step.
            var signature = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(js);
            var bytes = new byte[64];
            var rbyte = (((Org.BouncyCastle.Asn1.DerInteger)signature[0]).Value).ToByteArrayUnsigned();
            part32(bytes, 0, rbyte);
            var sByte = (((Org.BouncyCastle.Asn1.DerInteger)signature[1]).Value).ToByteArrayUnsigned();
            part32(bytes, 32, sByte);
            return g.xapi.hex(bytes);
        }

        /// <summary>
        /// Values shorter than 32 bytes are right-aligned behind zero bytes: with p=32, a 30-byte
        /// value fills bytes 34 to 63. A 33-byte value with a leading zero loses that byte, and any
        /// other length throws ArgumentException.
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
            else if (src.Length == 33 && src[0] == 0)// 长度为33的首字节为0 这样的BigInteger也是合理的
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
            // The key string's UTF-8 bytes must come to exactly 16, which is the SM4 key size.
            var result = EncryptECB(Encoding.UTF8.GetBytes(src), Encoding.UTF8.GetBytes(key));
            return g.xapi.hex(result);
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
            // Rounds up to a whole number of blocks: a 17-byte input with 16-byte blocks gives
            // (17+15)/16*16 = 32.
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
                    // A final block holding 9 bytes gets 7 bytes of value 7 after them; an input
                    // that is already a multiple of the block size gets no extra block.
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

        public static string Decrypt(g.xdic request, xdic c)
        {
            // Only the request's "payload" field is decrypted.
            var sm4Key = c.GetString("sm4PrivateKey");
            if (string.IsNullOrEmpty(sm4Key)) throw new Exception("SM4密钥不允许为空!");
            return Decrypt(request.str("payload"), sm4Key);
        }

        /// <summary>
        /// SM4解密
        /// </summary>
        internal static string Decrypt(string payload, string key, Encoding encoding = null)
        {
            var retData = DecryptECB(g.xapi.unhex(payload), Encoding.UTF8.GetBytes(key));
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
            // Each 16-byte block is decrypted on its own, so data must consist of whole blocks.
            for (int index = 0; index < data.Length; index += 16)
                engine.ProcessBlock(data, index, retData, index);
            return retData;
        }
    }
}
