/*
 * Wraps SM2 signing and verification done by external helpers behind methods that take and return
 * strings. The SM2Sign overload that takes a request dictionary reads its keys and text from it
 * and returns a hex signature. The other methods take hex key strings, pass the UTF-8 bytes of the
 * text to SM2_PSBC, and turn the byte result straight into a string or a bool.
 */
using System;
using System.Text;
using ERoad.Common.Security;
using g;
using io.soft.algorithm.api;
using io.soft.algorithm.util;

namespace SMx
{    
    public class SMx
    {
        /// <summary>
        /// SM2Sign签名计算
        /// </summary>
        public static string SM2Sign(xdic rq)
        {
            var strSrc = new StringBuilder();
            //获取参数
            var appId = rq.GetString("appId");
            var appSecret = rq.GetString("appSecret");
            var userId = rq.GetString("userId");

            var pub_key_str_x = rq.GetString("pub_key_str_x");
            var private_key = rq.GetString("private_key");
            var pub_key_str_y = rq.GetString("pub_key_str_y");

            byte[] publicKeyByte=null;
            // Only a private_key that is exactly empty is rejected at this point.
            if (private_key == string.Empty) throw new Exception("private_key,不允许继续");
            if (pub_key_str_x != string.Empty) publicKeyByte = Hex.decode(pub_key_str_x);
            var privatable = Hex.decode(private_key);

            // The signer is built with a null public key and the hex-decoded private key bytes.
            var sm2God = SM2.newInstance(null, privatable);
            var signData = (rq["data"] as string);
            // The text under "data" is signed, with userId's bytes as the second argument; if that
            // entry is not a string, signData is null.
            var das = sm2God.sign(com.welrarex.opensdk.util.WelrarexUtil.getJavaBytes(signData), com.welrarex.opensdk.util.WelrarexUtil.getJavaBytes(userId));
            var veri1 = Hex.encode(das);
            return veri1;
        }
        /// <summary>
        /// SM2签名
        /// </summary>
        public static string SM2Sign(string _sourceData, string _priKey)
        {
            string strRetval = string.Empty;
            string strdata = string.Empty;
            strRetval = "";
            SM2_PSBC sm2cert = new SM2_PSBC();
            // The private key arrives as hex, and the signature bytes that come back are turned
            // into text by UTF-8 decoding, not by hex or Base64 encoding.
            byte[] data = sm2cert.SM2Sign(SM2_PSBC.hexStringToBytes(_priKey), Encoding.UTF8.GetBytes(_sourceData));
            strdata = Encoding.UTF8.GetString(data);
            return strdata;
        }
        /// <summary>
        /// SM2 验签
        /// </summary>
        /// <param name="x">	SM2公钥x坐标，十六进制字符串</param>
        /// <param name="y">	SM2公钥y坐标，十六进制字符串</param>
        /// <param name="_sourceData">   字符串原文 （字符串）</param>
        /// <param name="_signData">     SM2签名结果</param>
        /// <param name="sError">        错误信息</param>
        /// <returns>验签成功返回true，失败返回false</returns>
        public static bool SM2Verify(string x,string y,string _sourceData, string _signData, out string sError)
        {
            sError = "";
            SM2_PSBC sm2cert = new SM2_PSBC();
            // Spaces are removed from both coordinates before hex parsing, so grouped hex such as
            // "1A 2B" is accepted.
            byte[] _pubKeyXHex = SM2_PSBC.hexStringToBytes(x.Replace(" ", ""));
            byte[] _pubKeyYHex = SM2_PSBC.hexStringToBytes(y.Replace(" ", ""));
            byte[] _sourceData1 = Encoding.UTF8.GetBytes(_sourceData);
            // The signature text is not hex- or Base64-decoded; its UTF-8 bytes go to SM2_PSBC as
            // they are, and sError stays empty.
            byte[] _signData1 = Encoding.UTF8.GetBytes(_signData);
            return sm2cert.SM2Verify(_pubKeyXHex, _pubKeyYHex, _sourceData1, _signData1);
        }

        /// <summary>
        /// SM2Sign哈希签名计算
        /// </summary>
        public static string PSBC_SM2Sign(string _sourceData, string _priKey)
        {
            string strRetval = string.Empty;
            string strdata = string.Empty;
            strRetval = "";
            // Takes the same steps as SM2Sign(string, string), but names SM2_PSBC by its full
            // ERoad.Common.Security namespace.
            ERoad.Common.Security.SM2_PSBC sm2cert = new ERoad.Common.Security.SM2_PSBC();
            byte[] data = sm2cert.SM2Sign(ERoad.Common.Security.SM2_PSBC.hexStringToBytes(_priKey), Encoding.UTF8.GetBytes(_sourceData));
            strdata = Encoding.UTF8.GetString(data);
            return strdata;
        }

    }
}
