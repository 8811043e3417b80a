/*
 * Builds, signs and posts requests to an online payment gateway for a scan-code charge, a result
 * query and a refund, then maps the gateway's reply onto the status fields the caller reads.
 * OnlinePay does all the work: it fills defaults into the caller's dictionary, picks a message
 * code and an allow-list of body keys from "Func" (or "PayType"), signs "head=...&body=..." with
 * an RSA private key, sends the JSON with the certificate loaded through PfxFile, and writes one
 * log file per call. GetOnlinePayResult and OnlinePayCancel only rewrite the function and order
 * number before delegating to OnlinePay. The private key is decoded on the first signature and
 * reused by later calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvovio.Core;
using Velvovio.Core.Windows;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using g;
using Jalmevik.Forest;
using System.Security.Cryptography;
using System.Text;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_gznx : n_onlinepay
    {
        /// <summary>
        /// Set by the first GenerateSign call and never replaced, so a different key text passed to
        /// later calls on this instance is ignored.
        /// </summary>
        private RSACryptoServiceProvider privateKey1 = null;
        private String __PfxFile { get; set; }              // 私钥文件       
        internal String mercode { get; set; }
        internal string sub_mercode { get; set; }
        internal string open_id { get; set; }
        internal string appPublicKey { get; set; }                   // 应用公钥
        internal string appPrivateKey { get; set; }
        internal string siipPublicKey { get; set; }                 // 平台公钥
        internal String PfxFile
        {
            get
            {
                return __PfxFile;
            }
            set
            {
                // The certificate is loaded only when the value changes, and PfxPass is read at
                // that moment, so PfxPass must be set before PfxFile; a file that does not exist
                // leaves cer as it was.
                if (__PfxFile != value)
                {
                    // The path is taken relative to the application folder, with forward slashes
                    // turned into backslashes.
                    String ls_cer = NoName.ApplicationPath + "\\" + value.Replace("/", "\\");
                    if (File.Exists(ls_cer)) cer = new X509Certificate2(ls_cer, PfxPass, X509KeyStorageFlags.Exportable);
                }
                __PfxFile = value;
            }
        }
        internal String PfxPass { get; set; }                           // 私钥文件密钥   
        public String Subject { get; set; }

        /// <summary>
        /// Passed to every HTTP call; stays null until PfxFile names an existing file.
        /// </summary>
        private X509Certificate cer = null;

        public n_onlinepay_gznx()
        {
        }

        public override object OnlinePay(g.xdic js)
        {
            String ls_type_and_keywords = string.Empty;
            String ls_url = string.Empty;
            String ls_prefix = string.Empty;
            String ls_result = string.Empty;
            String ls_method = "POST";
            String ls_content = string.Empty;
            String ls_temp = string.Empty;
            String ls_orderno = string.Empty, ls_payNo = string.Empty, ls_func = string.Empty;
            String ls_organ = string.Empty, ls_cur_pay = string.Empty;
            String ls_errormessage = string.Empty;
            decimal curpay = 0;
            string ls_pay_desc = string.Empty;
            string ls_signature = string.Empty;
            string ls_msgCode = "";

            // An empty or null Subject falls back to the fixed default text.
            ls_temp = (Subject == null ? String.Empty : Subject);
            if (ls_temp == String.Empty) ls_temp = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_temp);
            // The nonce is a GUID without dashes followed by the current ticks, cut to its first
            // 32 characters.
            ForestJson.SetItem(js, "nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_temp = ForestJson.GetItem(js, "SaleMoney");
            // ls_temp holds the amount later written back as total_amount and SaleMoney on
            // success: SaleMoney when it is numeric, otherwise sum_pay as it stands.
            if (ls_temp == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_temp)) ls_temp = ForestJson.GetItem(js, "sum_pay");
            ls_orderno = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked before the billid fallback, so a billid is not
            // length-checked here.
            if (ls_orderno.Length > 20) { throw new Exception("订单号长度超长!"); }
            if (ls_orderno == String.Empty)
            {
                ls_orderno = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_orderno;
            }
            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == String.Empty) ls_func = ForestJson.GetItem(js, "PayType");

            //付款金额
            if (ForestJson.GetItem(js, "cur_pay") == String.Empty)
            {
                // Each fallback (total_fee, then SaleMoney, pay_total, Total) is tried only while
                // cur_pay is still empty.
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == String.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == String.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == String.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            //订单号不足时按时间生成20位
            if (ls_orderno.Length < 10 && ls_func == "createandpay")
            {
                // Only a charge with an order number shorter than 10 gets a generated one: with an
                // 18-digit tick count the prefix is the first 2 characters of the timestamp,
                // giving 2 + 18 = 20 characters.
                ls_orderno = DateTime.Now.Ticks.ToString();
                ls_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_orderno.Length);
                ls_orderno = ls_prefix + ls_orderno;
                ForestJson.SetItem(js, "order_sn", ls_orderno);
            }

            ls_organ = ForestJson.GetItem(js, "organ");
            // The organ comes from the request, then from the "Main"/"Organ" option, and otherwise
            // becomes "0000".
            if (ls_organ == String.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ") ?? String.Empty;
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if (ls_organ == String.Empty) ForestJson.SetItem(js, "organ", "0000");

            ls_payNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_payNo != String.Empty)
            {
                // The first two characters of the scanned code choose a label in ls_pay_desc; a
                // prefix matching no case leaves it empty.
                switch (ls_payNo.Substring(0, 2))
                {
                    case "28":
                        ls_pay_desc = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_pay_desc = "微支付";
                        break;
                    case "91":
                        ls_pay_desc = "QQ";
                        break;
                    case "62":
                        ls_pay_desc = "银联云闪付";
                        break;
                    case "JD":
                        ls_pay_desc = "翼支付";
                        break;
                    case "01":
                        ls_pay_desc = "数币";
                        break;
                    case "xx":
                        ls_pay_desc = "百度";
                        break;
                }
            }

            // A function matching no case leaves msg_code empty and the key list empty, so the
            // filter below removes every body field.
            switch (ls_func)
            {
                case "createandpay":
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    // A charge needs a numeric, positive cur_pay; curpay is set only here, so
                    // other functions compute total_amt from 0, and that key is then filtered out.
                    if (ls_cur_pay == String.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    curpay = decimal.Parse(ls_cur_pay);
                    if (curpay <= 0) throw new Exception("收银金额错误！");
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
                    // Only body keys named in this list survive the filter; names in the list with
                    // no entry in l_body, such as term_ip, are simply absent.
                    ls_type_and_keywords = "ext_order_no,termcode,term_ip,operator,total_amt,no_discount_amt,pay_code_type,auth_code,notify_url,remark,is_marketing,goods_sku,is_credit_card,add_data,expires_in";
                    ls_msgCode = "siip_order_create_and_pay";
                    break;
                case "query":
                    ls_type_and_keywords = "query_type,query_no";
                    ls_msgCode = "siip_order_result_query";
                    break;
                case "cancel":
                case "close":
                    // Cancel, close and return all send the same refund message with the same
                    // keys.
                    ls_type_and_keywords = "main_order_no,ext_refund_no,term_ip,term_code,operator,refund_amt,refund_reason";
                    ls_msgCode = "siip_order_refund";
                    break;
                case "return":
                    ls_type_and_keywords = "main_order_no,ext_refund_no,term_ip,term_code,operator,refund_amt,refund_reason";
                    ls_msgCode = "siip_order_refund";
                    break;
            }

            #region 实际发送报文前数据整理，公共
            // SortedDictionary keeps keys ordered by the default string comparer, so the
            // serialised head and body come out in sorted key order.
            SortedDictionary<string, object> l_sys_head = new SortedDictionary<string, object>();
            l_sys_head["msg_code"] = ls_msgCode;
            l_sys_head["seq_no"] = Guid.NewGuid().ToString("N");
            l_sys_head["req_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            l_sys_head["version"] = "3.0.1";
            l_sys_head["charset"] = "UTF-8";
            l_sys_head["app_id"] = open_id;
            l_sys_head["mercode"] = mercode;
            l_sys_head["sign_type"] = "rsa";
            l_sys_head["sub_mercode"] = sub_mercode;

            SortedDictionary<string, object> l_body = new SortedDictionary<string, object>();
            l_body["ext_order_no"] = ls_orderno;
            l_body["termcode"] = "0";
            l_body["operator"] = "0";
            // Amounts are sent in cents: a cur_pay of 12.34 gives "1234".
            l_body["total_amt"] = (curpay * 100).ToString("0");
            // Kept as the number 0 rather than a string, so the empty-string check below does not
            // drop it.
            l_body["no_discount_amt"] = 0;
            l_body["pay_code_type"] = "AUTO";
            l_body["auth_code"] = js.GetString("ScanPayNo");
            l_body["remark"] = "";
            l_body["is_marketing"] = "Y";
            l_body["is_credit_card"] = "Y";
            l_body["query_type"] = "ext_order_no";
            l_body["query_no"] = ls_orderno;
            // A refund names the bank's number of the paid order (ScanPayNo) and refunds cur_pay
            // under the order's own number.
            l_body["main_order_no"] = js.GetString("ScanPayNo");
            l_body["ext_refund_no"] = ls_orderno;
            // The refund amount is read from cur_pay directly, independent of the charge
            // validation above.
            l_body["refund_amt"] = (js.GetDecimal("cur_pay") * 100).ToString("0");
            l_body["refund_reason"] = "退款";

            String ls_head = g.xjson.to_string(l_sys_head);
            //传入参数必须按字母顺序排序
            ls_type_and_keywords = "," + ls_type_and_keywords + ",";
            // The keys are copied to a list so entries can be removed while looping; commas around
            // each name stop a key from matching part of a longer listed name.
            List<string> l_keys = l_body.Keys.ToList();
            foreach (string ls_name in l_keys)
            {
                if (!l_body.ContainsKey(ls_name)) continue;
                if (ls_type_and_keywords.IndexOf("," + ls_name.ToLower() + ",") < 0)
                {
                    l_body.Remove(ls_name);
                }
                else
                {
                    // Null and empty-string values are dropped, so the empty remark is never sent.
                    if (l_body[ls_name] == null) l_body.Remove(ls_name);
                    if (l_body[ls_name] as string == string.Empty) l_body.Remove(ls_name);
                }
            }
            ls_content = g.xjson.to_string(l_body);

            //生成签名串
            ls_content = "head=" + ls_head + "&body=" + ls_content;
            // The head is serialised before the signature field is added, so the signed text
            // covers the head without its own signature.
            ls_signature = GenerateSign(ls_content, appPrivateKey);

            //生成报文
            l_sys_head["signature"] = ls_signature;

            g.xdic msx_request;
            // The envelope carries the head, now including the signature, under AgwHead and the
            // filtered body under AgwBody.
            msx_request = new g.xdic(new object[]
                    {
                        "AgwHead", l_sys_head,
                        "AgwBody", l_body
                    });
            ls_content = g.xjson.to_string(msx_request);
            ls_url = "https://payment-gateway.example/agw/mpopenapi";

            //开启日志
            String ls_logpath = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            // Logs go into one folder per day under ResultFiles, created on first use.
            if (!Directory.Exists(ls_logpath)) Directory.CreateDirectory(ls_logpath);

            xdic ret = null;
            try
            {
                // Each call gets its own log file named by order number and current ticks.
                ls_logpath = ls_logpath + ls_orderno + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_content, "", "application/json", 1024 * 3, Encoding.UTF8, cer);
                // Only the AgwBody part of the reply is kept and returned; nothing in the reply's
                // head is examined here.
                ret = (g.xjson.to_object(ls_result) as g.xdic)["AgwBody"] as g.xdic;
            }
            catch (Exception ex1)
            {
                ls_result = ex1.Message + "\r\n\r\n" + ex1.StackTrace;
                // For a charge, a failure to resolve the gateway's host name becomes a reply with
                // status "DNSERROR" instead of an exception; every other exception is rethrown.
                if (ls_func == "createandpay"
                    && (ex1.Message.IndexOf("未能解析此远程名称") >= 0 || ex1.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    ret = new xdic();
                    ret["code"] = "DNS Error!";
                    ret["status"] = "DNSERROR";
                    ret["err_msg"] = ex1.Message.Replace("'", "");
                }
                else throw ex1;
            }
            finally
            {
                try
                {
                    // The log is written whether the call succeeded or failed, holding the URL,
                    // the caller's dictionary, the signed request and the reply or error text; a
                    // failure to write is ignored.
                    File.WriteAllText(ls_logpath
                        , ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_content + "\r\n\r\n" + ls_result, Encoding.Default);
                }
                catch { }
            }
            #endregion

            #region 实际发送报文后数据处理，公共
            string msg;
            // Status starts as "01" and is raised to "00" only for a successful order.
            string order_status = ret.GetString("result_code");
            ret["Status"] = "01";
            // These two result codes are rewritten as an order failure and their result_msg is
            // copied into result_message and subMsg.
            if (order_status == "WX.AUTH_CODE_INVALID" || order_status == "WX.PARAM_ERROR")
            {
                order_status = "FAIL";
                ret["code"] = "FAIL";
                ret["order_status"] = "FAIL";
                ret["order_status"] = "ORDER_FAIL";
                ret["trade_status"] = "ORDER_FAIL";
                ret["result_code"] = "ORDER_FAIL";
                ret["result_message"] = ret["result_msg"];
                ret["subMsg"] = ret["result_msg"];

            }
            order_status = String.Empty;
            // The reply's order_status decides the outcome: "SUCCESS" gives retcode "OK", the four
            // closing states give "FAIL", and a missing or any other value gives "WAIT" with
            // trade_status "WAIT_BUYER_PAY".
            order_status = ret?.GetString("order_status");
            switch (order_status)
            {
                case "SUCCESS":
                    msg = "OK";
                    ret["Status"] = "00";
                    ret["order_status"] = "SUCCESS";
                    ret["trade_status"] = "TRADE_SUCCESS";
                    ret["total_amount"] = ls_temp;
                    ret["SaleMoney"] = ls_temp;
                    break;
                case "ORDER_FAIL":
                case "CANCEL":
                case "REFUND":
                case "CLOSE":
                    msg = "FAIL";
                    ret["code"] = "FAIL";
                    ret["order_status"] = "FAIL";
                    // A failed charge reports "ORDER_FAIL", while queries and refunds report
                    // "FAIL".
                    ret["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ret["trade_status"] = "TRADE_CLOSED";
                    break;
                default:
                    msg = "WAIT";
                    ret["order_status"] = "TRADE_SUCCESS";
                    ret["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            ret["retcode"] = msg;
            // The gateway's err_msg is copied into both sub_msg and Message, and Message may be
            // overwritten just below for a cancel.
            ls_errormessage = ret.GetString("err_msg");
            ret["sub_msg"] = ls_errormessage;
            ret["Message"] = ls_errormessage;
            if (ls_func == "cancel")
            {
                // A successful cancel reports Status "09" with a fixed message instead of "00".
                if (msg == "OK")
                {
                    ret["Status"] = "09";
                    ret["Message"] = "订单已取消!";
                }

            }
            else
            {
                if (msg == "OK") ret["SaleMoney"] = ls_temp;
            }

            return ret;
            #endregion
        }

        public override object GetOnlinePayResult(g.xdic js)
        {
            // The query keeps "return_query" if the caller set it, otherwise uses "query", and
            // always takes its order number from billid.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        public override object OnlinePayCancel(g.xdic js)
        {
            // A cancel is sent as a refund whose ext_refund_no is the billid and whose
            // main_order_no is ScanPayNo.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// Builds the two-line failure text: "FAIL", then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += "Status:01,Message:" + ex.Message;
            return ls_return;
        }

        /// <summary>
        /// The second argument is read as PEM private-key text, and only on the first call; the
        /// last two arguments are not used. RSACryptoServiceProvider.SignData with "SHA256" hashes
        /// the UTF-8 bytes and signs the digest with PKCS#1 v1.5 padding, and the result is
        /// returned as Base64.
        /// </summary>
        public override String GenerateSign(String ls_data, String as_apb_nonce, String as_type = "", String as_keepword = "")
        {
            String ls_return = String.Empty;
            if (privateKey1 == null)
            {
                privateKey1 = DecodePemPrivateKey(as_apb_nonce);
            }

            // 待签名字符串转成Byte数据 
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(ls_data);
            // 用SHA256求取摘要, 然后用私钥签名摘要 
            byte[] bytesSigned = privateKey1.SignData(buffer, "SHA256");
            // 转成BASE64输出 
            ls_return = Convert.ToBase64String(bytesSigned);
            return ls_return;
        }
    }
}
