/*
 * Process-wide state shared by all requests. OpenSDK.send re-authenticates when AppToken is empty
 * or within ten minutes of ExpireTime, and OpenSDK.checkresphead clears AppToken.
 */
using System;

namespace Jalmevik.open.cdrcb
{
    class KEYS
    {
        public static String AppToken;
        public static DateTime ExpireTime;

        /// <summary>
        /// 开放平台通讯时的用来“加解密应用级SM4请求串”的SM4对称密钥
        /// 该密钥由客户端SM4生成，对称密钥的key用该密钥的摘要的前十六位，
        /// iv取2-18位
        /// </summary>
        public static byte[] CNTR_KEY;
        /// <summary>
        /// 作为基准与客户端交互时的用来“加解密请求串”的SM4对称密钥
        /// 该密钥AT控制流操作产生，对称密钥的key用该密钥的摘要的前十六位，
        /// iv取2-18位
        /// </summary>
        public static byte[] SYNC_KEY;
        public static string _org;
    }
}
