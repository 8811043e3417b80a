/*
 * Sends encrypted business requests to the open platform and authenticates the device first when
 * needed. send makes sure a token is held, calling approveDev if not, and creates a fresh SM4 key.
 * It builds the head with packhead, joins head and data, encrypts them and posts them. It then
 * checks the reply with checkresphead and decrypts its ScrtData with the same key. All requests
 * share the token and settings in the static KEYS and Config classes, and IsDebug prints each
 * stage.
 */
using System;
using System.Text;
using Jalmevik.open.cdrcb.aes.service;
using Jalmevik.open.cdrcb.aes.utils;
using g;

namespace Jalmevik.open.cdrcb
{
    public static class OpenSDK
    {
        public static bool IsDebug { get; set; }

        /// <summary>
        /// 发送业务请求
        /// </summary>
        /// <param name="productid"></param>
        /// <param name="apiid"></param>
        /// <param name="datajson"></param>
        /// <returns></returns>
        public static string send(string productid, string apiid,xdic datajson) {
            // With ExpireTime at 12:00, a call at 11:51 compares 11:50 < 11:51 and
            // re-authenticates. The || short-circuits, so ExpireTime is read only once a token
            // exists. approveDev either returns true or throws, so a failure surfaces as its own
            // exception.
            if ((string.IsNullOrEmpty(KEYS.AppToken) || KEYS.ExpireTime.AddMinutes(-10) < DateTime.Now) && !approveDev()) throw new Exception("设备认证失败");  //至少先做一次认证
            // This per-request key has to be kept until the end, because the reply's ScrtData is
            // decrypted with the same key.
            string key = SecurityUtils.getRandomKeyBySm4();
            xdic head = OpenSDK.packhead(apiid);
            String reqStr = CommonSecurityService.cover(head, datajson);
            if (IsDebug)
            {
                DebugPrint("REQ-加密前", reqStr);
            }
            String scrtData = CommonSecurityService.encryServiceBySM(reqStr, key);
            if (IsDebug)
            {
                DebugPrint("REQ-加密后", scrtData);
            }
            byte[] respData = BussinessAdapterService.post(productid + "/" + apiid, Encoding.UTF8.GetBytes(scrtData), head);
            String out_json = Encoding.UTF8.GetString(respData);
            if (IsDebug)
            {
                DebugPrint("RES-解密前", out_json);
            }
            xdic josn = xjson.dictify(out_json);
            
            // need is false, so a reply without a Head passes. Any RspCd other than 000000 throws
            // before decryption is tried.
            OpenSDK.checkresphead(josn, false);
            String content = CommonSecurityService.decryServiceBySM(josn.str("ScrtData"), key);
            if (IsDebug)
            {
                DebugPrint("RES-解密后", content);
            }
            return content;
        }




        /// <summary>
        /// Authenticates the device with its own random SM4 key. The head from ApproveDevService is
        /// encrypted with the key bytes and posted to approveDev, and the reply is decrypted with
        /// the same bytes. It returns true when no step throws.
        /// </summary>
        public static bool approveDev()
        {
            string randomkey = SecurityUtils.getRandomKeyBySm4();
            if (IsDebug)
            {
                DebugPrint("random key", "******");
            }
            byte[] srckey = SecurityUtils.decryptByBASE64(randomkey);
            //打包
            xdic head = ApproveDevService.packhead();
            //加密
            byte[] cypher = ApproveDevService.encry(head, srckey);
            //发送
            byte[] bd = BussinessAdapterService.post("approveDev", cypher, head);
            //解密
            ApproveDevService.decry(bd, srckey);
            return true;
          
        }


        /// <summary>
        /// Each call takes a new random number and the current date and time. For example,
        /// 14:05:09.123 gives RqsTm 140509123. It also takes whatever token KEYS holds at that
        /// moment.
        /// </summary>
        public static xdic packhead(String apiid)
        {
            xdic d = new xdic
            {
                { "APIVerNo", "V1" },
                { "PdVerNo", "1.0" },
                { "AppID", Config.APP_ID },
                { "RndmNum", Encoding.UTF8.GetString(RandomKey.getKey(16)) },
                { "AppToken", KEYS.AppToken },
                { "Sgn", "" },
                { "SDKTp", "java" },
                { "EqmtMAC", "04-7C-16-55-07-DD" },
                { "EqmtIP", "192.168.1.200" },
                { "ROOTPrvg", "" },
                { "EMUEnv", ""},
                { "SDKVerNo", "1.1.0" },
                { "SDKSgn", "" },
                { "RqsDt", DateTime.Now.ToString("yyyyMMdd") },
                { "RqsTm", DateTime.Now.ToString("HHmmssfff") },
                { "DCPuKey", Config.CLIENT_CERT },
                { "PyeAcctNo", "" },
                { "PyAcctNo", "" },
                { "PyePyAmt", "" },
                { "MrchID", "" },
                { "AlgrTp", "0"},
                { "APIID", apiid },
                { "UAPIID", ""}
            };

            return d;
        }

        /// <summary>
        /// Writes the tag in yellow, resets the color, then writes each object after a space, all
        /// on one line.
        /// </summary>
        public static void DebugPrint(String tag, params object[] objs)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(tag + ":");
            Console.ResetColor();
            foreach (var o in objs)
            {
                Console.Write(' ');
                Console.Write(o);
            }
            Console.WriteLine();
        }

        internal static void checkresphead(xdic json, bool need) {
            if (!json.ContainsKey("Head") && !need) return;
            xdic head = json["Head"] as xdic;
            string code = head.str("RspCd");
            // On this code the token is cleared so the next send authenticates again. The call
            // still throws below, because the code is not 000000.
            if (code == "OPN0100003") {
                System.IO.File.WriteAllText(System.IO.Path.Combine(global::g.xapi.application_path, "cdns-3-" + DateTime.Now.Ticks.ToString()), KEYS._org);
                KEYS.AppToken = null; //invalidate!!
            }
            if (code != "000000") throw new Exception(head.str("RspCd") + ": " + head["RspInf"] + "");
        }



    }
}
