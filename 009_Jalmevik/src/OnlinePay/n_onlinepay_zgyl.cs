/*
 * Sends barcode payment, query, reverse and refund requests to a payment gateway and turns each
 * reply into a status dictionary. OnlinePay does all the work. It normalizes the caller's xdic
 * (order number, amount, organ, wallet type) and picks a service name plus a whitelist of allowed
 * fields. It then signs the sorted fields through GenerateSign, posts them as CDATA XML and logs
 * the exchange to a dated file. The reply is rewritten into JSON text, parsed, and mapped onto
 * Status, order_status, trade_status and retcode. GetOnlinePayResult and OnlinePayCancel only set
 * PayType, Func and order_sn on the caller's dictionary before calling OnlinePay, so that
 * dictionary is changed in place.
 */
using Open;
using Jalmevik.Forest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using g;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Gateway adapter for barcode payments; mch_id and SecretKey must be set before any call,
    /// since they go into every request and its signature.
    /// </summary>
    public class n_onlinepay_zgyl : n_onlinepay
    {
        /// <summary>
        /// Merchant number, copied unchanged into the mch_id field of every request.
        /// </summary>
        internal string mch_id { get; set; }
        /// <summary>
        /// Secret appended as &amp;key= to the signing string in GenerateSign; it is not one of the
        /// fields written into the XML that is sent.
        /// </summary>
        internal string SecretKey { get; set; }
        /// <summary>
        /// Order description sent as body; null or empty falls back to a fixed text at the start of
        /// OnlinePay.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Builds, signs, sends and interprets one gateway request. The function comes from Func,
        /// or from PayType when Func is empty. js is written to along the way (subject, nonce_str,
        /// order_sn, cur_pay, organ, bankType, SaleMoney). Returns the parsed reply with Status 00
        /// on success, 01 otherwise, and 09 after a reverse the gateway accepted.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string as_required = string.Empty;
            string as_service = string.Empty;
            string as_result = string.Empty;
            string as_service_value = string.Empty;
            string ls_str = string.Empty;
            string as_method = "POST";
            string ls_order_sn = string.Empty;
            string ls_order_detail = string.Empty;
            string ls_log_dirpath = string.Empty;
            string ls_sign_val = string.Empty;
            string ls_total_money = string.Empty;

            string ls_result_code;
            string ls_ret_xml = string.Empty;
            string ls_pay_state;
            string ls_err_code;
            xdic jo;

            string ls_status = string.Empty;
            string ls_message = string.Empty;
            string ls_filename;
            string ls_ScanPayNo = string.Empty;
            decimal ldec_money = 0M;
            string ls_cur_pay = string.Empty;
            string value3 = string.Empty;
            string ls_Organ = string.Empty;

            ls_order_detail = Subject == null ? string.Empty : Subject;
            if (ls_order_detail == string.Empty) ls_order_detail = "微信支付付款";
            js.SetItem("subject", ls_order_detail);
            // Substring(0, 32) keeps just the 32 hex digits of the dash-free GUID, so the tick
            // count is cut off; the request itself gets a separate lowercase nonce further down.
            js.SetItem("nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_total_money = js.GetItem("SaleMoney");
            // SaleMoney is used when numeric, otherwise sum_pay; this value is only echoed back in
            // SaleMoney and total_amount, while the amount sent to the gateway comes from cur_pay.
            if (ls_total_money == string.Empty || !base_function.IsNumber(ls_total_money)) ls_total_money = js.GetItem("sum_pay");
            ls_order_sn = js.GetItem("order_sn");
            // Order numbers over 20 characters are rejected here, before any billid fallback or
            // generated number replaces them.
            if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty) { ls_order_sn = js.GetItem("billid"); js["order_sn"] = ls_order_sn; }
            as_result = js.GetItem("Func"); if (as_result == string.Empty) as_result = js.GetItem("PayType");
            // Only when the caller gave no cur_pay is it taken from total_fee, SaleMoney,
            // pay_total and Total, tried in that order until one is non-empty.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["SaleMoney"]; }
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["pay_total"]; }
                if (js.GetItem("cur_pay") == string.Empty) { js["cur_pay"] = js["Total"]; }
            }
            // For a new payment whose order number is under 10 characters, a 20-character one is
            // built. With an 18-digit tick count, the first 2 characters of the yyyyMMddHHmmssfff
            // stamp go in front of the ticks. The result is written back to js.
            if (ls_order_sn.Length < 10 && as_result == "createandpay") { string ls = DateTime.Now.Ticks.ToString(); string ss = (DateTime.Now).ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls.Length); ls_order_sn = ss + ls; js.SetItem("order_sn", ls_order_sn); }
            ls_Organ = js.GetItem("organ");
            // Organ comes from js, then from the Main/Organ option, and is "0000" when both are
            // empty; it later becomes op_shop_id.
            if (ls_Organ == string.Empty && Options != null) { ls_Organ = Options.GetString("Main", "Organ"); js.SetItem("organ", ls_Organ); }
            if (ls_Organ == string.Empty) js.SetItem("organ", "0000");
            ls_ScanPayNo = js.GetItem("ScanPayNo");
            // The first two characters of the scanned code choose a wallet label and, for most
            // prefixes, a bankType in js; an unlisted prefix leaves both unset.
            if (ls_ScanPayNo != string.Empty)
            {
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        value3 = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        value3 = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        value3 = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        value3 = "银联云闪付";
                        break;
                    case "01":
                        value3 = "数币";
                        break;
                    case "JD":
                        value3 = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        value3 = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // Each case sets the gateway service name and a comma list of the only fields allowed
            // into the signed request; a Func outside these four leaves both empty.
            switch (as_result)
            {
                case "createandpay":
                    ls_cur_pay = js.GetItem("cur_pay");
                    // A missing, non-numeric, zero or negative amount stops a new payment with an
                    // exception before anything is sent.
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay)) throw new Exception("微支付不允许空刷！");
                    ldec_money = decimal.Parse(ls_cur_pay);
                    if (ldec_money <= 0) throw new Exception("收银金额错误！");
                    ls_cur_pay = js.GetItem("cur_pay");
                    // A numeric cur_pay is also copied into Total, which is later written to the
                    // log as part of js.
                    if (base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
                    as_required = "service,version,charset,sign_type,mch_id,out_trade_no,device_info,body,goods_detail,sub_appid\u00A0,attach,need_receipt,total_fee,mch_create_ip,auth_code,time_start,time_expire,op_user_id,op_shop_id,op_device_id,goods_tag,nonce_str,sign,sign_agentno,groupno";
                    as_service = "unified.trade.micropay";
                    break;
                case "query":
                    as_required = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,sign_agentno,groupno,nonce_str,sign";
                    as_service = "unified.trade.query";
                    break;
                case "cancel":
                    as_required = "service,version,charset,sign_type,mch_id,out_trade_no,nonce_str,sign,sign_agentno,groupno";
                    as_service = "unified.micropay.reverse";
                    break;
                case "return":
                    // The whole amount (cur_pay) is refunded, under the order's own number.
                    ldec_money = decimal.Parse(js.GetItem("cur_pay"));
                    as_required = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,refund_id,total_fee,refund_fee,op_user_id,nonce_str,sign,sign_agentno,groupno";
                    as_service = "unified.trade.refund";
                    break;
            }
            #region 传入参数
            // Every possible field is filled here. The sort-and-filter loop below drops any field
            // that is null, empty or absent from as_required, so one table serves all four
            // services.
            xdic Hashtable_TranData = new xdic();
            //API基本参数信息
            Hashtable_TranData["service"] = as_service;
            Hashtable_TranData["version"] = "2.0";
            Hashtable_TranData["charset"] = "UTF-8";
            Hashtable_TranData["sign_type"] = "MD5";
            Hashtable_TranData["mch_id"] = mch_id;
            Hashtable_TranData["out_trade_no"] = ls_order_sn;
            Hashtable_TranData["device_info"] = js["posid"];
            Hashtable_TranData["body"] = ls_order_detail;
            Hashtable_TranData["goods_detail"] = null;
            Hashtable_TranData["sub_appid\u00A0"] = "";
            Hashtable_TranData["attach"] = "";
            Hashtable_TranData["need_receipt"] = "false";
            // The amount is in cents, truncated: 12.345 gives 1234.5 and then 1234. For query and
            // cancel ldec_money stays 0, but total_fee is not in their field lists.
            Hashtable_TranData["total_fee"] = (int)(ldec_money * 100);
            // A refund returns the full amount, and the order's own number doubles as
            // out_refund_no.
            Hashtable_TranData["refund_fee"] = Hashtable_TranData["total_fee"];
            Hashtable_TranData["out_refund_no"] = ls_order_sn;
            Hashtable_TranData["mch_create_ip"] = "255.255.255.255";
            Hashtable_TranData["auth_code"] = js.GetItem("ScanPayNo");
            Hashtable_TranData["time_start"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The payment window closes two minutes after time_start.
            Hashtable_TranData["time_expire"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            Hashtable_TranData["op_user_id"] = js["receid"];
            Hashtable_TranData["op_shop_id"] = js["organ"];
            Hashtable_TranData["op_device_id"] = "";
            Hashtable_TranData["goods_tag"] = "";
            Hashtable_TranData["nonce_str"] = "";
            Hashtable_TranData["sign"] = "";
            Hashtable_TranData["sign_agentno"] = "";
            Hashtable_TranData["groupno"] = "";
            #endregion
            Hashtable_TranData["notify_url"] = "\\";
            Hashtable_TranData["goods_tag"] = "";
            Hashtable_TranData["product_id"] = "";
            // This nonce replaces the empty one above and is a separate value from the nonce_str
            // stored in js.
            Hashtable_TranData["nonce_str"] = (base_function.GenerateGUID().Replace("-", "")).ToLower();
            Hashtable_TranData["limit_credit_pay"] = 0;
            List<string> keyvalue = Hashtable_TranData.Keys.ToList();
            // The signing string must list fields in sorted key order, so the keys are copied to a
            // list and sorted first; removing entries from the table while walking this copy is
            // allowed.
            keyvalue.Sort();//排序
            foreach (var key in keyvalue)
            {
                // Wrapping both the list and the key in commas makes the whitelist test match
                // whole names only, so sign does not match inside sign_type. The empty sign
                // placeholder is removed here too and only restored after signing.
                if (Hashtable_TranData[key] == null || Hashtable_TranData[key].ToString() == string.Empty || (("," + as_required + ",").ToLower().IndexOf("," + key.ToLower() + ",") < 0))
                {
                    Hashtable_TranData.Remove(key);
                    continue;
                }
                if (key == "sign") continue;
                if (key == "goods_detail")
                    ls_str += key + "=" + g.xjson.to_string(Hashtable_TranData[key]) + "&";
                else
                    ls_str += key + "=" + Hashtable_TranData[key].ToString() + "&";
            }
            // Drops the trailing &. For a query the result is
            // charset=UTF-8&mch_id=M&nonce_str=N&out_trade_no=O&service=unified.trade.query&sign_type=MD5&version=2.0,
            // because transaction_id, sign_agentno and groupno were dropped as empty.
            ls_str = ls_str.Substring(0, ls_str.Length - 1);//去除最后一个&
            ls_sign_val = GenerateSign(ls_str, SecretKey, "", "");
            // The signature is added back after hashing, so it is sent but never part of what was
            // signed.
            Hashtable_TranData["sign"] = ls_sign_val;
            ls_str = string.Empty;
            // Each remaining field becomes one line holding an element with its value in CDATA,
            // all inside one xml root, in the table's own enumeration order.
            foreach (KeyValuePair<string, object> kv in Hashtable_TranData)
            {
                if (kv.Key == "goods_detail")
                    ls_str += "<" + kv.Key + "><![CDATA[" + g.xjson.to_string(kv.Value) + "]]></" + kv.Key + ">\r\n";
                else
                    ls_str += "<" + kv.Key + "><![CDATA[" + kv.Value.ToString() + "]]></" + kv.Key + ">\r\n";
            }
            ls_str = "<xml>\r\n" + ls_str + "</xml>";
            as_service_value = "https://qra.95516.com/pay/gateway";
            // Each exchange is logged under ResultFiles in the application path, in one folder per
            // day, as order number plus ticks. The file holds the endpoint, the caller's js, the
            // request XML and the reply.
            ls_log_dirpath = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!Directory.Exists(ls_log_dirpath)) Directory.CreateDirectory(ls_log_dirpath);
            ls_filename = ls_log_dirpath + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
            jo = null;
            // Failures while writing the log are swallowed, so logging cannot change the payment
            // outcome.
            try
            {
                ls_ret_xml = n_httpobject.GetWebMethodResult(as_service_value, as_method, null, ls_str);
                try
                {
                    System.IO.File.WriteAllText(ls_filename, as_service_value + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n" + ls_str + "\r\n\r\n" + ls_ret_xml, Encoding.Default);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.WriteAllText(ls_filename, as_service_value + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n" + ls_str + "\r\n\r\n" + ls_ret_xml + "\r\n\r\n\r\n" + ex.Message + "\r\n\r\n\r\n" + ex.StackTrace, Encoding.Default);
                }
                catch { }
                // Only a name-resolution failure on a new payment becomes a synthetic DNSERROR
                // reply, so it can be reported as a failed order. Other errors, and DNS errors on
                // query, cancel or refund, are logged and rethrown to the caller.
                if (as_result == "createandpay" && (ex.Message.IndexOf("未能解析此远程名称") >= 0 || ex.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    jo = new xdic();
                    jo["code"] = "DNS Error!";
                    jo["status"] = "DNSERROR";
                    jo["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                {
                    throw;
                }
            }

            // jo is still null here only when a reply arrived from the gateway.
            if (jo == null)
            {
                // The reply XML is rewritten into JSON text by string replacement. For example,
                // <status><![CDATA[0]]></status> becomes "status":"0","aaastatus":"", and every
                // closing-tag leftover starts with aaa. Double quotes in values are first turned
                // into single quotes so they cannot end a JSON string.
                ls_ret_xml = ls_ret_xml.Replace("<xml>", "").Replace("</xml>", "").Replace("\"", "'").Replace("><![CDATA[", "\":\"").Replace("]]></", "\",\"aaa").Replace("<", "\"").Replace(">", "\":\"\",").Replace("\r\n", "").Replace("\n", "");
                // Drops the last comma and wraps the pairs in braces, giving for example
                // {"status":"0","aaastatus":""}.
                ls_ret_xml = "{" + ls_ret_xml.Substring(0, ls_ret_xml.Length - 1) + "}";
                js.SetItem("SaleMoney", ls_total_money);
                jo = g.xjson.to_object(ls_ret_xml) as xdic;
                // These four fields are removed from the result, and so are all aaa closing-tag
                // keys below.
                jo.Remove("fund_bill_list");
                jo.Remove("unionpay_discount");
                jo.Remove("promotion_detail");
                jo.Remove("voucher_detail_list");
                keyvalue = jo.Keys.ToList().FindAll(row => row.StartsWith("aaa"));
                foreach (var key in keyvalue)
                {
                    jo.Remove(key);
                }
            }

            // Here status only gates the checks: 0 or DNSERROR lead on to result_code, and
            // anything else fails at once. Status starts as 01 and is raised to 00 only on
            // success.
            ls_status = jo.GetString("status");
            jo["Status"] = "01";
            bool lb_check_result = true;
            if (ls_status == "0")
            {
                ls_status = "OK";
                jo["Status"] = "00";
                jo["order_status"] = "SUCCESS";
                jo["trade_status"] = "TRADE_SUCCESS";
            }
            else if (ls_status == "DNSERROR")
            {
                // The DNS case keeps lb_check_result true, so it still reaches the result_code
                // check. There result_code ORDER_FAIL matches no case, lb_fail is set and sub_msg
                // copies the DNS err_msg.
                ls_status = "FAIL";
                jo["code"] = "FAIL";
                jo["order_status"] = "FAIL";
                jo["order_status"] = "ORDER_FAIL";
                jo["trade_status"] = "ORDER_FAIL";
                jo["result_code"] = "ORDER_FAIL";
                jo["result_message"] = "支付服务器无法访问!";
                jo["subMsg"] = "支付服务器无法访问!";
            }
            else
            {
                ls_status = "FAIL";
                jo["order_status"] = as_result == "createandpay" ? "ORDER_FAIL" : "FAIL";
                jo["trade_status"] = "ORDER_FAIL";
                lb_check_result = false;
            }
            if (lb_check_result)
            {
                bool lb_fail = false;
                // need_query Y forces the result_code 1 path, where it leads to WAIT, so the
                // payment is polled rather than failed.
                if (jo.GetString("need_query") == "Y") jo["result_code"] = "1";
                ls_result_code = jo.GetString("result_code");
                if (ls_result_code == "0")
                {
                    // pay_result is preferred when present, otherwise trade_state is used; either
                    // pay_result 0 or trade_state SUCCESS counts as paid.
                    ls_pay_state = jo.ContainsKey("pay_result") ? jo.GetString("pay_result") : jo.GetString("trade_state");
                    if (ls_pay_state == "0" || jo.GetString("trade_state") == "SUCCESS")
                    {
                        ls_status = "OK";
                        jo["Status"] = "00";
                        jo["order_status"] = "SUCCESS";
                        jo["trade_status"] = "TRADE_SUCCESS";
                        jo["total_amount"] = ls_total_money;
                        jo["SaleMoney"] = ls_total_money;
                        // A success reply without a numeric total_fee is treated as still pending.
                        string ls_total_fee = jo.GetString("total_fee");
                        if (ls_total_fee == string.Empty || !base_function.IsNumber(ls_total_fee))
                        {
                            ls_status = "WAIT";
                            jo["order_status"] = "TRADE_SUCCESS";
                            jo["trade_status"] = "WAIT_BUYER_PAY";
                        }
                    }
                    else if (ls_pay_state == "NOTPAY" || ls_pay_state == "PAYERROR")
                    {
                        ls_status = "FAIL";
                        jo["code"] = "FAIL";
                        jo["order_status"] = "FAIL";
                        jo["order_status"] = "ORDER_FAIL";
                        jo["trade_status"] = "ORDER_FAIL";
                        jo["result_message"] = "订单支付失败";
                    }
                    else if (ls_pay_state == "REVOKED" || ls_pay_state == "CLOSED" || ls_pay_state == "REFUND" || ls_pay_state == "REVERSE")
                    {
                        ls_status = "FAIL";
                        jo["code"] = "FAIL";
                        jo["order_status"] = "FAIL";
                        jo["order_status"] = "ORDER_FAIL";
                        jo["trade_status"] = "TRADE_CLOSED";
                        jo["result_message"] = "订单已撤销";
                    }
                    else
                    {
                        // Any other trade state is taken as still in progress.
                        ls_status = "WAIT";
                        jo["order_status"] = "TRADE_SUCCESS";
                        jo["trade_status"] = "WAIT_BUYER_PAY";
                    }
                }
                else if (ls_result_code == "1")
                {
                    // The err_code tests run in order: missing order, then code 64 with
                    // insufficient balance, then the pending cases, then any other 64. An empty
                    // need_query counts as pending, so lb_fail is reached here only when
                    // need_query is present and not Y.
                    ls_err_code = jo.GetItem("err_code");
                    if (ls_err_code.ToLower().Trim() == "order not exists" || ls_err_code == "OrderRequest not exists")
                    {
                        ls_status = "FAIL";
                        jo["code"] = "FAIL";
                        jo["order_status"] = "FAIL";
                        jo["order_status"] = "ORDER_FAIL";
                        jo["trade_status"] = "TRADE_CLOSED";
                        jo["result_message"] = "订单已撤销";
                    }
                    else if (ls_err_code == "64" && jo.GetString("err_msg").IndexOf("余额不足") >= 0)
                    {
                        ls_status = "FAIL";
                        jo["code"] = "FAIL";
                        jo["order_status"] = "FAIL";
                        jo["order_status"] = "ORDER_FAIL";
                        jo["trade_status"] = "TRADE_CLOSED";
                        jo["result_message"] = jo["err_msg"];
                    }
                    else if (ls_err_code.ToUpper() == "USERPAYING" || jo.GetString("need_query") == "Y" || jo.GetString("need_query") == string.Empty || jo.GetString("err_msg").IndexOf("交易状态未明") >= 0)
                    {
                        ls_status = "WAIT";
                        jo["order_status"] = "TRADE_SUCCESS";
                        jo["trade_status"] = "WAIT_BUYER_PAY";
                    }
                    else if (ls_err_code == "64")
                    {
                        ls_status = "FAIL";
                        jo["code"] = "FAIL";
                        jo["order_status"] = "FAIL";
                        jo["order_status"] = "ORDER_FAIL";
                        jo["trade_status"] = "TRADE_CLOSED";
                        jo["result_message"] = jo["err_msg"];
                    }
                    else
                    {
                        lb_fail = true;
                    }
                }
                else if (ls_result_code == string.Empty)
                {
                    // A reply with no result_code at all is left pending.
                    ls_status = "WAIT";
                    jo["order_status"] = "TRADE_SUCCESS";
                    jo["trade_status"] = "WAIT_BUYER_PAY";
                }
                else
                {
                    lb_fail = true;
                }
                // Unmatched codes end as failures: new payments report ORDER_FAIL, and other
                // functions report FAIL.
                if (lb_fail)
                {
                    ls_status = "FAIL";
                    jo["order_status"] = as_result == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    jo["trade_status"] = "ORDER_FAIL";
                    jo["sub_msg"] = jo["err_msg"];
                }
            }
            // retcode carries the final OK, WAIT or FAIL, and Message carries the gateway's
            // err_msg.
            jo["retcode"] = ls_status;
            ls_message = jo.GetString("err_msg");
            jo["Message"] = ls_message;
            if (as_result == "cancel")
            {
                // A reverse the gateway took (result_code 0) names no trade state.
                if (ls_status == "OK" || ls_status == "WAIT" && jo.GetString("result_code") == "0")
                {
                    jo["code"] = "SUCCESS";
                    jo["Status"] = "09";
                    jo["Message"] = "订单已取消!";
                }
            }
            else
            {
                // Only a successful call other than cancel echoes the caller's sale amount back.
                if (ls_status == "OK") jo["SaleMoney"] = ls_total_money;
            }
            return jo;

        }

        /// <summary>
        /// Queries the order named by billid. Func keeps return_query when the caller sent it and
        /// is set to query otherwise; js is changed in place.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object ret = OnlinePay(js);
            return ret;
        }
        /// <summary>
        /// Reverses the order named by billid by running OnlinePay with Func cancel; on success the
        /// result carries Status 09.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object ret = OnlinePay(js);
            return ret;
        }

        /// <summary>
        /// Formats an exception as two lines: an exception with message T gives FAIL, then a
        /// newline, then Status:01,Message:T.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        /// <summary>
        /// Signs by appending &amp;key= and SecretKey to the sorted field string and returning the
        /// uppercased md5 of the whole, after first stripping any &amp;sign={sign} placeholder. For
        /// a=1&amp;b=2 the hashed text is a=1&amp;b=2&amp;key= followed by the secret.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "") 
        {
            string ret = string.Empty;
            string ls_temp = string.Empty;
            if (as_type == string.Empty) as_type = InterFaceType;
            ls_str = ls_str.Replace("&sign={sign}", "");
            ls_str = ls_str + "&key=" + SecretKey;
            ls_temp = ls_str.md5().ToUpper();
            ret = ls_temp;
            return ret;
        }
    }
}
