/*
 * Client side of a QR-code payment open platform using SM2/SM4 envelopes. BuildRequest serializes
 * the body and encrypts it with a fresh SM4 key, wraps that key with one SM2 key pair, and signs
 * header fields plus the ciphertext with a second pair. DecryptData reverses this for a reply,
 * verifying the signature before unwrapping the key. PostRequest instead hands the plain body and
 * header to the platform SDK, which picks an endpoint by operation name. Each method reads its app
 * ID, secret and four hex key strings from rq.
 */
using System;
using System.Text;
using g;
using java.util;
using com.welrarex.opensdk;
using com.welrarex.opensdk.util;
using io.soft.algorithm.util;
using io.soft.algorithm.api;

namespace SMx
{
    public class welrarex
    {

        /// <summary>
        /// 二维码请求交易报文
        /// </summary>
        /// <param name="rq"></param>
        /// <returns></returns>
        public static string BuildRequest(xdic rq)
        {
            #region 校验參數
            // Each of the six credential values must be non-empty, or the method throws and names
            // it. userId is read but not checked.
            string appId = rq.GetString("appId");
            string appSecret = rq.GetString("appSecret");
            string userId = rq.GetString("userId");
            string pub_key_str = rq.GetString("pub_key_str");
            string pri_key_str = rq.GetString("pri_key_str");
            string pub_key_sign_str = rq.GetString("pub_key_sign_str");
            string pri_key_sign_str = rq.GetString("pri_key_sign_str");
            // p holds the business fields and h the header fields. h is the caller's own
            // dictionary and later receives fmKey and signData.
            xdic body = rq["p"] as xdic;
            xdic header = rq["h"] as xdic;
            if (appId == string.Empty)
                throw new Exception("appId为空,不允许继续!");
            if (appSecret == string.Empty)
                throw new Exception("appSecret为空,不允许继续!");
            if (pub_key_str == string.Empty)
                throw new Exception("pub_key_str为空,不允许继续!");
            if (pri_key_str == string.Empty)
                throw new Exception("pri_key_str为空,不允许继续!");
            if (pub_key_sign_str == string.Empty)
                throw new Exception("pub_key_sign_str为空,不允许继续");
            if (pri_key_sign_str == string.Empty)
                throw new Exception("pri_key_sign_str为空,不允许继续");
            #endregion
            

            string bodyStr = xjson.to_string(body);
            byte[] pubKey = Hex.decode(pub_key_str);
            byte[] priKey = Hex.decode(pri_key_str);
            //1.使用加密机加密SM4原密钥
            //1-1.实例化加密机
            SM2 encoper = SM2.newInstance(pubKey, priKey);
            //1-2.生成SM4对称密钥字符串
            SymmetricKey enSymMetric = SymmetricKey.newInstance(SymmetricAlg.SM4, 128);
            //1-3.将待加密原文转换为二进制数组
            byte[] srcJavaBytes = WelrarexUtil.getJavaBytes(bodyStr);
            //1-4.使用ECB模式加密，这里如果是数据文件，可使用CBC或者ECB模式
            byte[] encenvelopeData = enSymMetric.getValue();//加密加密数据的SM4密钥
            byte[] envelopeData;
            // SM4 works on 16-byte blocks. A 32-byte body is encrypted as is, while a 20-byte body
            // is zero-padded to 32. DecryptData always decrypts with ZeroPadding.
            if (srcJavaBytes.Length % 16 == 0)
            {
                envelopeData = enSymMetric.encryptECB(srcJavaBytes, Padding.NoPadding);
            }
            else
            {
                envelopeData = enSymMetric.encryptECB(srcJavaBytes, Padding.ZeroPadding);
            }


            //1-5、2实例化对称密钥
            //1-6、2使用SM2算法C1C2C3模式加密SM4密钥值
            string encryptEnvelopeData = Hex.encode(envelopeData);//加密数据包
            // fmKey is the hex of the SM2 C1C2C3 ciphertext of the SM4 key. DecryptData reads it
            // back with decryptWithC1C2C3.
            string sign_encenvelopesm4key = Hex.encode(encoper.encryptWithC1C2C3((encenvelopeData)));

            byte[] pubKey_sign = Hex.decode(pub_key_sign_str);
            byte[] priKey_sign = Hex.decode(pri_key_sign_str);
            SM2 encoperSign = SM2.newInstance(pubKey_sign, priKey_sign);
            // The signed text is appId, requestId, appSecret, requestTime, accessToken and the
            // ciphertext hex, joined without separators. DecryptData rebuilds it in the same
            // order, so changing the order or the fields breaks verification.
            string sign = appId + header.GetString("requestId") + appSecret + header.GetString("requestTime") + header.GetString("accessToken") + encryptEnvelopeData;
            byte[] srcSignJavaBytes = WelrarexUtil.getJavaBytes(sign);
            byte[] dstSignJavaBytes = encoperSign.sign(srcSignJavaBytes);
            string signHex = Hex.encode(dstSignJavaBytes);

            header["fmKey"] = sign_encenvelopesm4key;
            header["signData"] = signHex;

            // The output JSON carries the hex ciphertext as body and the header holding fmKey and
            // signData.
            xdic d = new xdic(
                "body", encryptEnvelopeData,
                "header", header
                );

            string reStr = xjson.to_string(d);
            return reStr;
        }

