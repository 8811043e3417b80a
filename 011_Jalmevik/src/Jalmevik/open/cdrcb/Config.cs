/*
 * Holds client settings as mutable static strings. APP_ID and CLIENT_CERT go into every request
 * head built by OpenSDK.packhead. The others hold the service address and the platform public key.
 * Any of them can be reassigned at runtime.
 */
namespace Jalmevik.open.cdrcb
{
    static class Config
    {
        /// <summary>
        /// 【改】此参数为“业务应用标识”
        /// </summary>
        public static string APP_ID = "YOUR_APP_ID";
        /// <summary>
        /// 【暂不要改】此参数为“公共地址服务通讯地址”
        /// </summary>
        public static string PUBLIC_URL = "https://open.cdrcbank.com/baseapi/java/openapi";
        /// <summary>
        /// 【暂不要改】此参数为“请求加密验签公钥”
        /// </summary>
        public static string PUBLIC_KEY = "BNn5hcAjKkjwEG/INUxBXbdvxJDKWNMJ5vvbWY11q7YvXwcBIWAakrJL/QzqmgOaTG52kBBWPM/We9vmLtmupOI=";
        /// <summary>
        /// 【暂不要改】此参数为“请求加密验签客户端证书”
        /// </summary>
        public static string CLIENT_CERT = "...";
        /// <summary>
        /// 【暂不要改】此参数为“请求加密验签客户端私钥”
        /// </summary>
        public static string __PRIVATE_KEY = "...";
    }
}
