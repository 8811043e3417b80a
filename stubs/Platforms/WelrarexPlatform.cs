// Stand-in for the welrarex open platform that WelrarexSdk.call talks to (encrypted and signed
// mode): it checks the request's SM2 signature, opens the SM2-wrapped SM4 body, hands the body to
// a handler and answers the same way, signed with its own key. Serve it with LoopbackHttp.
using System;
using System.Text;
using g;
using Hex = Org.BouncyCastle.Utilities.Encoders.Hex;

namespace Stubs.Platforms
{
    public sealed class WelrarexPlatform
    {
        // The platform's encryption and signing pairs, and the app's two pairs (the SDK holds
        // the platform's public halves and the app's private halves).
        public readonly (byte[] pub, byte[] priv) PlatformEnc = Sm.NewKeyPair(), PlatformSign = Sm.NewKeyPair(), AppDec = Sm.NewKeyPair(), AppSign = Sm.NewKeyPair();
        private readonly string appSecret;
        private readonly Func<string, xdic, xdic> handler;

        public WelrarexPlatform(string appSecret, Func<xdic, xdic> handler) : this(appSecret, (path, body) => handler(body)) { }

        /// <param name="handler">(API path, request body) → answer.</param>
        public WelrarexPlatform(string appSecret, Func<string, xdic, xdic> handler)
        {
            this.appSecret = appSecret;
            this.handler = handler;
        }

        public string Handle(string path, string json)
        {
            var request = (xdic)xjson.to_object(json);
            var header = (xdic)request["header"];
            string body = request.GetString("body");
            string signed = header.GetString("appId") + header.GetString("requestId") + appSecret + header.GetString("requestTime") + Null(header["accessToken"]) + body;
            if (!Sm.Verify(AppSign.pub, Encoding.UTF8.GetBytes(signed), Hex.Decode(header.GetString("signData"))))
                return Reply(header, "OP00010098", "验签失败", "");
            byte[] key = Sm.Decrypt(PlatformEnc.priv, Hex.Decode(header.GetString("fmKey")));
            string plain = Encoding.UTF8.GetString(Sm.Sm4Ecb(false, key, Hex.Decode(body))).TrimEnd('\0');
            var answer = handler(path, (xdic)xjson.to_object(plain));
            byte[] replyKey = new byte[16];
            new Random().NextBytes(replyKey);
            string replyBody = Hex.ToHexString(Sm.Sm4Ecb(true, replyKey, Encoding.UTF8.GetBytes(xjson.to_string(answer))));
            return Reply(header, "0000000000", "成功", replyBody, Hex.ToHexString(Sm.Encrypt(Sm.Public(AppDec.pub), replyKey, false)));
        }

        private static string Null(object o) => o == null ? "null" : o.ToString();

        private string Reply(xdic request, string code, string msg, string body, string fmKey = "")
        {
            var h = new xdic("appId", request.GetString("appId"), "responseId", Guid.NewGuid().ToString("N"), "requestId", request.GetString("requestId"),
                "responseTime", DateTime.Now.ToString("yyyyMMddHHmmss"), "errorCode", code, "errorMsg", msg, "accessToken", "", "callbackUrl", "", "fmKey", fmKey);
            string signed = h.GetString("appId") + h.GetString("responseId") + code + "" + "" + body;
            h["signData"] = Hex.ToHexString(Sm.Sign(PlatformSign.priv, Encoding.UTF8.GetBytes(signed)));
            return xjson.to_string(new xdic("header", h, "body", body));
        }
    }
}