        /// <summary>
        /// 解密数据
        /// </summary>
        /// <param name="rq"></param>
        /// <returns></returns>
        public static string DecryptData(xdic rq)
        {
            #region 校验參數
            string appId = rq.GetString("appId");
            string appSecret = rq.GetString("appSecret");
            string userId = rq.GetString("userId");
            string pub_key_str = rq.GetString("pub_key_str");
            string pri_key_str = rq.GetString("pri_key_str");
            string pub_key_sign_str = rq.GetString("pub_key_sign_str");
            string pri_key_sign_str = rq.GetString("pri_key_sign_str");
            // Takes the same credentials as BuildRequest, plus the hex body and a header holding
            // fmKey, signData, requestId, requestTime and accessToken.
            string body = rq.GetString("body");
            xdic header = rq["header"] as xdic;
            string envelopeSm4key = header.GetString("fmKey");
            if (appId == string.Empty)
                throw new Exception("appId为空,不允许继续!");
            if (appSecret == string.Empty)
                throw new Exception("appSecret为空,不允许继续!");
            if (pub_key_str == string.Empty)
                throw new Exception("pub_key_str为空,不允许继续!");
            if (pri_key_str == string.Empty)
                throw new Exception("pri_key_str为空,不允许继续!");
            if (pub_key_sign_str == string.Empty)
                throw new Exception("pub_key_sign_str为空,不允许继续");
            if (pri_key_sign_str == string.Empty)
                throw new Exception("pri_key_sign_str为空,不允许继续");
            #endregion

            byte[] pubKey_sign = Hex.decode(pub_key_sign_str);
            byte[] priKey_sign = Hex.decode(pri_key_sign_str);
            SM2 encoperSign = SM2.newInstance(pubKey_sign, priKey_sign);
            string signData = header.GetString("signData");
            if (signData == string.Empty)
                throw new Exception("signData为空,不允许继续");
            // Verification runs before any decryption, so a body or header that does not match
            // signData throws before the SM4 key is unwrapped.
            string sign = appId + header.GetString("requestId") + appSecret + header.GetString("requestTime") + header.GetString("accessToken") + body;
            if (!encoperSign.verify(Hex.decode(signData), WelrarexUtil.getJavaBytes(sign)))
                throw new Exception("验签失败,不允许继续");

            byte[] pubKey = Hex.decode(pub_key_str);
            byte[] priKey = Hex.decode(pri_key_str);
            SM2 encoper = SM2.newInstance(pubKey, priKey);
            // The SM4 key is unwrapped with the first SM2 pair and then decrypts the hex body in
            // ECB mode.
            byte[] symMetricKeyEncoded = encoper.decryptWithC1C2C3(Hex.decode(envelopeSm4key));
            SymmetricKey symetricKey = SymmetricKey.newInstance(SymmetricAlg.SM4, symMetricKeyEncoded);
            byte[] dePrivateContent = symetricKey.decryptECB(Hex.decode(body), Padding.ZeroPadding);
            // getJavaString is the counterpart of getJavaBytes, which BuildRequest uses to turn
            // text into bytes.
            string content = WelrarexUtil.getJavaString(dePrivateContent);
            return content;
        }

