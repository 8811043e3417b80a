/*
 * Redeems Douyin life-service coupons through the Douyin open platform. It obtains and caches a
 * client access token, resolves a scanned short link to a coupon's encrypted data, prepares and
 * verifies certificates, queries their state and cancels a verification for a refund. Init stores
 * the token in static fields shared by every instance, and the other calls copy it into an
 * access-token header; until Init has stored one, that header carries null. OnlinePay picks
 * verify, query or cancel from func, and its return path first calls itself as a query. Each
 * remote call writes a log file for the day, with the token masked.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.IO;
using g;
using Jalmevik.Forest;
using System.Net;
using n_db;



namespace Jalmevik.OnlinePay
{

    public class n_onlinepay_dy : n_onlinepay
    {

        /// <summary>
        /// 抖音门店id
        /// </summary>
        static string poi_id
        {
            // Init skips its token request only when this is non-empty and the cached token is
            // present and unexpired.
            get; set;
        }


        public n_onlinepay_dy()
            : base()
        {
            this.InterFaceType = "抖音";
        }

        /// <summary>
        /// 解析抖音短链接，返回跳转后的地址
        /// </summary>
        /// <param name="shortUrl"></param>
        /// <returns></returns>
        internal static string em(string shortUrl)
        {
            // Returns the Location header of a 301 or 302 reply. Any other status, or any
            // exception, yields an empty string, which callers reject through their length check.
            try
            {
                System.Net.HttpWebRequest request = WebRequest.Create(shortUrl) as HttpWebRequest;
                // 禁止自动跳转
                request.AllowAutoRedirect = false;
                // Automatic redirects are off, so the redirect reply itself arrives here instead
                // of the target page.
                using (System.Net.HttpWebResponse response = request.GetResponse() as System.Net.HttpWebResponse)
                {
                    // 目标地址在响应头Location中
                    if (response.StatusCode == System.Net.HttpStatusCode.Found || response.StatusCode == System.Net.HttpStatusCode.MovedPermanently)
                    {
                        return response.Headers["Location"];
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Shared by all instances: Init writes the token here and every request header copies it.
        /// </summary>
        static string access_token = null;
        /// <summary>
        /// MinValue makes the expiry test in Init fail until a real expiry time is stored.
        /// </summary>
        static DateTime expires_date = DateTime.MinValue;

        /// <summary>
        /// 日志中隐藏access-token
        /// </summary>
        static g.xdic MaskToken(g.xdic header)
        {
            // A missing header is logged as null rather than as an empty dictionary.
            if (header == null)
                return null;
            // The values are copied into a new dictionary, so the header that is actually sent
            // keeps the real token and only the logged copy is masked.
            g.xdic copy = new g.xdic();
            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)header)
            {
                copy[kv.Key] = kv.Key == "access-token" ? (object)"***" : kv.Value;
            }
            return copy;
        }

        public override object GetCouponInfo(object obj1, object obj2)
        {
            g.xdic post = null;
            g.xdic jsret = null;
            g.xdic jsvalues = null;
            string parm = string.Empty;
            string Url = string.Empty;
            string filename = string.Empty;
            string Result = string.Empty;

            DateTime dts = DateTime.Today;

            string billid = string.Empty;
            int n = 0;
            g.xdic js = obj2 as g.xdic;

            //【3004核销】抖音生活服务的门店ID
            //Openid
            //键名：poi_id。

            //【3005核销】ISV的PID
            //PartnerID
            //键名：account_id。

            //【3006核销】商户自己服务唯一标识
            //ScanPayNo
            //将抖音传过来的SHORTURL进行解析。
            //键名：encrypted_data，抖音返回的为SHORT-URL
            Result = n_onlinepay_dy.em(js.GetString("ScanPayNo"));
            // em returns an empty string on any failure, so a result shorter than 10 characters is
            // treated as an unresolved link.
            if (Result.Length < 10)
                throw new Exception("短链接解析失败!");
            // Everything after the first '?' is scanned. With no '?', IndexOf gives -1 and the
            // whole URL is scanned. Example: ...?a=1&object_id=XYZ splits into a=1 and
            // object_id=XYZ, and LongUrl becomes XYZ.
            n = Result.IndexOf("?");
            parm = Result.Substring(n + 1);
            string[] ts1 = parm.Split('&');
            foreach (string p in ts1)
            {
                if (p.StartsWith("object_id="))
                {
                    js["LongUrl"] = p.Replace("object_id=", "");
                    break;
                }
            }
            // LongUrl is written into the caller's js, so the caller can read it afterwards. A
            // missing object_id leaves it empty and fails here.
            if (js.GetString("LongUrl").Length < 10)
                throw new Exception("短链接解析失败1!");

            //1、抖音开始请求【预核销】
            post = new g.xdic();
            // Null until Init has stored a token.
            post["access-token"] = access_token;
            post["Rpc-Transit-Life-Account"] = this.sys_config["PartnerID"];

            jsvalues = new xdic();
            jsvalues["account_id"] = this.sys_config["PartnerID"];
            // encrypted_data is URL-encoded because it travels in a GET query string.
            jsvalues["encrypted_data"] = Jalmevik.Forest.n_httpobject.urlencode(js.GetString("LongUrl"));
            jsvalues["poi_id"] = this.sys_config["OpenID"];

            parm = string.Empty;
            // Joins the pairs as key=value&, skipping null or empty values, then drops the final
            // '&'. Example: account_id=A, encrypted_data=E and poi_id=P give
            // account_id=A&encrypted_data=E&poi_id=P.
            foreach (KeyValuePair<string, object> kv in (Dictionary<string, object>)jsvalues)
            {
                if (kv.Value == null || kv.Value.ToString() == string.Empty)
                    continue;
                parm = parm + kv.Key + "=" + kv.Value.ToString() + "&";
            }
            parm = parm.Substring(0, parm.Length - 1);

            Url = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/prepare/";
            try
            {
                billid = js.GetString("billid");
                // Logs go to one folder per day under the application path. The tick count in the
                // name keeps repeated calls for the same bill in separate files.
                filename = NoName.ApplicationPath + "\\ResultFiles\\"
                         + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(filename))
                    System.IO.Directory.CreateDirectory(filename);
                filename = filename + billid + "_prepare_"
                         + System.DateTime.Now.Ticks.ToString() + ".txt";

                dts = System.DateTime.Now;

                // Sends a GET with the built query string and both headers. jsret stays null if
                // the reply does not parse to an object.
                Result = n_httpobject.GetWebMethodResult(Url, "GET", parm, null, post, "application/json");

                jsret = g.xjson.to_object(Result) as g.xdic;

            }
            catch (Exception x1)
            {
                // The exception is not rethrown. Its text goes into the log, and the method
                // returns null.
                Result = x1.Message + "\r\n" + x1.StackTrace;
            }
            finally
            {
                // Runs on both success and failure, recording the URL, the request, the masked
                // header, the parameters, the timing and the raw reply.
                string RequestString = "url:\r\n" + Url + "\r\n\r\n"
                                        + "request:\r\n" + xjson.to_string(js) + "\r\n\r\n"
                                        + "header:\r\n" + xjson.to_string(MaskToken(post)) + "\r\n\r\n"
                                        + "parm:\r\n" + xjson.to_string(jsvalues) + "\r\n\r\n"
                                        + "start:\r\n" + dts.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n"
                                        + "Result:\r\n" + Result + "\r\n\r\n"
                                        + "End:\r\n" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                System.IO.File.WriteAllText(filename, RequestString);
            }
            return jsret;
        }


        /// <summary>
        /// 新抖音支付接口实现
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(g.xdic js)
        {
            string resultJson = string.Empty;
            string billid = string.Empty;
            string filename = string.Empty;
            string Method = "POST";
            string disShortUrl = string.Empty;
            string status = string.Empty;
            string parm = string.Empty;
            StringBuilder sb = new StringBuilder();

            DateTime dts = DateTime.Today;

            g.xdic jsr = null;
            g.xdic jsh = null;
            g.xdic jsp = null;
            g.xdic jsd = null;

            jsh = new xdic();
            jsh["access-token"] = access_token;

            
            //抖音订单号20位
            billid = js.GetString("order_sn");
            // Order numbers over 20 characters are rejected before any request. The billid
            // fallback below is not checked against this limit.
            if (billid.Length > 20)
                throw new Exception("订单号长度超长!");
            if (billid == string.Empty)
            {
                billid = js.GetString("billid");
                js["order_sn"] = billid;
            }

            // func is read once here, so the return branch's later change to js["func"] does not
            // alter this call's branch or the status mapping at the end.
            string PayType = js.GetString("func");

            jsd = js["data"] as g.xdic;

            #region 组织参数

            jsp = new xdic();
            jsp["verify_token"] = js.query("data.verify_token") as string;
            jsp["poi_id"] = this.sys_config["openid"];
            jsp["account_id"] = this.sys_config["PartnerID"];
            // parm holds comma-separated encrypted codes. All of them go to verify and cancel,
            // while query uses only the first.
            jsp["encrypted_codes"] = js.GetString("parm").Split(',');//加密串（消耗
            jsp["out_order_id"] = billid;//订单号
            // The amount is sent only when positive and is truncated toward zero, so 1234.9
            // becomes 1234.
            if (js.GetDecimal("consumption_amount") > 0)
            {
                jsp["consumption_amount"] = Math.Truncate(js.GetDecimal("consumption_amount")); //消耗金额（分）
            }

            

            #endregion

            disShortUrl = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/verify/";
            switch (PayType)
            {
                case "query":
                case "return_query":
                    jsp["encrypted_code"] = js.GetString("parm").Split(',').FirstOrDefault();//加密串（消耗
                    parm = "encrypted_code,account_id";
                    // The query string is built from only these two keys, and the trailing '&' is
                    // removed, giving encrypted_code=C&account_id=A.
                    foreach (var p in parm.Split(','))
                    {
                        if (string.IsNullOrEmpty(p))
                            continue;
                        sb.Append(p).Append("=").Append(jsp.GetString(p)).Append("&");
                    }
                    sb.Length -= 1;
                    parm = sb.ToString();
                    Method = "GET";
                    disShortUrl = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/get/";
                    break;
                case "return":
                    //需要查询一下数据
                    js["func"] = "query";
                    jsr = this.OnlinePay(js) as xdic;
                    status = jsr.query("data.certificate.status") as string ?? "";
                    //只有已经是核销状态才能继续退款
                    if (status != "2")
                    {
                        jsr["code"] = "FAIL";//收银台错误码
                        jsr["order_status"] = "FAIL";//支付宝返回的
                        jsr["order_status"] = "ORDER_FAIL";//接口返回
                        jsr["trade_status"] = "TRADE_CLOSED";//业务那边的
                        return jsr;
                    }
                    // The ids from the query reply are added to jsp, which still holds the verify
                    // fields, and the whole set is posted to the cancel endpoint.
                    jsp["certificate_id"] = jsr.query("data.certificate.certificate_id") as string;//查询返回的
                    jsp["verify_id"] = jsr.query("data.verify.verify_id");
                    disShortUrl = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/cancel/";
                    break;
                default:
                    disShortUrl = "https://open.douyin.com/goodlife/v1/fulfilment/certificate/verify/";
                    break;
            }

            try
            {
                // billid is read from js here only to name the log file. Every func uses the
                // _verify_ suffix.
                billid = js.GetString("billid");
                filename = NoName.ApplicationPath + "\\ResultFiles\\"
                         + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(filename))
                    System.IO.Directory.CreateDirectory(filename);
                filename = filename + billid + "_verify_"
                         + System.DateTime.Now.Ticks.ToString() + ".txt";

                dts = System.DateTime.Now;

                // POST sends jsp as a JSON body. GET sends only the query string built in the
                // switch.
                if (Method == "POST")
                {
                    resultJson = n_httpobject.GetWebMethodResult(disShortUrl, "POST", null, xjson.to_string(jsp), jsh, "application/json");
                }
                else
                {
                    resultJson = n_httpobject.GetWebMethodResult(disShortUrl, "GET", parm, null, jsh, "application/json");

                }

                jsr = xjson.to_object(resultJson) as g.xdic;

            }
            catch (Exception x1)
            {
                // The exception is swallowed and logged, and jsr keeps its earlier value: null for
                // verify and query, or the nested query result for return.
                resultJson = x1.Message + "\r\n" + x1.StackTrace;
            }
            finally
            {
                string RequestString = "url:\r\n" + disShortUrl + "\r\n\r\n"
                                        + "request:\r\n" + xjson.to_string(js) + "\r\n\r\n"
                                        + "header:\r\n" + xjson.to_string(MaskToken(jsh)) + "\r\n\r\n"
                                        + "parm:\r\n" + xjson.to_string(jsp) + "\r\n\r\n"
                                        + "start:\r\n" + dts.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n"
                                        + "Result:\r\n" + resultJson + "\r\n\r\n"
                                        + "End:\r\n" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                System.IO.File.WriteAllText(filename, RequestString);
            }

            #region 兼容老接口格式
            // Maps the Douyin certificate status into the older fields that callers read. Statuses
            // 2 and 4 map to success with Status 00, 1 and 5 map to closed, and any other value,
            // including a missing one, maps to waiting.
            if (PayType == "query" || PayType == "return_query")
            {
                status = jsr.query("data.certificate.status") as string ?? "";
                switch (status)
                {
                    case "2":
                    case "4":
                        status = "OK";
                        jsr["Status"] = "00";
                        jsr["order_status"] = "SUCCESS";
                        jsr["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "1":
                    case "5":
                        status = "FAIL";
                        jsr["code"] = "FAIL";
                        jsr["order_status"] = "FAIL";
                        jsr["order_status"] = "ORDER_FAIL";
                        jsr["trade_status"] = "TRADE_CLOSED";
                        break;
                    case "0":
                    case "3":
                    case "6":
                    case "10":
                    default:
                        status = "WAIT";
                        jsr["order_status"] = "TRADE_SUCCESS";
                        jsr["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
            }
            #endregion

            resultJson = string.Empty;
            return jsr;
        }

        public override object GetOnlinePayResult(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // Keeps return_query if the caller asked for it and otherwise sets query.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // order_sn is copied from billid, so OnlinePay's length check and its log refer to the
            // bill.
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object jsret = this.OnlinePay(js);
            return jsret;
        }


        public override void Init(xdic js)
        {
            string Url = string.Empty;
            g.xdic postjs = null;
            g.xdic jsvalues = null;
            g.xdic jsh = new xdic();
            g.xdic jsr = null;

            string Result = string.Empty;
            string filename = string.Empty;

            // The cached token is reused only while it is non-empty and unexpired and poi_id is
            // set. Otherwise a new token is requested.
            if (!string.IsNullOrEmpty(access_token) && expires_date > DateTime.Now && !string.IsNullOrEmpty(poi_id))
                return;
            // The cast to object makes this a plain reference test. Without a config no request is
            // made and the cached values stay as they are.
            if ((object)sys_config == null) return;

            Url = "https://open.douyin.com/oauth/client_token/";
            // jsh only collects the credentials for the body. The request's header argument below
            // is an empty string.
            jsh["client_key"] = this.sys_config["appid"];
            jsh["client_secret"] = this.sys_config["SecretKey"];

            jsvalues = new xdic();
            jsvalues["client_key"] = jsh["client_key"];
            jsvalues["client_secret"] = jsh["client_secret"];
            jsvalues["grant_type"] = "client_credential";

            Result = n_httpobject.GetWebMethodResult(Url, "POST", null, g.xjson.to_string(jsvalues), "", "application/json");
            jsr = g.xjson.to_object(Result) as g.xdic;

            // The useful fields sit under data. A non-zero error_code throws with its description
            // and leaves the old token in place.
            jsr = jsr["data"] as g.xdic;

            if (jsr.GetString("error_code") != "0")
                throw new WarningException(jsr.GetString("description"));


            access_token = jsr.GetString("access_token");
            // Expiry is the current time plus expires_in seconds, so an expires_in of 7200 keeps
            // the token in use for two hours.
            expires_date = DateTime.Now.AddSeconds(jsr.GetInt32("expires_in"));

        }

    }
}
