/*
 * Builds, signs and sends one request to a payment gateway, then turns the XML reply into a
 * dictionary with unified status fields. The request can be a scanned-code payment, a query, a
 * refund, a refund query or a reversal. OnlinePay does all the work; GetOnlinePayResult and
 * OnlinePayCancel only set Func, PayType and order_sn on the input and then call it. OnlinePay
 * fills in missing input values, picks the field list and service name by Func, signs the sorted
 * fields through GenerateSign with the RSA key held in AppSecret, posts the XML and logs each
 * exchange to a dated file. The decoded key is kept in privateKey1 after the first signing and is
 * shared by every later call on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Web.Configuration;
using g;
using Jalmevik.ServerController.Clients;
using Jalmevik.ServerController;
using Jalmevik.HisRead.Service.Client;
using Jalmevik.Forest;
using System.IO;
using Jalmevik.Forest.nw_json;
using System.Security.Cryptography;
using System.Data;
using Jalmevik.Web.DW;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_gdyt : n_onlinepay
    {
        /// <summary>
        /// Merchant number sent as mch_id in every request.
        /// </summary>
        internal string mch_id { get; set; }
        /// <summary>
        /// PEM-encoded RSA private key text; GenerateSign decodes it only on its first call.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Order body text; when null or empty, a fixed default is used.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Reads amounts, order number and Func from js, writing defaults back into it, so the
        /// caller sees them too. Returns a dictionary with retcode OK, WAIT or FAIL and Status 00
        /// for success, 09 for an accepted cancel and 01 otherwise. A network error is rethrown
        /// after logging, except an unresolved host during createandpay.
        /// </summary>
        public override Object OnlinePay(xdic js)
        {
            string ls_msg = string.Empty
                , ls_mod = string.Empty
                , ls_tmp = string.Empty
                , ls_err = string.Empty
                , ls_json = string.Empty
                , ls_service = string.Empty
                , ls_method = "POST"
                , ls_str = string.Empty
                , ls_subject = string.Empty
                , ls_dataurl = string.Empty
                , ls_sign = string.Empty
                , ls_order_sn = string.Empty
                , ls_fdateString = string.Empty
                , ls_sfdateString = string.Empty
                , ls_result = string.Empty
                , ls_organ = string.Empty
                , ls_total = string.Empty
                , ls_month = string.Empty
                , ls_patientid = string.Empty
                , ls_id = string.Empty
                , ls_msgreturn = string.Empty
                , ls_fileName = string.Empty
                , ls_func = string.Empty
                , ls_cur_pay = string.Empty
                , ls_errmsg = string.Empty
                , ls_scanid = string.Empty
                ;
            decimal ld = 0;
            string ls_SaleMoney = string.Empty;
            // Start time written to the log; it is taken again just before the HTTP call.
            DateTime ldt_strat = DateTime.Now
                ;
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            // This nonce stays on the input and appears only in the log; the request uses its own
            // nonce, generated below.
            ForestJson.SetItem(js, "nonce_str"
                , (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32)
                );
            // ls_total is the amount reported back in SaleMoney and total_amount on success:
            // SaleMoney when it is numeric, otherwise sum_pay taken as is.
            ls_total = ForestJson.GetItem(js, "SaleMoney");
            if (ls_total == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_total))
                ls_total = ForestJson.GetItem(js, "sum_pay");
            ls_order_sn = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked on order_sn as given, before the billid fallback
            // and the short-number replacement below.
            if (ls_order_sn.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty)
            {
                // Without order_sn, billid becomes the order number and is written back to js.
                ls_order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }
            // Func names the operation; PayType is the fallback, and both wrapper methods set it.
            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty)
                ls_func = ForestJson.GetItem(js, "PayType");
            // cur_pay is the amount charged or refunded; when missing, it is taken from total_fee,
            // SaleMoney, pay_total and Total, in that order, stopping at the first non-empty one.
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
            // When paying, order numbers shorter than 10 characters are replaced by a 20-character
            // one. The current ticks (usually 18 digits) are prefixed with as many leading
            // timestamp digits as needed to reach 20.
            if (ls_order_sn.Length < 10 && ls_func == "createandpay")
            {
                ls_tmp = DateTime.Now.Ticks.ToString();
                ls_fdateString = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_tmp.Length);
                ls_order_sn = ls_fdateString + ls_tmp;
                // The generated number is written back to js, so the caller sees the number that
                // was actually sent.
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }
            // organ is sent as op_shop_id; it comes from the input, then the Main/Organ option,
            // then 0000.
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if (ls_organ == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");
            // The first two characters of the scanned auth code pick a wallet name into ls_errmsg
            // and, for most prefixes, set bankType on js. An unknown prefix changes nothing.
            // ls_errmsg is later overwritten by err_msg, so only bankType reaches the caller,
            // through js.
            ls_scanid = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_scanid != string.Empty)
            {
                switch (ls_scanid.Substring(0, 2))
                {
                    case "28":
                        ls_errmsg = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_errmsg = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        ls_errmsg = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        ls_errmsg = "银联云闪付";
                        break;
                    case "JD":
                        ls_errmsg = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "01":
                        ls_errmsg = "数币";
                        break;
                    case "xx":
                        ls_errmsg = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // Each Func gets its gateway service name and the comma list of fields it may send;
            // the list filters mch below. An unknown Func leaves both empty.
            switch (ls_func)
            {
                case "createandpay":
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (ls_cur_pay == string.Empty
                        || !Jalmevik.Forest.base_function.IsNumber(ls_cur_pay)
                        )
                        throw new Exception("微支付不允许空刷！");
                    // ld is set only here and for return; the other Funcs do not send total_fee.
                    ld = decimal.Parse(ls_cur_pay);
                    // A zero or negative amount stops the payment before anything is sent.
                    if (ld <= 0)
                        throw new Exception("收银金额错误！");
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
                        js["Total"] = ls_cur_pay;
                    ls_mod = "service,version,charset,sign_type,mch_id,out_trade_no,device_info,body,goods_detail,hb_fq_num,hb_fq_seller_percent,profit_sharing,sub_appid\u00A0,attach,need_receipt,total_fee,mch_create_ip,auth_code,device_location,time_start,time_expire,op_user_id,op_shop_id,op_device_id,goods_tag,nonce_str,sign";
                    ls_service = "unified.trade.micropay";
                    break;
                case "query":
                    ls_mod = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,nonce_str,sign";
                    ls_service = "unified.trade.query";
                    break;
                case "return_query":
                    ls_mod = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,refund_id,nonce_str,sign";
                    ls_service = "unified.trade.refundquery";
                    break;
                case "cancel":
                    ls_mod = "service,version,charset,sign_type,mch_id,out_trade_no,nonce_str,sign";
                    ls_service = "unified.micropay.reverse";
                    break;
                case "return":
                    // The whole amount (cur_pay) is refunded, under the order's own number.
                    ld = decimal.Parse(ForestJson.GetItem(js, "cur_pay"));
                    ls_mod = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,total_fee,refund_fee,op_user_id,refund_channel,nonce_str,sign";
                    ls_service = "unified.trade.refund";
                    break;
            }

            // mch holds candidate fields for all services; the signing loop keeps only the
            // non-empty ones named in ls_mod, so one map serves every Func.
            xdic mch = new xdic();
            mch["service"] = ls_service;
            mch["version"] = "2.0";
            mch["charset"] = "UTF-8";
            mch["sign_type"] = "RSA_1_256";
            mch["mch_id"] = mch_id;
            mch["merchant_name"] = "";
            mch["out_trade_no"] = ls_order_sn;
            mch["device_info"] = js["posid"]; ;
            mch["body"] = ls_subject;
            mch["goods_detail"] = null;
            mch["hb_fq_num"] = "";
            mch["hb_fq_seller_percent"] = "";
            mch["profit_sharing"] = "";
            mch["sub_appid"] = "";
            mch["attach"] = "";
            mch["need_receipt"] = "false";
            // Amount in hundredths, truncated: cur_pay 12.34 gives 1234, and 12.345 also gives
            // 1234.
            mch["total_fee"] = (int)(ld * 100);
            mch["refund_fee"] = mch["total_fee"];
            mch["out_refund_no"] = ls_order_sn;
            mch["mch_create_ip"] = "255.255.255.255";
            mch["auth_code"] = ForestJson.GetItem(js, "ScanPayNo");
            mch["device_location"] = "";
            mch["time_start"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The offer expires two minutes after time_start.
            mch["time_expire"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            mch["op_user_id"] = js["receid"];
            mch["op_shop_id"] = js["organ"];
            mch["op_device_id"] = "";
            mch["goods_tag"] = "";
            mch["nonce_str"] = "";
            mch["sign"] = "";
            mch["notify_url"] = @"\";
            mch["goods_tag"] = "";
            mch["product_id"] = "";
            // Replaces the empty nonce set above, so a fresh lowercase value is signed and sent on
            // each call.
            mch["nonce_str"] = Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "").ToLower();
            mch["limit_credit_pay"] = 0;
            // For query the signed string is
            // charset=UTF-8&mch_id=…&nonce_str=…&out_trade_no=…&service=unified.trade.query&sign_type=RSA_1_256&version=2.0.
            // Empty fields and sign are left out.
            List<string> keys = mch.Keys.ToList();
            keys.Sort();
            foreach (string ls_key in keys)
            {
                // Removing keys inside the loop works because it walks a copied key list. Removed
                // fields also drop out of the XML body. Wrapping both sides in commas keeps "sign"
                // from matching "sign_type". sign is still empty here, so it is removed and added
                // again after signing.
                if (mch[ls_key] == null
                    || mch[ls_key].ToString() == string.Empty
                    || ("," + ls_mod + ",").ToLower().IndexOf("," + ls_key.ToLower() + ",") < 0
                    )
                {
                    mch.Remove(ls_key);
                    continue;
                }
                if (ls_key == "sign")
                    continue;
                else if (ls_key == "goods_detail")
                    ls_str += ls_key + "=" + g.xjson.to_string(mch[ls_key]) + "&";
                else
                    ls_str += ls_key + "=" + mch[ls_key].ToString() + "&";
            }
            // Drops the trailing ampersand left by the last pair.
            ls_str = ls_str.Substring(0, ls_str.Length - 1);

            ls_sign = GenerateSign(ls_str, AppSecret, "", "SHA256");
            // sign is added after signing, so it is sent in the XML but is not part of the signed
            // text.
            mch["sign"] = ls_sign;
            ls_str = string.Empty;
            // Each remaining field becomes one CDATA element per line inside <xml>; only
            // goods_detail would be written as JSON.
            foreach (KeyValuePair<string, object> ls_where in mch)
            {
                if (ls_where.Key == "goods_detail")
                    ls_str += "<" + ls_where.Key + ">"
                         + "<![CDATA[" + g.xjson.to_string(ls_where.Value) + "]]>"
                         + "</" + ls_where.Key + ">\r\n"
                         ;
                else
                    ls_str += "<" + ls_where.Key + ">"
                         + "<![CDATA[" + ls_where.Value.ToString() + "]]>"
                         + "</" + ls_where.Key + ">\r\n"
                         ;
            }
            ls_str = "<xml>\r\n" + ls_str + "</xml>";
            ls_dataurl = "https://api-nxy.grgbanking.com/pay/gateway";

            // Exchanges are logged under ResultFiles in one folder per day, with one file per
            // request named by order number and ticks.
            ls_fdateString = NoName.ApplicationPath + @"\ResultFiles\"
                + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!Directory.Exists(ls_fdateString))
                Directory.CreateDirectory(ls_fdateString);
            xdic resObj = null;
            try
            {
                ldt_strat = DateTime.Now;
                ls_fileName = ls_fdateString + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                // Posts the XML body; ls_result holds the raw reply text.
                ls_result = n_httpobject.GetWebMethodResult(ls_dataurl, ls_method, null, ls_str);
            }
            catch (Exception ex)
            {
                // The exception text becomes the logged result. Only an unresolved host during
                // createandpay becomes a built DNSERROR reply, which is mapped to FAIL below; any
                // other error is rethrown once the finally block has logged it.
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                if (ls_func == "createandpay"
                    && (ex.Message.IndexOf("未能解析此远程名称") >= 0
                        || ex.Message.IndexOf("The remote name could not be resolve") >= 0)
                    )
                {
                    resObj = new xdic();
                    resObj["code"] = "DNS Error!";
                    resObj["status"] = "DNSERROR";
                    resObj["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // Logging errors are swallowed, so they cannot change the payment result. The log
                // holds the input as modified above, the XML sent, the reply and the start and end
                // times.
                try
                {
                    File.WriteAllText(ls_fileName,
                        ls_dataurl + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n"
                        , Encoding.Default
                        );
                    File.AppendAllText(ls_fileName,
                        ls_str + "\r\n\r\n"
                        + "start:" + ldt_strat.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n"
                        + ls_result + "\r\n\r\n"
                        + "end:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        , Encoding.Default
                        );
                }
                catch { }
            }
            if (resObj == null)
            {
                // Turns the flat XML reply into JSON text by string replacement. Double quotes in
                // values are first changed to apostrophes, so they cannot end a JSON string.
                // Example: <xml><status><![CDATA[0]]></status>\n</xml> becomes
                // "status":"0","aaastatus":"", with a placeholder pair left by the closing tag.
                ls_result = ls_result
                        .Replace("<xml>", "")
                        .Replace("</xml>", "")
                        .Replace("\"", "'")
                        .Replace("><![CDATA[", "\":\"")
                        .Replace("]]></", "\",\"aaa")
                        .Replace("<", "\"")
                        .Replace(">", "\":\"\",")
                        .Replace("\r\n", "")
                        .Replace("\n", "")
                        ;
                // Cuts the trailing comma and wraps the pairs, giving
                // {"status":"0","aaastatus":""} for the example above.
                ls_result = "{" + ls_result.Substring(0, ls_result.Length - 1) + "}";
                ForestJson.SetItem(js, "SaleMoney", ls_total);
                resObj = g.xjson.to_object(ls_result) as xdic;
                // Nested reply fields are dropped; the aaa-prefixed keys are the placeholders left
                // by closing tags and are removed next.
                resObj.Remove("fund_bill_list");
                resObj.Remove("unionpay_discount");
                resObj.Remove("promotion_detail");
                List<string> al = resObj.Keys.ToList().FindAll(row => row.StartsWith("aaa"));
                foreach (string ls_key in al)
                {
                    resObj.Remove(ls_key);
                }
            }
            // status 0 means the gateway handled the request, and result_code is checked next. Any
            // other status fails and skips that check, unless need_query is Y. DNSERROR also goes
            // on to the check and fails there.
            ls_tmp = resObj.GetString("status");
            bool lb_check = true;
            // Status starts at 01 and is raised to 00 only on success.
            resObj["Status"] = "01";
            switch (ls_tmp)
            {
                case "0":
                    ls_tmp = "OK";
                    resObj["Status"] = "00";
                    resObj["order_status"] = "SUCCESS";
                    resObj["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "DNSERROR":
                    ls_tmp = "FAIL";
                    resObj["code"] = "FAIL";
                    resObj["order_status"] = "FAIL";
                    resObj["order_status"] = "ORDER_FAIL";
                    resObj["trade_status"] = "ORDER_FAIL";
                    resObj["result_code"] = "ORDER_FAIL";
                    resObj["result_message"] = "支付服务器无法访问!";
                    resObj["subMsg"] = "支付服务器无法访问!";
                    break;
                case "100":
                case "200":
                case "201":
                case "300":
                default:
                    ls_tmp = "FAIL";
                    resObj["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    resObj["trade_status"] = "ORDER_FAIL";
                    if (resObj.GetString("need_query") != "Y")
                        lb_check = false;
                    break;
            }
            if (lb_check)
            {
                // need_query Y forces result_code 1, which waits unless err_code reports that the
                // order does not exist.
                if (resObj.GetString("need_query") == "Y")
                    resObj["result_code"] = "1";
                ls_tmp = resObj.GetString("result_code");
                switch (ls_tmp)
                {
                    case "0":
                        // With result_code 0, trade_state decides the outcome. NOTPAY and PAYERROR
                        // fail, and revoked, closed, refunded or reversed orders are closed.
                        // SUCCESS, or an empty state with pay_result 0, succeeds; anything else
                        // waits.
                        ls_tmp = resObj.GetString("trade_state");
                        if (ls_tmp == "NOTPAY" || ls_tmp == "PAYERROR")
                        {
                            ls_tmp = "FAIL";
                            resObj["code"] = "FAIL";
                            resObj["order_status"] = "FAIL";
                            resObj["order_status"] = "ORDER_FAIL";
                            resObj["trade_status"] = "ORDER_FAIL";
                            resObj["result_message"] = "订单支付失败";
                            break;
                        }
                        else if (ls_tmp == "REVOKED" || ls_tmp == "CLOSED" || ls_tmp == "REFUND" || ls_tmp == "REVERSE")
                        {
                            ls_tmp = "FAIL";
                            resObj["code"] = "FAIL";
                            resObj["order_status"] = "FAIL";
                            resObj["order_status"] = "ORDER_FAIL";
                            resObj["trade_status"] = "TRADE_CLOSED";
                            resObj["result_message"] = "订单已撤销";
                            break;
                        }
                        else if (ls_tmp == "SUCCESS")
                        {
                            ls_tmp = "OK";
                            resObj["Status"] = "00";
                            resObj["order_status"] = "SUCCESS";
                            resObj["trade_status"] = "TRADE_SUCCESS";
                            // Success reports ls_total in total_amount and SaleMoney, not the
                            // amount in the reply.
                            resObj["total_amount"] = ls_total;
                            resObj["SaleMoney"] = ls_total;
                        }
                        else if (ls_tmp == string.Empty && resObj.GetString("pay_result") == "0")
                        {
                            ls_tmp = "OK";
                            resObj["Status"] = "00";
                            resObj["order_status"] = "SUCCESS";
                            resObj["trade_status"] = "TRADE_SUCCESS";
                            resObj["total_amount"] = ls_total;
                            resObj["SaleMoney"] = ls_total;
                        }
                        else
                        {
                            ls_tmp = "WAIT";
                            resObj["order_status"] = "TRADE_SUCCESS";
                            resObj["trade_status"] = "WAIT_BUYER_PAY";
                            break;
                        }
                        // A success whose reply has no numeric total_fee is downgraded to WAIT.
                        ls_tmp = resObj.GetString("total_fee");
                        if (ls_tmp == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_tmp))
                        {
                            ls_tmp = "WAIT";
                            resObj["order_status"] = "TRADE_SUCCESS";
                            resObj["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    case "1":
                        // err_code is compared without case after trimming. USERPAYING, an empty
                        // or Y need_query, or an err_msg saying the trade state is unknown all
                        // lead to WAIT.
                        ls_tmp = ForestJson.GetItem(resObj, "err_code");
                        if (ls_tmp.ToLower().Trim() == "order not exists")
                        {
                            ls_tmp = "FAIL";
                            resObj["code"] = "FAIL";
                            resObj["order_status"] = "FAIL";
                            resObj["order_status"] = "ORDER_FAIL";
                            resObj["trade_status"] = "TRADE_CLOSED";
                            resObj["result_message"] = "订单已撤销";
                            break;
                        }
                        else if (ls_tmp.ToUpper() == "USERPAYING"
                            || resObj.GetString("need_query") == "Y"
                            || resObj.GetString("need_query") == ""
                            || resObj.GetString("err_msg").IndexOf("交易状态未明") >= 0
                            )
                        {
                            ls_tmp = "WAIT";
                            resObj["order_status"] = "TRADE_SUCCESS";
                            resObj["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        else
                        {
                            ls_tmp = "FAIL";
                            resObj["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            resObj["trade_status"] = "ORDER_FAIL";
                            resObj["sub_msg"] = resObj["err_msg"];
                        }
                        break;
                    default:
                        // Any other result_code fails and copies err_msg to sub_msg; this includes
                        // the ORDER_FAIL set for DNSERROR.
                        ls_tmp = "FAIL";
                        resObj["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        resObj["trade_status"] = "ORDER_FAIL";
                        resObj["sub_msg"] = resObj["err_msg"];
                        break;
                }
            }
            // retcode carries the final OK, WAIT or FAIL; Message carries the gateway's err_msg.
            resObj["retcode"] = ls_tmp;
            ls_errmsg = resObj.GetString("err_msg");
            resObj["Message"] = ls_errmsg;
            if (ls_func == "cancel")
            {
                // A reverse the gateway took (result_code 0) names no trade state.
                if (ls_tmp == "OK" || ls_tmp == "WAIT" && resObj.GetString("result_code") == "0")
                {
                    resObj["code"] = "SUCCESS";
                    // Status 09 marks a cancelled order; any other cancel outcome keeps the Status
                    // set above.
                    resObj["Status"] = "09";
                    resObj["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_tmp == "OK")
                    resObj["SaleMoney"] = ls_total;
            }
            return resObj;
        }
        /// <summary>
        /// Queries reuse OnlinePay with billid as the order number; return_query asks for the
        /// refund's state.
        /// </summary>
        public override Object GetOnlinePayResult(xdic js)
        {
            // order_sn is overwritten with billid, so OnlinePay checks billid against the
            // 20-character limit.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }
        /// <summary>
        /// Reverses an order by its billid through the cancel Func; the result gets Status 09 when
        /// the gateway accepted the reverse.
        /// </summary>
        public override Object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }
        /// <summary>
        /// Gives FAIL on the first line, then Status:01 and the exception message, for example
        /// FAIL\nStatus:01,Message:timeout.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_retstr = string.Empty;
            ls_retstr = "FAIL\n";
            ls_retstr += string.Format("Status:01,Message:{0}", ex.Message);
            return ls_retstr;
        }
        /// <summary>
        /// Signing key decoded on the first GenerateSign call and reused afterwards, so key text
        /// passed in later calls has no effect on this instance.
        /// </summary>
        private RSACryptoServiceProvider privateKey1 = null;
        /// <summary>
        /// Signs the UTF-8 bytes of ls_data with SHA-256 and the RSA key decoded from as_apb_nonce,
        /// returning base64 text. OnlinePay passes the sorted key=value string and AppSecret.
        /// </summary>
        public override string GenerateSign(string ls_data
                    , string as_apb_nonce, string as_pwd = "", string as_type = ""
                    )
        {
            string ls_sign = string.Empty;
            string signStr = string.Empty;
            //获取私钥
            if (privateKey1 == null)
            {
                privateKey1 = DecodePemPrivateKey(as_apb_nonce);
            }
            //要签名的字符串
            byte[] data = Encoding.UTF8.GetBytes(ls_data);
            byte[] signByte = privateKey1.SignData(data, "SHA256");
            signStr = Convert.ToBase64String(signByte);
            return signStr;
        }
    }
}
