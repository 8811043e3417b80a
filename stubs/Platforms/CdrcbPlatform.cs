// Stand-in for the cdrcb open platform that Jalmevik.open.cdrcb.OpenSDK talks to: /approveDev
// opens the client's SM2-wrapped random key and hands out a token and a session key; any other
// path opens the SM4 request envelope, hands the body to a handler and seals the answer under the
// request key. Serve it with LoopbackHttp.
using System;
using System.Text;
using g;

namespace Stubs.Platforms
{
    public sealed class CdrcbPlatform
    {
        public readonly (byte[] pub, byte[] priv) Key = Sm.NewKeyPair();
        private readonly byte[] syncKey = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N").Substring(0, 16));
        private readonly string token = Guid.NewGuid().ToString("N");
        private readonly Func<string, xdic, xdic> handler;

        /// <param name="handler">(API path, request body) → answer.</param>
        public CdrcbPlatform(Func<string, xdic, xdic> handler) { this.handler = handler; }

        /// <summary>The platform's public key as the SDK's Config.PUBLIC_KEY holds it: base64 of 04||X||Y.</summary>
        public string PublicKey => Convert.ToBase64String(Org.BouncyCastle.Utilities.Arrays.Prepend(Key.pub, 0x04));

        public string Handle(string path, string json)
        {
            var request = (xdic)xjson.to_object(json);
            if (path.EndsWith("/approveDev"))
            {
                byte[] key = Sm.Decrypt(Key.priv, Convert.FromBase64String(request.GetString("ScrtKey")));
                string content = xjson.to_string(new xdic("AppToken", token, "ExpiresIn", 3600, "SyncKey", Convert.ToBase64String(syncKey)));
                return Reply("000000", Sm.Sm4Derived(true, key, Encoding.UTF8.GetBytes(content)));
            }
            byte[] requestKey = Sm.Sm4Derived(false, syncKey, Convert.FromBase64String(request.GetString("ScrtKey")));
            var plain = (xdic)xjson.to_object(Encoding.UTF8.GetString(Sm.Sm4Derived(false, requestKey, Convert.FromBase64String(request.GetString("ScrtData")))));
            if (((xdic)plain["Head"]).GetString("AppToken") != token) return Reply("OPN0100003", null);
            string answer = xjson.to_string(handler(path, (xdic)plain["Body"]));
            return Reply("000000", Sm.Sm4Derived(true, requestKey, Encoding.UTF8.GetBytes(answer)));
        }

        private static string Reply(string code, byte[] data)
            => xjson.to_string(new xdic("Head", new xdic("RspCd", code, "RspInf", code == "000000" ? "成功" : "令牌无效"), "ScrtData", data == null ? "" : Convert.ToBase64String(data)));
    }
}
