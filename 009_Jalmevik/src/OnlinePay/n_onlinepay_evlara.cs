/*
 * Sends scan-to-pay requests (pay, query, cancel, revoke, refund and refund query) to a remote
 * acquiring endpoint and turns each reply into the status fields the caller reads. OnlinePay does
 * all the work: it fills defaults in the input dictionary, chooses a field list and service name
 * from Func, merges header and body fields, drops the fields not on the list, signs the result
 * with GenerateSign, posts it, checks the reply signature with VerifySign and maps the reply's
 * code and state to retcode, Status and order_status. GetOnlinePayResult and OnlinePayCancel only
 * set Func and order_sn and then call OnlinePay. The reflected library instance and method handles
 * are static, so all instances share them, and GenerateSign must run before VerifySign because it
 * creates the instance VerifySign uses. Each request and reply is written to a text file in a
 * folder for the day.
 */
using Open.Usual;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Jalmevik.Forest;
using Jalmevik.Net;
using System.IO;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_evlara : n_onlinepay
    {
        /// <summary>
        /// Instance created from the loaded library in GenerateSign; VerifySign also invokes on it,
        /// so it stays null until the first signing in the process.
        /// </summary>
        static object sobj;
        /// <summary>
        /// Cached signing method; once it is set, later GenerateSign calls skip loading the
        /// library.
        /// </summary>
        static MethodInfo __make;
        /// <summary>
        /// Cached verification method, looked up on the first VerifySign call.
        /// </summary>
        static MethodInfo _verifySign;

        /// <summary>
        /// merId and termNo are copied into the request head as merId and temId.
        /// </summary>
        internal string merId { get; set; }
        public string termNo { get; set; }
        /// <summary>
        /// Passed to GenerateSign for every request.
        /// </summary>
        internal string private_key { get; set; }
        /// <summary>
        /// Only written to the log file; verification uses verify_key.
        /// </summary>
        internal string public_key { get; set; }
        /// <summary>
        /// Key handed to VerifySign to check the reply's signature.
        /// </summary>
        internal string verify_key { get; set; }
        /// <summary>
        /// Sent unchanged as the velmeno-cert request header.
        /// </summary>
        internal string client_cert { get; set; }

        public n_onlinepay_evlara()
        {
        }

        /// <summary>
        /// 扫码支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            string billid = string.Empty, nonce_str = string.Empty, organ = string.Empty, ini_path = string.Empty;
            string url = string.Empty, device_info = string.Empty, method = "POST", data = string.Empty, subject = string.Empty;
            string cre_trade_sn = string.Empty, time_start = "", ls_cardno = string.Empty, op = string.Empty, memo = string.Empty, body = string.Empty;
            string sign = string.Empty, ls_sql = string.Empty, ls_sql2 = string.Empty, ls_error = string.Empty;
            string path_log = string.Empty;
            double li_amount = 0;
            string posId = string.Empty, receid = string.Empty, sum_score = string.Empty, total_fee = string.Empty;
            string retcode = string.Empty, payment = string.Empty, sub_msg = string.Empty;
            string ls_content = string.Empty, ls_param = string.Empty;
            object[] lds_salesitems = null;
            DateTime pageStart = DateTime.Now;
            string hs = string.Empty;
            string result = string.Empty, rsa_sign = string.Empty;
            string verify_signstr = string.Empty;
            bool verify_sign = false;
            string os_sign = string.Empty;

            subject = "扫码付款";
            js.SetItem("subject", subject);
            js.SetItem("nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));
            // ls_param is SaleMoney when it is numeric, otherwise sum_pay; it is only echoed back
            // as SaleMoney on a successful non-cancel reply.
            ls_param = js.GetItem("SaleMoney");
            if (ls_param == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_param)) ls_param = js.GetItem("sum_pay");

            cre_trade_sn = js.GetItem("order_sn");
            // The length check runs on order_sn as given, before the billid fallback, so a long
            // billid is not rejected here.
            if (cre_trade_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (cre_trade_sn == string.Empty)
            {
                cre_trade_sn = js.GetItem("billid");
                js["order_sn"] = cre_trade_sn;
            }
            nonce_str = js.GetString("nonce_str");
            string func = string.Empty;
            func = js.GetItem("Func");
            // Func takes precedence; PayType is used only when Func is empty.
            if (func == string.Empty) func = js.GetItem("PayType");

            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total; it drives both the amount check and totalAmt.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["SaleMoney"]; }
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["pay_total"]; }
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["Total"]; }
            }

            // When paying, short order numbers are replaced with a 20-character one. The tick count
            // is prefixed with the start of the current timestamp to fill 20 characters. For
            // example, an 18-digit tick count gets the first 2 characters of the year.
            if (cre_trade_sn.Length < 10 && func == "createandpay")
            {
                cre_trade_sn = System.DateTime.Now.Ticks.ToString();

                device_info = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - cre_trade_sn.Length);

                cre_trade_sn = device_info + cre_trade_sn;
                js.SetItem("order_sn", cre_trade_sn);
            }

            // organ comes from js, else from the Main/Organ option, else "0000".
            op = ForestJson.GetItem(js, "organ");
            if (op == string.Empty && Options != null)
            {
                op = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", op);
            }
            if (op == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            xdic k = new xdic();

            string payType = string.Empty;
            string aa = ForestJson.GetItem(js, "ScanPayNo");
            if (aa != string.Empty)
            {
                // The first two characters of the scanned code choose the label returned as
                // payment; an unlisted prefix leaves it empty, and a one-character code makes
                // Substring throw.
                switch (aa.Substring(0, 2))
                {
                    case "28": //支付宝
                        payType = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15": //微支付
                        payType = "微支付";
                        break;
                    case "01": //数字货币
                        payType = "数币";
                        break;
                    case "62": //银联云闪付
                        payType = "银联云闪付";
                        break;
                }
            }

            // Items are changed in place: price is sum_sell divided by amount, rounded to two
            // places (10 / 3 gives 3.33), and an item with amount 0 throws. These fields are not
            // copied into the request and only appear in the logged js.
            lds_salesitems = js["salesitems"] as object[];
            if (lds_salesitems != null)
            {
                foreach (xdic x1 in lds_salesitems)
                {
                    x1["goods_id"] = x1["barcode"];
                    x1["goods_name"] = x1["name"];
                    x1["quantity"] = x1.GetDecimal("amount");
                    x1["price"] = Math.Round(x1.GetDecimal("sum_sell") / x1.GetDecimal("amount"), 2);
                }
            }

            // Each case sets url to the comma list of fields the request may carry, plus tranCode
            // and the service name in sign; an unmatched Func leaves the list empty, so the filter
            // below removes every field.
            switch (func)
            {
                case "createandpay":
                    hs = js.GetItem("cur_pay");

                    // A missing, non-numeric or non-positive amount stops the payment before any
                    // request is sent.
                    if (hs == string.Empty || !Jalmevik.Forest.base_function.IsNumber(hs))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    li_amount = Double.Parse(hs);
                    if (li_amount <= 0) throw new Exception("收银金额错误！");
                    hs = js.GetItem("cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(hs)) js["Total"] = hs;

                    // Here url is the field list, not an address; it becomes the address only
                    // after filtering.
                    url = "service,apiVersion,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,businessType,totalAmt,totalNum,orderDesc,onlineFlag,eventFlag,ccy,authCode,notifyUrl,operatorId,operatorName,longitude,latitude,termIP,networkLicense,serialNum,encryptRandNum,secretText,appVersion";
                    k["tranCode"] = "";
                    sign = "PassiveScan";
                    break;
                case "query":
                    url = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,operatorId,operatorName,longitude,latitude,termIP";
                    k["tranCode"] = "050003";
                    sign = "QueryTrxState";
                    break;
                case "cancel":
                case "close":
                    url = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,originTradeNo,orderId,notifyUrl,operatorId,operatorName,longitude,latitude,termIP,";
                    k["tranCode"] = "200102";
                    sign = "CloseOrder";
                    break;
                case "撤销订单":
                    url = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,service,originTradeNo,orderId,notifyUrl,totalAmt,operatorId,operatorName,longitude,latitude,termIP";
                    k["tranCode"] = "120123";
                    sign = "RevokeOrder";
                    break;
                case "return":
                    url = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,originTradeNo,orderId,totalAmt,refundReason,ccy,notifyUrl,operatorId,operatorName,longitude,latitude,termIP";
                    k["tranCode"] = "";
                    sign = "RefundApply";
                    break;
                case "return_query":
                    url = "service,apiVersion,tranCode,merId,temId,accessProviderCode,tradeNo,seqNo,txnTime,orderId,operatorId,operatorName,longitude,latitude,termIP";
                    k["tranCode"] = "050003";
                    sign = "RefundQuery";
                    break;
            }

            // Header fields are merged into k further down and replace body fields of the same
            // name.
            xdic head = new xdic();
            head["service"] = sign;
            head["apiVersion"] = "1.1.0";
            // seqNo is the yyMMddHHmmss time followed by the value of xapi.nonce(); cancel and
            // close also send it as tradeNo.
            head["seqNo"] = System.DateTime.Now.ToString("yyMMddHHmmss") + global::g.xapi.nonce();
            head["versionName"] = "";
            head["txnTime"] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            head["appKey"] = "";
            head["operatorId"] = "";
            head["operatorName"] = "";
            head["merId"] = merId;
            head["temId"] = termNo;
            head["longitude"] = "";
            head["latitude"] = "";
            head["termIP"] = "";
            head["networkLicense"] = "";
            head["serialNum"] = "";
            head["encryptRandNum"] = "";
            head["secretText"] = "";
            head["appVersion"] = "";
            head["accessProviderCode"] = "";

            k["accessProviderCode"] = "";
            k["businessType"] = "001";
            // For cancel and close the new seqNo becomes tradeNo and the original order number
            // moves to originTradeNo.
            k["tradeNo"] = func == "cancel" || func == "close" ? head["seqNo"] : cre_trade_sn;
            // Amount in cents, truncated by the int cast: cur_pay 12.345 gives 1234.5, sent as
            // 1234; sum_pay is used only when cur_pay is empty.
            k["totalAmt"] = (int)((js.GetItem("cur_pay") != string.Empty ? js.GetDecimal("cur_pay") : js.GetDecimal("sum_pay")) * 100);
            k["totalNum"] = "1";
            k["orderDesc"] = subject;
            k["onlineFlag"] = "0";
            k["eventFlag"] = "0";
            k["ccy"] = "156";
            // The scanned code doubles as orderId for return, as set below.
            k["authCode"] = js["ScanPayNo"];
            k["notifyUrl"] = "";
            k["operatorId"] = "";
            k["operatorName"] = "";
            k["longitude"] = "";
            k["latitude"] = "";
            k["termIP"] = "";
            k["networkLicense"] = "";
            k["serialNum"] = "";
            k["encryptRandNum"] = "";
            k["secretText"] = "";
            k["appVersion"] = "";

            //撤销时orderId为空,originTrdOrderNo为原交易订单号;退款时orderId为原交易订单号,originTrdOrderNo为空
            k["originTradeNo"] = (func == "cancel" || func == "close") ? cre_trade_sn : "";
            k["orderId"] = "";

            k["refundReason"] = "正常退款";
            k["orderId"] = func == "return" ? js["ScanPayNo"] : "";

            //Merge
            foreach (var kk in head) { k[kk.Key] = kk.Value; }
            // Surrounding commas make the lookup match whole names only, so ",totalamt," never
            // matches part of ",totalnum,"; both sides are lower-cased.
            url = "," + url.ToLower() + ",";
            foreach (string v in k.Keys.ToList())
            {
                // A field is dropped when it is not in the list or its value is null or empty,
                // which removes all the empty placeholders and the empty tranCode; ToList allows
                // removal while iterating.
                if (url.IndexOf("," + v.ToLower() + ",") < 0 || k[v] == null || string.IsNullOrEmpty(k.GetString(v))) k.Remove(v);
            }

            //Setup Url
            url = "https://cloud.velmeno.com/YNCashier/acqu";
            url = "https://ebank.velmeno.com/acqu/";

            // The fields are wrapped under a "request" key; this same object is signed and then
            // serialized as the body, so both come from the same object.
            xdic request = new xdic("request", k);
            string pri_key = string.Empty;

            pri_key = this.private_key;

            // Signing comes first: besides producing the signature, it loads the library and sets
            // sobj, which VerifySign needs.
            sign = this.GenerateSign(request, pri_key);
            xdic header = new xdic();
            header["velmeno-sign"] = sign;
            header["velmeno-cert"] = this.client_cert;

            xdic xjs_reply = null;
            try
            {
                // The day's log folder is created before the request so that the finally block can
                // write there.
                os_sign = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(os_sign)) Directory.CreateDirectory(os_sign);

                pageStart = DateTime.Now;
                data = global::g.xjson.to_string(request);
                // The reply's velmeno-sign header is returned through rsa_sign and checked against
                // the raw reply text.
                result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, method, null, data, header, "application/json", 2, Encoding.UTF8, null, "velmeno-sign", out rsa_sign);
                // The SHA-256 hash is only logged; the check below uses the raw reply text.
                verify_signstr = result.sha256();

                // A failed check throws into the catch below, where it is rethrown after logging.
                verify_sign = VerifySign(result, this.verify_key, rsa_sign);
                if (!verify_sign) throw new Exception("返回结果验签失败!");

                // Reply fields are read from its "response" object.
                xdic k2 = global::g.xjson.to_object(result) as xdic;
                xjs_reply = k2["response"] as xdic;
            }
            catch (Exception ex)
            {
                // Error text and stack are appended to result so the log file records the failure.
                result = result + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during createandpay becomes a failed reply with
                // state 2; the message prefix is checked in Chinese and English, and any other
                // error propagates.
                if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    xjs_reply = new xdic();
                    xjs_reply["state"] = "2";
                    xjs_reply["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    xjs_reply["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                // File name is order number, underscore, ticks; finally runs on failure too, and
                // write errors are swallowed so logging never changes the outcome.
                os_sign = os_sign + cre_trade_sn + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(os_sign, url + "\r\n\r\njs:\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + pageStart.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + global::g.xjson.to_string(header) + "\r\n\r\ndata:\r\n" + data + "\r\n\r\nresult:\r\n" + result + "\r\n\r\nverify hash:\r\n" + verify_signstr + "\r\n\r\n返回签名:\r\n" + rsa_sign + "\r\n\r\n验签公钥:\r\n" +this.public_key +"\r\n\r\n验签结果:\r\n" +verify_sign.ToString()+ "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }

            // Code "000000" keeps the server's state; any other code, including the missing code
            // of the built failure reply, forces state 2 for createandpay and return and 0
            // otherwise.
            retcode = xjs_reply.GetString("code");
            switch (retcode)
            {
                case "000000":

                    break;
                default:
                    xjs_reply["state"] = (func == "createandpay" || func == "return") ? "2" : "0";
                    break;
            }

            retcode = xjs_reply.GetString("state");
            if (func == "closex" || func == "cancelx" || func == "returnx")
            {
                retcode = retcode == "0" ? "1" : "0";
            }

            // For queries a subCode other than "000000" means failure whatever state was returned.
            if ((func == "return_query" || func == "query") && xjs_reply.GetString("subCode") != "000000")
            {
                retcode = "2";
            }
            // State 1 maps to OK, 2 and 3 to FAIL, and 0 or any other value to WAIT; for example
            // code "000000" with no state gives WAIT.
            switch (retcode)
            {
                case "1": //收银成功
                    retcode = "OK";
                    xjs_reply["Status"] = "00";
                    xjs_reply["order_status"] = "SUCCESS";
                    xjs_reply["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "2":
                    retcode = "FAIL";
                    xjs_reply["order_status"] = "ORDER_FAIL";
                    xjs_reply["trade_status"] = "ORDER_FAIL";
                    // The failure message shown is the reply's transStatusDesc.
                    xjs_reply["sub_msg"] = xjs_reply["transStatusDesc"];
                    break;
                case "3": //已经撤销
                    retcode = "FAIL";
                    xjs_reply["code"] = "FAIL";
                    xjs_reply["order_status"] = "FAIL";
                    xjs_reply["order_status"] = "ORDER_FAIL";
                    xjs_reply["trade_status"] = "TRADE_CLOSED";
                    break;
                case "0":
                default: //等待顾客支付
                    retcode = "WAIT";
                    xjs_reply["order_status"] = "TRADE_SUCCESS";
                    xjs_reply["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            xjs_reply["retcode"] = retcode;
            // The reply's subMsg becomes Message for every outcome, and only a successful cancel
            // replaces it.
            sub_msg = xjs_reply.GetString("subMsg");

            // Receipt identifiers from the input are echoed so the caller can match the reply.
            xjs_reply["posid"] = js["posid"];
            xjs_reply["receid"] = js["receid"];
            xjs_reply["receipt"] = js["receipt"];
            xjs_reply["Message"] = sub_msg;

            //体现为扫描付按钮名称
            xjs_reply["payment"] = payType;
            if (func == "cancel")
            {
                if (retcode == "OK")
                {
                    // A successful cancel reports Status 09 instead of the 00 set above.
                    xjs_reply["Status"] = "09";
                    xjs_reply["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (retcode == "OK") xjs_reply["SaleMoney"] = ls_param;
            }
            return xjs_reply;
        }

        /// <summary>
        /// 取得支付结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            // Func decides the branch: it stays return_query only if already set so, otherwise it
            // becomes query; order_sn is taken from billid, so a billid over 20 characters throws
            // in OnlinePay.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object reto = OnlinePay(js);
            return reto;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // With Func cancel, OnlinePay sends a new seqNo as tradeNo and billid as
            // originTradeNo.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object reto = OnlinePay(js);
            return reto;
        }

        /// <summary>
        /// Produces "FAIL" then "Status:01,Message:" plus the exception message, on two lines.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_text = string.Empty;
            ls_text = "FAIL\n";
            ls_text += "Status:01,Message:" + ex.Message;
            return ls_text;
        }

        /// <summary>
        /// 执行Web函数
        /// </summary>
        /// <param name="ls_input"></param>
        /// <returns></returns>
        public override string ExecFunction(object ls_input)
        {
            // Hands the input to DllExecuteOnlinePay and returns its text unchanged.
            return DllExecuteOnlinePay(ls_input);
        }

        public override string GenerateSign(xdic p, string pri_key)
        {
            string cbstr = string.Empty, MD5 = string.Empty, ms = string.Empty;
            string path = string.Empty;
            // The library file in the application folder is loaded once; a missing file throws,
            // and the signing method must be public static with two string parameters.
            if(__make == null)
            {
                path = NoName.ApplicationPath + "\\SMxynrcc.dll";
                if (!System.IO.File.Exists(path)) throw new Exception("系统运行库文件不存在!");

                if (__make == null)
                {
                    Assembly v = Assembly.LoadFile(path);
                    var type = v.GetType("SMx.velmeno");
                    // An instance is created even though the method is static; it serves as the
                    // Invoke target and lets VerifySign find the type through GetType.
                    sobj = Activator.CreateInstance(type);
                    __make = type.GetMethod("evlara_SM2Sign", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, new Type[] { typeof(string), typeof(string) }, null);
                }
            }

            // If the method was not found __make stays null, so the next call tries loading again.
            if (__make== null) throw new Exception("系统运行库加载失败!");

            // The signature covers the serialized text of the whole request object; a non-string
            // result comes back as null.
            string body = global::g.xjson.to_string(p);
            string aa=__make.Invoke(sobj, new object[] { body,pri_key }) as string;
            return aa;
        }

        /// <summary>
        /// Requires GenerateSign to have run earlier in the process, because the method is looked
        /// up on sobj's type.
        /// </summary>
        public bool VerifySign(string content, string pub_key, string sign)
        {
            if (_verifySign == null)
            {
                // Looked up by name only; a missing method throws instead of caching null.
                _verifySign = sobj.GetType().GetMethod("evlara_SM2VerifySign", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod) ?? throw new Exception("验签方法无法加载");
            }
            // Passes the raw reply text, the key and the signature header and casts the library's
            // result to bool.
            return (bool)_verifySign.Invoke(sobj, new object[] { content, pub_key, sign });
        }
    }
}