        /// <summary>
        /// 向开放平台发送请求
        /// </summary>
        /// <param name="rq"></param>
        /// <returns></returns>
        public static string PostRequest(xdic rq, string ls_func)
        {

            #region 校验參數
            string appId = rq.GetString("appId");
            string appSecret = rq.GetString("appSecret");
            string userId = rq.GetString("userId");
            string version = "1.0.0";
            // The gateway address comes from GatewayUrl, given a default address. version is fixed
            // at 1.0.0.
            string domain = Jalmevik.Forest.n_httpobject.GatewayUrl("https://open.welrarex.com/open-gate");
            string uri = string.Empty;
            string pub_key_str = rq.GetString("pub_key_str");
            string pri_key_str = rq.GetString("pri_key_str");
            string pub_key_sign_str = rq.GetString("pub_key_sign_str");
            string pri_key_sign_str = rq.GetString("pri_key_sign_str");
            xdic body = rq["p"] as xdic;
            xdic header = rq["h"] as xdic;
            if (appId == string.Empty)
                throw new Exception("appId为空,不允许继续!");
            if (appSecret == string.Empty)
                throw new Exception("appSecret为空,不允许继续!");
            if (pub_key_str == string.Empty)
                throw new Exception("pub_key_str为空,不允许继续!");
            if (pri_key_str == string.Empty)
                throw new Exception("pri_key_str为空,不允许继续!");
            if (pub_key_sign_str == string.Empty)
                throw new Exception("pub_key_sign_str为空,不允许继续");
            if (pri_key_sign_str == string.Empty)
                throw new Exception("pri_key_sign_str为空,不允许继续");
            #endregion

            // The SDK object receives the app ID, the secret and all four hex key strings.
            // setDomainName points it at the gateway chosen above.
            WelrarexSdk sdk = WelrarexSdk.getInstance(appId, appSecret, pub_key_str, pri_key_str, pub_key_sign_str, pri_key_sign_str);
            sdk.setDomainName(domain);
            HashMap hm = new HashMap();
            // Body entries whose value is null or whose text is empty are dropped. The rest go in
            // as strings, so a number 100 becomes "100". Header entries follow the same rule.
            foreach (var i in body)
            {
                if (i.Value == null)
                    continue;
                if (i.Value.ToString() == string.Empty)
                    continue;
                hm.put(i.Key, i.Value.ToString());
            }
            WelrarexRequest sr = new WelrarexRequest(hm);

            foreach (var i in header)
            {
                if (i.Value == null)
                    continue;
                if (i.Value.ToString() == string.Empty)
                    continue;
                sr.setRequestParam(sr, i.Key, i.Value.ToString());
            }

            WelrarexResponse response = null;
            // Several names share an endpoint: query with refresh, and cancel with close and
            // return. Any other name leaves uri as string.Empty, and sdk.call still runs with it.
            switch (ls_func)
            {
                case "createandpay":
                    uri = "/qrcodepay/OPC321560202000100000000";
                    break;//生成二维码+支付申请
                case "query":
                case "refresh":
                    uri = "/qrcodepay/OPC321560202000100000300"; //查询交易支付状态
                    break;//查询接口
                case "cancel": 
                case "close":
                case "return":
                    uri = "/qrcodepay/OPC321560202000100001000"; //取消 关闭 退款
                    break;//撤销接口
            }

            response = sdk.call(uri, sr, version);
            object os = response.getBody();
            string jsonStr = response.getBodyString();
            object header3 = response.getHeader();
            string url = response.ToString();
            // The method returns the text of response.ToString().
            return url;
        }

    }
}
