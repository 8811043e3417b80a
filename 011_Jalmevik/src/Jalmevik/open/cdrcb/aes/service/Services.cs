using System;
using System.IO;
using System.Net;
using System.Text;
using g;
using Jalmevik.open.cdrcb.aes.utils;
using Jalmevik.open.cdrcb.sm.sm2;

namespace Jalmevik.open.cdrcb.aes.service
{
    /// <summary>
    /// The request envelope: {"Head","Body"} in clear, sent as {"ScrtKey","ScrtData"}: the request
    /// key SM4-encrypted under the session key (SYNC_KEY), and the request SM4-encrypted under it.
    /// </summary>
    public static class CommonSecurityService
    {
        public static string cover(xdic head, xdic body) => xjson.to_string(new xdic("Head", head, "Body", body));

        public static string encryServiceBySM(string data, string key)
        {
            byte[] k = SecurityUtils.decryptByBASE64(key);
            return xjson.to_string(new xdic(
                "ScrtKey", SecurityUtils.encryptByBASE64(SecurityUtils.sm4(true, KEYS.SYNC_KEY, k)),
                "ScrtData", SecurityUtils.encryptByBASE64(SecurityUtils.sm4(true, k, Encoding.UTF8.GetBytes(data)))));
        }

        public static string decryServiceBySM(string data, string key)
            => Encoding.UTF8.GetString(SecurityUtils.sm4(false, SecurityUtils.decryptByBASE64(key), SecurityUtils.decryptByBASE64(data)));
    }

    /// <summary>Posts to the open platform at Config.PUBLIC_URL + "/" + path, with the head's AppID and APIID as HTTP headers.</summary>
    public static class BussinessAdapterService
    {
        public static byte[] post(string path, byte[] data, xdic head)
        {
            var request = (HttpWebRequest)WebRequest.Create(Config.PUBLIC_URL + "/" + path);
            request.Method = "POST";
            request.ContentType = "application/json;charset=UTF-8";
            request.Headers["AppID"] = head.GetString("AppID");
            request.Headers["APIID"] = head.GetString("APIID");
            using (var s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var response = request.GetResponse())
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// Device approval: the random key goes SM2-encrypted (C1C2C3) under Config.PUBLIC_KEY; the
    /// platform answers with the token and the session key, SM4-encrypted under the random key.
    /// </summary>
    public static class ApproveDevService
    {
        public static xdic packhead() => OpenSDK.packhead("approveDev");

        public static byte[] encry(xdic head, byte[] key)
        {
            var pub = SM2KeyHelper.buildECPublicKeyParameters(BitConverter.ToString(SecurityUtils.decryptByBASE64(Config.PUBLIC_KEY)).Replace("-", ""));
            string scrtKey = SecurityUtils.encryptByBASE64(SM2Helper.encrypt(key, pub, true));
            return Encoding.UTF8.GetBytes(xjson.to_string(new xdic("Head", head, "ScrtKey", scrtKey)));
        }

        public static void decry(byte[] data, byte[] key)
        {
            string text = Encoding.UTF8.GetString(data);
            xdic json = xjson.dictify(text);
            OpenSDK.checkresphead(json, true);
            xdic content = xjson.dictify(Encoding.UTF8.GetString(SecurityUtils.sm4(false, key, SecurityUtils.decryptByBASE64(json.str("ScrtData")))));
            KEYS.AppToken = content.str("AppToken");
            KEYS.ExpireTime = DateTime.Now.AddSeconds(Convert.ToDouble(content["ExpiresIn"]));
            KEYS.SYNC_KEY = SecurityUtils.decryptByBASE64(content.str("SyncKey"));
            KEYS.CNTR_KEY = key;
            KEYS._org = text;
        }
    }
}
