/*
 * Builds, signs and posts one gateway request for a barcode sale, a status query, a reverse or a
 * refund, then turns the XML reply into a dictionary with uniform status fields. OnlinePay does
 * all the work: it fills defaults into the caller's dictionary js and picks a service name and an
 * allowed field list from the pay type. It then builds a key-sorted parameter map, joins the
 * allowed non-empty fields into a string signed by GenerateSign with AppSecret, and posts the same
 * fields as XML. GetOnlinePayResult and OnlinePayCancel only set the pay type and order number in
 * js, then call OnlinePay. Each request and reply is written to a dated log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Each instance holds one merchant's credentials, which OnlinePay reads on every request; no
    /// reply or order state is kept between calls.
    /// </summary>
    public class n_onlinepay_hwc : n_onlinepay
    {
        /// <summary>
        /// Sent as the mch_id field; a null or empty value is dropped by the field filter in
        /// OnlinePay, like any other empty field.
        /// </summary>
        internal string mch_id { get; set; }
        /// <summary>
        /// Used only as the key appended when signing; it never appears in the posted XML.
        /// </summary>
        internal string AppSecret { get; set; }

        /// <summary>
        /// Becomes the request body; when it is null or empty, a fixed default text is used
        /// instead.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Reads and also changes js: it writes subject, nonce_str, order_sn, cur_pay, organ and
        /// SaleMoney back before returning. Throws for a sale whose order number is over 20
        /// characters or whose amount is empty, non-numeric or not positive. Returns a new
        /// dictionary whose retcode is OK, FAIL or WAIT and whose Status is 00, 01 or, for a
        /// reverse the gateway took, 09.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string service = string.Empty;
            string str = string.Empty;
            string pay_type = string.Empty;
            string str_date_act = "POST";
            string organ = string.Empty;
            string body = string.Empty;
            string status = string.Empty;
            string errmsg = string.Empty;
            string filePath = string.Empty;

            string moneys = string.Empty;
            decimal amount = 0;
            string order_status = string.Empty;
            string ScanPayNo = string.Empty;

            string sign = string.Empty;
            string cur_pay = string.Empty;

            string ls_data = string.Empty;
            string ls_xml = String.Empty;
            string url = String.Empty;
            string ls_paycode = string.Empty;
            string out_trade_no = String.Empty;

            // The chosen body is also stored in js as subject, so the log file shows it.
            body = Subject == null ? "" : Subject;
            if (body == string.Empty) body = "微信支付付款";
            Jalmevik.Forest.ForestJson.SetItem(js, "subject", body);

            // This value stays in js and reaches only the log; the signed request takes its nonce
            // from g.xapi.nonce further down.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // moneys is the amount reported back to the caller: SaleMoney when it is numeric,
            // otherwise sum_pay. It is written into js and into the reply on success.
            moneys = ForestJson.GetItem(js, "SaleMoney");
            if (moneys == string.Empty || (!Jalmevik.Forest.base_function.IsNumber(moneys)))
                moneys = ForestJson.GetItem(js, "sum_pay");

            out_trade_no = ForestJson.GetItem(js, "order_sn");

            // The limit applies to order_sn as given; when order_sn is empty, the billid fallback
            // below is taken without this check.
            if ((out_trade_no.Length > 20))
            {
                throw new Exception("订单号长度超长!");
            }
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }

            // Func takes precedence over PayType, so a caller that sets both is routed by Func.
            pay_type = ForestJson.GetItem(js, "Func");
            if (pay_type == string.Empty)
            {
                pay_type = ForestJson.GetItem(js, "PayType");
            }

            // cur_pay is filled only when it is missing. The first non-empty value wins, in this
            // order: total_fee, SaleMoney, pay_total, Total.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // A sale with an order number under 10 characters gets a generated 20-character
            // number. With an 18-digit tick count, 20 − 18 = 2, so the prefix is the first two
            // characters of the timestamp, "20", followed by all 18 tick digits.
            if (out_trade_no.Length < 10 && pay_type == "createandpay")
            {
                string strnow = DateTime.Now.Ticks.ToString();
                string tmpstr = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - strnow.Length);
                out_trade_no = tmpstr + strnow;
                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }
            // Organ comes from js, then from the Main/Organ option; when both are empty, js gets
            // "0000".
            organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty && Options != null)
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            // When present, ScanPayNo must have at least two characters for the Substring call.
            // Its prefix sets a display label and, for some prefixes, js["bankType"]. An unknown
            // prefix leaves both unchanged.
            ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        order_status = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        order_status = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        order_status = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        order_status = "银联云闪付";
                        break;
                    case "JD":
                        order_status = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "01":
                        order_status = "数币";
                        break;
                    case "xx":
                        order_status = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // Each case sets str, the comma list of fields that may be signed and sent, together
            // with the gateway service name. The map below fills every field, and str decides
            // which ones go out.
            switch (pay_type)
            {
                case "createandpay":
                    cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (cur_pay == string.Empty || !Jalmevik.Forest.base_function.IsNumber(cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    // The IsNumber check above keeps this Parse from failing on text; a value of
                    // zero or less is still rejected on the next line.
                    amount = decimal.Parse(cur_pay);
                    if (amount <= 0) throw new Exception("收银金额错误！");

                    // Total in js mirrors the charged amount, so the log and later readers of js
                    // see the value actually sent.
                    cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(cur_pay))
                        js["Total"] = cur_pay;
                    str = "service,version,charset,sign_type,sign_agentno,mch_id,out_trade_no,device_info,body,goods_detail,profit_share_infos,hb_fq_num,hb_fq_seller_percent,sub_appid\u00A0,attach,need_receipt,total_fee,mch_create_ip,auth_code,time_start,time_expire,op_user_id,op_device_id,goods_tag,nonce_str,sign";
                    service = "unified.trade.micropay";
                    break;
                case "query":
                    str = "service,version,charset,sign_type,sign_agentno,mch_id,out_trade_no,transaction_id,nonce_str,sign";
                    service = "unified.trade.query";
                    break;
                case "cancel":
                    str = "service,version,charset,sign_type,sign_agentno,mch_id,out_trade_no,nonce_str,sign";
                    service = "unified.micropay.reverse";
                    break;
                case "return":
                    // The whole amount (cur_pay) is refunded, under the order's own number.
                    amount = decimal.Parse(ForestJson.GetItem(js, "cur_pay"));
                    str = "service,version,charset,sign_type,sign_agentno,mch_id,out_trade_no,transaction_id,out_refund_no,total_fee,refund_fee,op_user_id,refund_channel,nonce_str,device_info,body,refund_profit_share_infos,sign";
                    service = "unified.trade.refund";
                    break;
            }

            // The gateway signature needs the fields in ascending key order, and the sorted map
            // gives both the signed string and the XML that order. Keys are compared with the
            // default string comparer.
            SortedDictionary<string, object> d = new SortedDictionary<string, object>();
            d["service"] = service;
            d["version"] = "2.0";
            d["charset"] = "UTF-8";
            d["sign_type"] = "MD5";
            d["sign_agentno"] = "";
            d["mch_id"] = mch_id;
            d["out_trade_no"] = out_trade_no;
            // posid is sent as the device number, and receid is sent as the operator below.
            d["device_info"] = js["posid"];
            d["body"] = body;
            d["goods_detail"] = null;
            d["profit_share_infos"] = "";
            d["hb_fq_num"] = "";
            d["hb_fq_seller_percent"] = "";

            d["profit_sharing"] = "";
            d["sub_appid"] = "";
            d["attach"] = "";
            d["need_receipt"] = "false";
            // The gateway takes the amount in fen. The cast truncates, so 12.345 becomes 1234.
            // Only the createandpay and return branches set amount; every other call sends 0 here.
            d["total_fee"] = (int)(amount * 100);
            // The refund fee is always the full total_fee, and the refund number reuses the order
            // number. Both pass the filter only on the return list.
            d["refund_fee"] = d["total_fee"];
            d["out_refund_no"] = out_trade_no;
            d["mch_create_ip"] = "255.255.255.255";
            d["auth_code"] = ForestJson.GetItem(js, "ScanPayNo");
            // The order is valid for two minutes from the local clock: time_expire is time_start
            // plus two minutes.
            d["time_start"] = DateTime.Now.ToString("yyyyMMddHHmmss");

            d["time_expire"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            d["op_user_id"] = js["receid"];
            d["op_device_id"] = "";
            d["goods_tag"] = "";
            d["nonce_str"] = g.xapi.nonce();
            // Sign is empty here, so the filter loop skips it and it never enters the signed
            // string; it is appended to the XML separately after signing.
            d["sign"] = "";

            // A field is emitted only if it has a non-empty value and appears in str. The same
            // pass builds the signing string (key=value&...) and the CDATA-wrapped XML elements in
            // the same order.
            foreach (var kv in d)
            {
                if (kv.Value == null || kv.Value.ToString() == string.Empty)
                {
                    continue;
                }
                // Wrapping both sides in commas matches whole names only, case-insensitively:
                // ",sign," does not match inside ",sign_type,".
                if (("," + str + ",").ToLower().IndexOf("," + kv.Key.ToLower() + ",") < 0)
                {
                    continue;
                }
                if (kv.Key == "good_detail")
                {
                    ls_data = ls_data + kv.Key + "=" + g.xjson.to_string(kv.Value) + "&";
                    ls_paycode = ls_paycode + "<" + kv.Key + "><![CDATA[" + g.xjson.to_string(kv.Value) + "]]></" + kv.Key + ">\r\n";
                }
                else
                {
                    ls_data = ls_data + kv.Key + "=" + kv.Value.ToString() + "&";
                    ls_paycode = ls_paycode + "<" + kv.Key + "><![CDATA[" + kv.Value.ToString() + "]]></" + kv.Key + ">\r\n";
                }
            }
            // Drops the trailing "&". At least one field must have passed the filter, or Substring
            // gets a negative length and throws.
            ls_data = ls_data.Substring(0, ls_data.Length - 1);

            // For example, "a=1&b=2" becomes "a=1&b=2&key=<AppSecret>", and its upper-case MD5 hex
            // is the signature.
            sign = GenerateSign(ls_data, AppSecret, "", "MD5");
            d["sign"] = sign;

            ls_paycode = ls_paycode + "<sign><![CDATA[" + sign + "]]></sign>\r\n";
            ls_paycode = "<xml>\r\n" + ls_paycode + "</xml>";

            url = "https://pay.hstypay.com/v2/pay/gateway";

            // One folder per day, created on demand; the log file below is named after the order
            // number plus the current ticks, so repeated calls for one order do not overwrite each
            // other.
            filePath = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!System.IO.Directory.Exists(filePath))
                System.IO.Directory.CreateDirectory(filePath);
            g.xdic reused = null;
            try
            {
                filePath = filePath + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                // The XML built above is posted as the request body; the raw reply text lands in
                // ls_xml.
                ls_xml = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, str_date_act, null, ls_paycode);
                
            }
            catch (Exception myerr)
            {
                // The error text replaces the reply, so the log records what went wrong even when
                // the exception is rethrown.
                ls_xml = myerr.Message + "\r\n\r\n\r\n" + myerr.StackTrace;
                // Only a sale whose host name cannot be resolved is turned into a synthetic
                // DNSERROR reply, matched by either the Chinese or the English message; every
                // other failure is rethrown to the caller.
                if (pay_type == "createandpay" && (myerr.Message.IndexOf("未能解析此远程名称") >= 0 || myerr.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    reused = new g.xdic();
                    reused["code"] = "DNS Error!";
                    reused["status"] = "DNSERROR";
                    reused["err_msg"] = myerr.Message.Replace("'", "");
                }
                else
                {
                    throw myerr;
                }
            }
            finally
            {
                // The finally block writes the log on success and before a rethrow alike; any
                // error while writing is swallowed, so logging cannot change the outcome.
                try
                {
                    System.IO.File.WriteAllText(filePath, url + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n" + ls_paycode + "\r\n\r\n" + ls_xml, System.Text.Encoding.Default);
                }
                catch
                {
                }

            }

            if (reused == null)
            {
                // Converts flat XML to JSON by text replacement. For example,
                // <status><![CDATA[0]]></status> becomes "status":"0","aaastatus":"", — every
                // closing tag turns into a dummy aaa-prefixed key. Double quotes in values become
                // single quotes first so they cannot end a JSON string.
                ls_xml = ls_xml.Replace("<xml>", "").Replace("</xml>", "").Replace("\"", "'").Replace("><![CDATA[", "\":\"").Replace("]]></", "\",\"aaa").Replace("<", "\"").Replace(">", "\":\"\",").Replace("\r\n", "").Replace("\n", "");
                // Removes the last trailing comma and wraps the pairs in braces to form one JSON
                // object.
                ls_xml = "{" + ls_xml.Substring(0, ls_xml.Length - 1) + "}";
                ForestJson.SetItem(js, "SaleMoney", moneys);
                // The dummy keys made from closing tags are deleted after parsing, together with
                // the three list-valued fields, leaving only the real reply fields.
                reused = g.xjson.to_object(ls_xml) as g.xdic;
                reused.Remove("fund_bill_list");
                reused.Remove("unionpay_discount");
                reused.Remove("promotion_detail");
                var aaas = reused.Keys.ToList().FindAll(row => row.StartsWith("aaa"));
                foreach (var aaa in aaas)
                {
                    reused.Remove(aaa);
                }
            }

            // status "0" means the gateway accepted the call; the business outcome is decided from
            // result_code below.
            status = reused.GetString("status");

            bool check_result = true;
            // Starts as failure, 01, and is raised to 00 only on a confirmed payment.
            reused["Status"] = "01";
            switch (status)
            {
                case "0":
                    status = "OK";
                    reused["Status"] = "00";
                    reused["order_status"] = "SUCCESS";
                    reused["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "DNSERROR":
                    status = "FAIL";
                    reused["code"] = "FAIL";
                    reused["order_status"] = "FAIL";
                    reused["order_status"] = "ORDER_FAIL";
                    reused["trade_status"] = "ORDER_FAIL";
                    reused["result_code"] = "ORDER_FAIL";
                    reused["result_message"] = "支付服务器无法访问!";
                    reused["subMsg"] = "支付服务器无法访问!";
                    break;
                default:
                    status = "FAIL";
                    reused["order_status"] = pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    reused["trade_status"] = "ORDER_FAIL";
                    // A rejected call is examined further only when the gateway asks for a
                    // follow-up query; otherwise it stays FAIL.
                    check_result = reused.GetString("need_query") == "Y";
                    break;
            }

            if (check_result)
            {
                // Forcing result_code to "1" routes a need_query reply into the error-code branch,
                // where need_query Y yields WAIT.
                if (reused.GetString("need_query") == "Y")
                    reused["result_code"] = "1";

                status = reused.GetString("result_code");
                switch (status)
                {
                    // With result_code 0, trade_state decides the outcome. An empty trade_state
                    // with pay_result 0 also counts as paid, and any unlisted state leaves the
                    // order waiting.
                    case "0":
                        status = reused.GetString("trade_state");
                        if (status == "NOTPAY" || status == "PAYERROR")
                        {
                            status = "FAIL";
                            reused["code"] = "FAIL";
                            reused["order_status"] = "FAIL";
                            reused["order_status"] = "ORDER_FAIL";
                            reused["trade_status"] = "ORDER_FAIL";
                            reused["result_message"] = "订单支付失败";
                            break;
                        }
                        else if (status == "REVOKED" || status == "CLOSED" || status == "REFUND" || status == "REVERSE")
                        {
                            status = "FAIL";
                            reused["code"] = "FAIL";
                            reused["order_status"] = "FAIL";
                            reused["order_status"] = "ORDER_FAIL";
                            reused["trade_status"] = "TRADE_CLOSED";
                            reused["result_message"] = "订单已撤销";
                            break;
                        }
                        else if (status == "SUCCESS")
                        {
                            status = "OK";
                            reused["Status"] = "00";
                            reused["order_status"] = "SUCCESS";
                            reused["trade_status"] = "TRADE_SUCCESS";
                            reused["total_amount"] = moneys;
                            reused["SaleMoney"] = moneys;
                        }
                        else if (status == string.Empty && reused.GetString("pay_result") == "0")
                        {
                            status = "OK";
                            reused["Status"] = "00";
                            reused["order_status"] = "SUCCESS";
                            reused["trade_status"] = "TRADE_SUCCESS";
                            reused["total_amount"] = moneys;
                            reused["SaleMoney"] = moneys;
                        }
                        else
                        {
                            status = "WAIT";
                            reused["order_status"] = "TRADE_SUCCESS";
                            reused["trade_status"] = "WAIT_BUYER_PAY";
                            break;
                        }
                        // Even a paid state is downgraded to WAIT unless the reply carries a
                        // numeric total_fee. The failure and waiting branches above break before
                        // reaching this check.
                        string reply_fee = reused.GetString("total_fee");
                        if (reply_fee == string.Empty || !Jalmevik.Forest.base_function.IsNumber(reply_fee))
                        {
                            status = "WAIT";
                            reused["order_status"] = "TRADE_SUCCESS";
                            reused["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    // The listed error codes close the order as FAIL. USERPAYING, a need_query of
                    // Y, a reply with no need_query at all, or an err_msg containing the
                    // uncertain-state text yields WAIT. Any other code fails.
                    case "1":
                        status = Jalmevik.Forest.ForestJson.GetItem(reused, "err_code");
                        if (status.ToLower().Trim() == "order not exists" || status.ToLower() == "ydca02910001" || status == "ORDER.NOT.EXISTS")
                        {
                            status = "FAIL";
                            reused["code"] = "FAIL";
                            reused["order_status"] = "FAIL";
                            reused["order_status"] = "ORDER_FAIL";
                            reused["trade_status"] = "TRADE_CLOSED";
                            reused["result_message"] = "订单已撤销";
                        }
                        else if (status == "00095202" || status == "00095203" || status == "00095024")
                        {
                            status = "FAIL";
                            reused["code"] = "FAIL";
                            reused["order_status"] = "FAIL";
                            reused["order_status"] = "ORDER_FAIL";
                            reused["trade_status"] = "TRADE_CLOSED";
                            reused["result_message"] = "订单已撤销";
                        }
                        else if (status == "00095047")
                        {
                            status = "FAIL";
                            reused["code"] = "FAIL";
                            reused["order_status"] = "FAIL";
                            reused["order_status"] = "ORDER_FAIL";
                            reused["trade_status"] = "TRADE_CLOSED";
                            reused["result_message"] = "订单已撤销";
                        }
                        else if (status.ToUpper() == "USERPAYING" || reused.GetString("need_query") == "Y" || reused.GetString("need_query") == "" || reused.GetString("err_msg").IndexOf("交易状态未明") >= 0)
                        {
                            status = "WAIT"; //FAIL, WAIT, OK
                            reused["order_status"] = "TRADE_SUCCESS";
                            reused["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        else
                        {
                            status = "FAIL";
                            reused["order_status"] = pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            reused["trade_status"] = "ORDER_FAIL";
                            reused["sub_msg"] = reused["err_msg"];
                        }

                        break;
                    default:
                        // Any other result_code, including an empty one, is a failure.
                        status = "FAIL";
                        reused["order_status"] = pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        reused["trade_status"] = "ORDER_FAIL";
                        reused["sub_msg"] = reused["err_msg"];
                        break;
                }
            }
            // retcode is the final OK, FAIL or WAIT that callers read.
            reused["retcode"] = status;

            errmsg = reused.GetString("err_msg");
            reused["Message"] = errmsg;

            if (pay_type == "cancel")
            {
                // A reverse the gateway took (result_code 0) names no trade state.
                if (status == "OK" || status == "WAIT" && reused.GetString("result_code") == "0")
                {
                    // Status 09 and code SUCCESS mark a completed reverse for the caller.
                    reused["code"] = "SUCCESS";
                    reused["Status"] = "09";
                    reused["Message"] = "订单已取消!";
                }
            }
            else
            {
                // On a successful sale, query or refund, the reported SaleMoney is the amount
                // taken from the request, not the amount in the reply.
                if (status == "OK") reused["SaleMoney"] = moneys;
            }
            return reused;
        }

        /// <summary>
        /// Reuses OnlinePay for a status query, taking the order number from billid. Because
        /// OnlinePay reads Func before PayType, the Func value set here decides the branch.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            return this.OnlinePay(js);
        }

        /// <summary>
        /// Reuses OnlinePay for a reverse of the order named by billid; the cancel list sends no
        /// amount.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            return this.OnlinePay(js);
        }

        /// <summary>
        /// Produces "FAIL\nStatus:01,Message:" followed by the exception message, mirroring the
        /// Status 01 used for failed replies.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string result = string.Empty;
            result = "FAIL\n";
            result += "Status:01,Message:" + ex.Message;

            return result;
        }

        RSACryptoServiceProvider privateKey1 = null;
        /// <summary>
        /// Only the MD5 type is handled; any other as_type returns an empty string. A
        /// "&amp;sign={sign}" placeholder is removed before the secret is appended as &amp;key=,
        /// and the result is upper-cased.
        /// </summary>
        public override string GenerateSign(string ls_data, string as_apb_nonce, string as_pwd = "", string as_type = "")
        {
            string ti = String.Empty, result = string.Empty;

            if (as_type == "MD5")
            {
                ls_data = ls_data.Replace("&sign={sign}", "");
                ls_data = ls_data + "&key=" + as_apb_nonce;

                result = g.xapi.md5(ls_data).ToUpper();
            }
            return result;
        }
    }
}
