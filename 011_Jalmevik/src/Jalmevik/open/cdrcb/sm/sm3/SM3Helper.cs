/*
 * Provides two SM3 helpers. digest hashes raw bytes into a 32-byte array. GenerateSM3Signature
 * hashes the UTF-8 text of data followed by secretKey and returns 64 upper-case hex characters,
 * unlike the lower-case output of SM.Sm3DigestHex.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;

namespace Jalmevik.open.cdrcb.sm.sm3
{
    public class SM3Helper
    {

        /// <summary>
        /// 计算sm3值
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] digest(byte[] data)
        {
            SM3Digest digest = new SM3Digest();
            digest.BlockUpdate(data, 0, data.Length);
            // SM3 output is 32 bytes, so DoFinal fills this array exactly, and n holds that
            // length.
            byte[] actual = new byte[32];
            int n = digest.DoFinal(actual, 0);
            return actual;
        }

        /// <summary>
        /// 计算 SM3 签名
        /// </summary>
        /// <param name="data">原始数据</param>
        /// <param name="secretKey">密钥</param>
        /// <returns>SM3 签名的十六进制字符串</returns>
        public static string GenerateSM3Signature(string data, string secretKey)
        {
            // 将原始数据和密钥拼接
            string combinedData = data + secretKey;

            // 将拼接后的数据转换为字节数组
            byte[] combinedDataBytes = Encoding.UTF8.GetBytes(combinedData);

            // 创建 SM3 摘要对象
            var sm3 = new SM3Digest();

            // 更新摘要对象
            sm3.BlockUpdate(combinedDataBytes, 0, combinedDataBytes.Length);

            // 计算摘要
            byte[] digest = new byte[sm3.GetDigestSize()];
            sm3.DoFinal(digest, 0);

            // 将摘要转换为十六进制字符串
            return BitConverter.ToString(digest).Replace("-", "");
        }
    }
}
