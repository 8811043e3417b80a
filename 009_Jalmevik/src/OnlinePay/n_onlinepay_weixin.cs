/*
 * Runs scan-to-pay calls: OnlinePay turns a POS request dictionary into a signed XML call to a
 * payment gateway. It maps the reply into the fields the caller reads: Status, order_status,
 * trade_status, retcode and Message. It fills defaults and the order number on the incoming
 * dictionary, keeps only the parameters the chosen function needs, signs them with AppSecrect and
 * logs each exchange to a dated file. Requests whose payment is the card-coupon type go to
 * WkqOnlinePay instead, which checks and consumes a coupon code over a JSON API using a token
 * cached across calls in access_token and token_expires. GetOnlinePayResult rewrites a request
 * into a query before routing coupons there, and WeixinVipKT forwards a request to a fixed service
 * after checking its required fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;
using static g.xdic_ext;
using xdic = g.xdic;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Overrides the n_onlinepay entry points; the properties below hold per-instance configuration
    /// and the coupon token cache, so one instance serves many calls.
    /// </summary>
    public class n_onlinepay_weixin : n_onlinepay
    {
        /// <summary>
        /// Cached coupon API token. WkqOnlinePay fetches a new one when this is null or empty or
        /// token_expires has passed, so every coupon call on the same instance shares it.
        /// </summary>
        public string access_token { get; set; }
        /// <summary>
        /// Starts at DateTime.MinValue, so the first coupon call on an instance always fetches a
        /// token. It is then set from the expire_at field of the token response.
        /// </summary>
        public DateTime token_expires { get; set; } = DateTime.MinValue;
        public string AppID { get; set; }
        public string AgentID { get; set; }
        /// <summary>
        /// Sent as mch_id in every gateway request, so it is part of the signed string.
        /// </summary>
        public string mch_id { get; set; }
        /// <summary>
        /// Key handed to GenerateSign when the filtered gateway parameters are signed.
        /// </summary>
        public string AppSecrect { get; set; }
        /// <summary>
        /// Body text of the payment. When it is null or empty, a fixed default is used; either way
        /// the text is also copied into the request's subject entry.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Picks the function from Func, or from PayType when Func is empty, and handles
        /// createandpay, query, cancel or return. It returns the mapped result dictionary.
        /// Exceptions are rethrown, except a name-resolution failure during createandpay.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string s_servicetype = string.Empty;
            string sn_return = string.Empty;
            string s_url = string.Empty;
            string s_keys = string.Empty;
            string s_billid = string.Empty;
            string s_method = "POST";
            string s_field = string.Empty;
            string s_result = string.Empty;
            string s_subject = string.Empty;
            string s_status = string.Empty;

            string s_sign = string.Empty;
            string ls_sum_pay = string.Empty;

            double ln_amount = 0;
            string s_organ = string.Empty;
            string ls_result_code = string.Empty;
            string ls_money = string.Empty;
            string ls_pay_type = string.Empty;
            string s_func = string.Empty;
            string ls_path = string.Empty;
            string ls_scan_pay_no = string.Empty;
            // Card-coupon payments skip the gateway entirely and return WkqOnlinePay's result.
            if (js.GetString("payment") == "微卡券")
            {
                return WkqOnlinePay(js);
            }
            s_subject = Subject == null ? string.Empty : Subject;
            if (s_subject == string.Empty) s_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", s_subject);
            string s_key1 = "nonce_str";
            string ls_guid = base_function.GenerateGUID().Replace("-", "");
            DateTime dt = DateTime.Now;

            // Stored on the request only; the nonce that is actually signed and sent is a separate
            // lowercase GUID set further down. Taking 32 characters of GUID plus tick count keeps
            // only the hyphen-free GUID part when that has the usual 32 hex digits.
            ForestJson.SetItem(js, s_key1, (ls_guid + dt.Ticks.ToString()).Substring(0, 32));
            // ls_sum_pay prefers SaleMoney and falls back to sum_pay when SaleMoney is empty or
            // not numeric. It is written back to SaleMoney once a reply is parsed and reported as
            // the paid amount on success.
            ls_sum_pay = ForestJson.GetItem(js, "SaleMoney");
            if (ls_sum_pay == string.Empty || !base_function.IsNumber(ls_sum_pay))
            {
                ls_sum_pay = ForestJson.GetItem(js, "sum_pay");
            }
            s_billid = ForestJson.GetItem(js, "order_sn");
            // An order_sn longer than 20 characters is rejected. An empty one is replaced by
            // billid, which is also copied back into order_sn.
            if (s_billid.Length > 20)
            {
                throw new Exception("订单号长度超长!");
            }
            if (s_billid == string.Empty)
            {
                s_billid = ForestJson.GetItem(js, "billid");
                js["order_sn"] = s_billid;
            }

            s_func = ForestJson.GetItem(js, "Func");
            if (s_func == string.Empty) s_func = ForestJson.GetItem(js, "PayType");

            // cur_pay, the amount charged, is filled only when missing. It tries total_fee,
            // SaleMoney, pay_total and Total in that order, stopping at the first non-empty value.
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
            // A createandpay whose order number is under 10 characters gets a generated
            // 20-character one. The tick count (18 digits for present-day dates) is prefixed by
            // the first 20-minus-its-length characters of a yyyyMMddHHmmssfff timestamp, so an
            // 18-digit count gets a 2-character prefix.
            if (s_billid.Length < 10 && s_func == "createandpay")
            {
                dt = DateTime.Now;
                s_billid = dt.Ticks.ToString();
                dt = DateTime.Now;
                ls_result_code = dt.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - s_billid.Length);
                s_billid = ls_result_code + s_billid;
                ForestJson.SetItem(js, "order_sn", s_billid);
            }

            // organ comes from the request, else from Options Main/Organ (written back), else it
            // defaults to 0000. It is later sent as op_shop_id.
            s_organ = ForestJson.GetItem(js, "organ");
            if (s_organ == string.Empty && Options != null) { s_organ = Options.GetString("Main", "Organ"); ForestJson.SetItem(js, "organ", s_organ); }
            if (s_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            // The first two characters of the scanned code choose a pay-type label and, for some
            // prefixes, a bankType on the request. Other prefixes change nothing. A non-empty code
            // must have at least two characters for Substring to succeed.
            ls_scan_pay_no = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_scan_pay_no != string.Empty)
            {
                switch (ls_scan_pay_no.Substring(0, 2))
                {
                    case "28":
                        ls_pay_type = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_pay_type = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        ls_pay_type = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        ls_pay_type = "银联云闪付";
                        break;
                    case "01":
                        ls_pay_type = "数币";
                        break;
                    case "JD":
                        ls_pay_type = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        ls_pay_type = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // Sets s_keys, the whitelist of parameters kept for the function, together with the
            // gateway service name.
            switch (s_func)
            {
                case "createandpay":
                    ls_money = ForestJson.GetItem(js, "cur_pay");
                    // createandpay requires a numeric, positive cur_pay, and the amount is also
                    // copied to Total on the request.
                    if (ls_money == string.Empty || !base_function.IsNumber(ls_money))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ln_amount = double.Parse(ls_money);
                    if (ln_amount <= 0) throw new Exception("收银金额错误！");
                    ls_money = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_money)) js["Total"] = ls_money;
                    s_servicetype = "unified.trade.micropay";
                    // Only these names survive the filter below; every other entry built into
                    // js_param is dropped before signing and sending.
                    s_keys = "service,version,charset,mch_create_ip,appid,mch_id,device_info,nonce_str,sign,sign_type,body,detail,attach,out_trade_no,total_fee,fee_type,spbill_create_ip,goods_tag,limit_pay,time_start,time_expire,receipt,auth_code,scene_info";
                    s_url = "https://api.mch.weixin.qq.com/pay/micropay";
                    break;
                // query and cancel carry no amount, so ln_amount stays 0. total_fee is built as 0
                // but dropped, because neither key list contains it.
                case "query":
                    s_keys = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,nonce_str,sign";
                    s_servicetype = "unified.trade.query";
                    break;
                case "cancel":
                    s_keys = "service,version,charset,sign_type,mch_id,out_trade_no,nonce_str,sign";
                    s_servicetype = "unified.micropay.reverse";
                    break;
                case "return":
                    // The whole amount (cur_pay) is refunded, under the order's own number.
                    ln_amount = double.Parse(ForestJson.GetItem(js, "cur_pay"));
                    s_keys = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,total_fee,refund_fee,op_user_id,refund_channel,nonce_str,sign";
                    s_servicetype = "unified.trade.refund";
                    break;
                default:
                    break;
            }
            // Every field that any function might need is set here. The whitelist in s_keys then
            // decides which ones remain for the chosen function.
            xdic js_param = new xdic();
            js_param["service"] = s_servicetype;
            js_param["version"] = "2.0";
            js_param["charset"] = "UTF-8";
            js_param["sign_type"] = "MD5";
            js_param["mch_id"] = mch_id;
            js_param["out_trade_no"] = s_billid;
            js_param["device_info"] = js["posid"];
            js_param["body"] = s_subject;
            js_param["goods_detail"] = null;
            js_param["hb_fq_num"] = "";
            js_param["hb_fq_seller_percent"] = "";
            js_param["profit_sharing"] = "";
            js_param["sub_appid\u00A0"] = "";
            js_param["attach"] = "";
            js_param["need_receipt"] = "false";
            // The gateway takes amounts in integer cents, so 12.34 becomes 1234. Math.Round uses
            // banker's rounding, so a product landing exactly on .5 goes to the even integer.
            js_param["total_fee"] = (int)Math.Round(ln_amount * 100);
            js_param["refund_fee"] = js_param["total_fee"];
            js_param["out_refund_no"] = s_billid;
            js_param["mch_create_ip"] = "255.255.255.255";
            js_param["auth_code"] = ForestJson.GetItem(js, "ScanPayNo");
            js_param["device_location"] = "";
            // time_start and time_expire give the payment a two-minute window, in local time
            // formatted yyyyMMddHHmmss.
            js_param["time_start"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            js_param["time_expire"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            js_param["op_user_id"] = js["receid"];
            js_param["op_shop_id"] = js["organ"];
            js_param["op_device_id"] = "";
            js_param["goods_tag"] = "";
            js_param["nonce_str"] = "";
            js_param["sign"] = "";
            js_param["notify_url"] = @"\";
            js_param["goods_tag"] = "";
            js_param["product_id"] = "";
            // This nonce overwrites the empty placeholder above and is the one signed and sent.
            js_param["nonce_str"] = base_function.GenerateGUID().Replace("-", "").ToLower();
            js_param["limit_credit_pay"] = 0;

            // Keys are sorted before the sign string is built. Entries with null or empty values,
            // or not named in s_keys, are removed from js_param itself, so the XML body carries
            // only the signed fields plus sign. The empty sign placeholder is removed here and
            // added back after signing.
            var keys = js_param.Keys.ToList();
            keys.Sort();
            foreach (var ls_key in keys)
            {
                // The whitelist is wrapped in commas and compared in lower case, so a key matches
                // only as a whole item, whatever its case.
                if (js_param[ls_key] == null || js_param[ls_key].ToString() == string.Empty || ("," + s_keys + ",").ToLower().IndexOf("," + ls_key.ToLower() + ",") < 0)
                {
                    js_param.Remove(ls_key);
                    continue;
                }
                if (ls_key == "sign") continue;
                if (ls_key == "goods_detail")
                {
                    s_field += ls_key + "=" + xjson.to_string(js_param[ls_key]) + "&";
                }
                else
                {
                    s_field += ls_key + "=" + js_param[ls_key].ToString() + "&";
                }
            }
            // Drops the trailing &, giving a string such as mch_id=M&nonce_str=N&out_trade_no=O.
            // If no parameter survived, as with an unrecognised Func whose whitelist is empty, the
            // string is empty and this call throws.
            s_field = s_field.Substring(0, s_field.Length - 1);
            s_sign = GenerateSign(s_field, AppSecrect, "", "");
            js_param["sign"] = s_sign;

            // The body is rebuilt from the filtered, signed js_param: each value goes in a CDATA
            // element inside one xml root element.
            s_field = string.Empty;
            foreach (var item in js_param)
            {
                if (item.Key == "goods_detail")
                {
                    s_field += "<" + item.Key + "><![CDATA[" + xjson.to_string(item.Value) + "]]></" + item.Key + ">\r\n";
                }
                else
                {
                    s_field += "<" + item.Key + "><![CDATA[" + item.Value.ToString() + "]]></" + item.Key + ">\r\n";
                }
            }
            s_field = "<xml>\r\n" + s_field + "</xml>";
            s_url = "https://pay.swiftpass.cn/pay/gateway";

            // Each call writes one log file in a per-day folder under ResultFiles, named by order
            // number and tick count. It holds the URL, request dictionary, XML body and reply; any
            // failure to write it is ignored.
            ls_path = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            xdic js_result = null;
            try
            {
                ls_path = ls_path + s_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                s_result = n_httpobject.GetWebMethodResult(s_url, s_method, null, s_field);
                try { File.WriteAllText(ls_path, s_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + s_field + "\r\n\r\n" + s_result, Encoding.Default); } catch { }
            }
            catch (Exception e)
            {
                try { File.WriteAllText(ls_path, s_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + s_field + "\r\n\r\n" + s_result + "\r\n\r\n\r\n" + e.Message + "\r\n\r\n\r\n" + e.StackTrace, Encoding.Default); } catch { }
                // Only for createandpay, a name-resolution failure (matched by its English or
                // Chinese message) becomes a synthetic result with status DNSERROR instead of an
                // exception. That result is mapped to a failure further down.
                if (s_func == "createandpay" && (e.Message.IndexOf("未能解析此远程名称") >= 0 || e.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    js_result = new xdic();
                    js_result["code"] = "DNS Error!";
                    js_result["status"] = "DNSERROR";
                    js_result["err_msg"] = e.Message.Replace("'", "");
                }
                else
                {
                    throw e;
                }
            }
            if (js_result == null)
            {
                // Turns the reply XML into JSON by text substitution, which relies on every value
                // sitting in CDATA. <status><![CDATA[0]]></status> becomes
                // "status":"0","aaastatus":"", so each closing tag yields an extra aaa-prefixed
                // key with an empty value. Double quotes inside values become single quotes first,
                // so they cannot end a JSON string.
                s_result = s_result.Replace("<xml>", "").Replace("</xml>", "").Replace("\"", "'").Replace("><![CDATA[", "\":\"").Replace("]]></", "\",\"aaa").Replace("<", "\"").Replace(">", "\":\"\",").Replace("\r\n", "").Replace("\n", "");
                // Cuts the trailing comma and adds braces, e.g.
                // {"status":"0","aaastatus":"","result_code":"0","aaaresult_code":""}.
                s_result = "{" + s_result.Substring(0, s_result.Length - 1) + "}";
                ForestJson.SetItem(js, "SaleMoney", ls_sum_pay);
                js_result = xjson.to_object(s_result) as xdic;
                // These named fields are dropped, and then so is every aaa key left over from a
                // closing tag.
                js_result.Remove("fund_bill_list");
                js_result.Remove("unionpay_discount");
                js_result.Remove("promotion_detail");
                var ls_temp = js_result.Keys.ToList().FindAll(row => row.StartsWith("aaa"));
                foreach (var item in ls_temp)
                {
                    js_result.Remove(item);
                }
            }

            // The gateway's status is checked first: 0 moves on to the result_code check, while
            // DNSERROR and anything else fail. Status defaults to 01 and is set to 00 when status
            // is 0, and again when trade_state is SUCCESS.
            s_status = js_result.GetString("status");
            js_result["Status"] = "01";
            bool lb_check = true;
            switch (s_status)
            {
                case "0":
                    s_status = "OK";
                    js_result["Status"] = "00";
                    js_result["order_status"] = "SUCCESS";
                    js_result["trade_status"] = "TRADE_SUCCESS";
                    break;
                // DNSERROR leaves lb_check true. Its result_code of ORDER_FAIL then reaches the
                // default branch of the result_code switch, which also copies err_msg into
                // sub_msg.
                case "DNSERROR":
                    s_status = "FAIL";
                    js_result["code"] = "FAIL";
                    js_result["order_status"] = "FAIL";
                    js_result["order_status"] = "ORDER_FAIL";
                    js_result["trade_status"] = "ORDER_FAIL";
                    js_result["result_code"] = "ORDER_FAIL";
                    js_result["result_message"] = "支付服务器无法访问!";
                    js_result["subMsg"] = "支付服务器无法访问!";
                    break;
                default:
                    s_status = "FAIL";
                    js_result["order_status"] = (s_func == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    js_result["trade_status"] = "ORDER_FAIL";
                    lb_check = false;
                    break;
            }

            // Second check, on result_code, made only for replies that did not fall into the
            // default branch above.
            if (lb_check)//状态码
            {

                // need_query Y forces result_code to 1. The 1 branch below then reports WAIT,
                // unless err_code says the order does not exist.
                if (js_result.GetString("need_query") == "Y") js_result["result_code"] = "1";
                s_status = js_result.GetString("result_code");//业务结果
                switch (s_status)
                {
                    case "0":
                        // trade_state decides the outcome: NOTPAY or PAYERROR fail, the revoked,
                        // closed, refund and reverse states fail as TRADE_CLOSED, and SUCCESS is
                        // OK. Any other value, including a missing one, is WAIT.
                        s_status = js_result.GetString("trade_state");
                        if (s_status == "NOTPAY" || s_status == "PAYERROR")
                        {
                            s_status = "FAIL";
                            js_result["code"] = "FAIL";
                            js_result["order_status"] = "FAIL";
                            js_result["order_status"] = "ORDER_FAIL";
                            js_result["trade_status"] = "ORDER_FAIL";
                            js_result["result_message"] = "订单支付失败";
                            break;
                        }
                        if (s_status == "REVOKED" || s_status == "CLOSED" || s_status == "REFUND" || s_status == "REVERSE")
                        {
                            s_status = "FAIL";
                            js_result["code"] = "FAIL";
                            js_result["order_status"] = "FAIL";
                            js_result["order_status"] = "ORDER_FAIL";
                            js_result["trade_status"] = "TRADE_CLOSED";
                            js_result["result_message"] = "订单已撤销";
                            break;
                        }
                        else if (s_status == "SUCCESS")
                        {
                            s_status = "OK";
                            js_result["Status"] = "00";
                            js_result["order_status"] = "SUCCESS";
                            js_result["trade_status"] = "TRADE_SUCCESS";
                            js_result["total_amount"] = ls_sum_pay;
                            js_result["SaleMoney"] = ls_sum_pay;
                        }
                        else
                        {
                            s_status = "WAIT";
                            js_result["order_status"] = "TRADE_SUCCESS";
                            js_result["trade_status"] = "WAIT_BUYER_PAY";
                            break;
                        }

                        // A SUCCESS whose reply lacks a numeric total_fee is downgraded to WAIT.
                        s_status = js_result.GetString("total_fee");
                        if (s_status == string.Empty || !base_function.IsNumber(s_status))
                        {
                            s_status = "WAIT";
                            js_result["order_status"] = "TRADE_SUCCESS";
                            js_result["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    case "1":
                        // For result_code 1, an err_code of order not exists (any case, trimmed)
                        // fails as closed. USERPAYING, need_query Y or missing, or an err_msg
                        // containing the unknown-state text give WAIT. Anything else fails.
                        s_status = ForestJson.GetItem(js_result, "err_code");
                        if (s_status.ToLower().Trim() == "order not exists")
                        {
                            s_status = "FAIL";
                            js_result["code"] = "FAIL";
                            js_result["order_status"] = "FAIL";
                            js_result["order_status"] = "ORDER_FAIL";
                            js_result["trade_status"] = "TRADE_CLOSED";
                            js_result["result_message"] = "订单已撤销";
                            break;
                        }

                        if (s_status.ToUpper() == "USERPAYING" || js_result.GetString("need_query") == "Y" || js_result.GetString("need_query") == "" || js_result.GetString("err_msg").IndexOf("交易状态未明") >= 0)
                        {
                            s_status = "WAIT";
                            js_result["order_status"] = "TRADE_SUCCESS";
                            js_result["trade_status"] = "WAIT_BUYER_PAY";
                            break;
                        }
                        else
                        {
                            s_status = "FAIL";
                            js_result["order_status"] = (s_func == "createandpay") ? "ORDER_FAIL" : "FAIL";
                            js_result["trade_status"] = "ORDER_FAIL";
                            js_result["sub_msg"] = js_result["err_msg"];
                            break;
                        }
                    default:
                        s_status = "FAIL";
                        js_result["order_status"] = (s_func == "createandpay") ? "ORDER_FAIL" : "FAIL";
                        js_result["trade_status"] = "ORDER_FAIL";
                        js_result["sub_msg"] = js_result["err_msg"];
                        break;
                }

            }

            // retcode carries the final OK, WAIT or FAIL, and Message carries the gateway's
            // err_msg.
            js_result["retcode"] = s_status;
            sn_return = js_result.GetString("err_msg");
            js_result["Message"] = sn_return;

            // A successful cancel is reported with Status 09 and a cancelled message. Any other
            // successful call gets SaleMoney set to the amount read at the start.
            if (s_func == "cancel")
            {
                if (s_status == "OK")
                {
                    js_result["Status"] = "09";
                    js_result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (s_status == "OK")
                    js_result["SaleMoney"] = ls_sum_pay;
            }
            return js_result;
        }
        /// <summary>
        /// Rewrites the request as a query: Func stays return_query if it was that, otherwise
        /// becomes query, and order_sn is taken from billid. Only card-coupon payments are then
        /// answered; any other payment gets null.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query") ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            if (js.GetString("payment") == "微卡券") return WkqOnlinePay(js);
            return null;
        }
        /// <summary>
        /// Redeems or checks a coupon code. createandpay first reads the code with check_consume
        /// and matches its card type against the wkq_list rules, then consumes it; query only reads
        /// it. The result uses the same status fields as OnlinePay.
        /// </summary>
        public override object WkqOnlinePay(xdic js)
        {
            string s_url = string.Empty;
            string s_req = string.Empty;

            xdic js_ret = new xdic();
            xdic js_param = null;

            string s_func = string.Empty;
            string s_fields = string.Empty;
            string[] temp_fields = null;
            string ls_result = string.Empty;
            string s_path = string.Empty;
            string ls_smallstatus = string.Empty;
            string ls_billid = string.Empty;
            string ls_wkq_type = string.Empty;

            s_func = ForestJson.GetItem(js, "Func");
            if (s_func == string.Empty) s_func = ForestJson.GetItem(js, "PayType");

            // Same per-day log folder as OnlinePay; the file name is added once the order number
            // is settled.
            s_path = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!Directory.Exists(s_path)) Directory.CreateDirectory(s_path);
            ls_billid = ForestJson.GetItem(js, "order_sn");
            if (ls_billid.Length > 20)
            {
                throw new Exception("订单号长度超长!");
            }
            if (ls_billid == string.Empty)
            {
                ls_billid = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_billid;
            }
            // Unlike OnlinePay, any function with an order number under 10 characters gets a
            // generated 20-character one, built the same way from timestamp and tick count.
            if (ls_billid.Length < 10)
            {
                ls_billid = DateTime.Now.Ticks.ToString();
                s_fields = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_billid.Length);
                ls_billid = s_fields + ls_billid;
                ForestJson.SetItem(js, "order_sn", ls_billid);
            }
            // wkq_list must be set, or a failure result is returned at once. It is parsed as a
            // JSON array of rule objects, each found by id and supplying card_money.
            s_fields = wkq_list;
            if (s_fields == null || s_fields == string.Empty)
            {
                System.Console.WriteLine("未正确配置券类型,不允许使用本功能!");
                js_ret["result_message"] = "未正确配置券类型,不允许使用本功能!";
                js_ret["order_status"] = "FAIL";
                js_ret["order_status"] = "ORDER_FAIL";
                js_ret["trade_status"] = "ORDER_FAIL";
                return js_ret;
            }
            IEnumerable<xdic> wkq_list_exp = (xjson.to_object(wkq_list) as object[]).Select(x => x as xdic);
            // Refreshes the shared token when it is empty or expired. The token response briefly
            // occupies js_ret, which is replaced by later replies.
            if (access_token == null || access_token == string.Empty || token_expires < DateTime.Now)
            {
                s_url = Helper.createapiurlv3(wxid, "GetAccessToken", "sign2=" + xapi.md5("+CORPSECRET"));
                s_fields = n_httpobject.GetWebMethodResult(s_url, "POST", null, null);
                js_ret = xjson.to_dic(s_fields);
                token_expires = xapi.unixtime(js_ret.GetInt32("expire_at"));
                access_token = js_ret.GetString("access_token");
            }
            // The coupon code comes from coupon, or from barcode when coupon is empty, and is
            // stored as code because code is the field sent.
            js["code"] = js["coupon"];
            if (js.GetString("code") == string.Empty)
                js["code"] = js["barcode"];
            js_param = new xdic();

            s_path = s_path + ls_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
            switch (s_func)
            {
                // createandpay reads the code first, with check_consume set, and returns a failure
                // result if the code cannot be used or its card type has no rule.
                case "createandpay":
                    s_url = "https://api.weixin.qq.com/card/code/get";
                    s_fields = "code";
                    js_param = new xdic();
                    temp_fields = s_fields.Split(',');
                    foreach (var item in temp_fields)
                    {
                        if (item == string.Empty)
                            continue;
                        js_param[item] = js[item];
                    }
                    js_param["check_consume"] = true;
                    ls_result = xjson.to_string(js_param);
                    try
                    {
                        s_req = n_httpobject.GetWebMethodResult(s_url, "POST", "access_token=" + access_token, ls_result);
                        js_ret = xjson.to_dic(s_req);
                        try { File.WriteAllText(s_path, xjson.to_string(js) + "\r\n\r\n" + ls_result + "\r\n\r\n" + s_req + "\r\n\r\n\r\n", Encoding.Default); } catch { }
                        // can_consume is compared to true without case; anything else, including a
                        // missing field, refuses the coupon with the API's errmsg.
                        if (js_ret.GetString("can_consume").ToLower() != "true")
                        {
                            System.Console.WriteLine("该券不能核销:" + js_ret.GetString("errmsg"));
                            js_ret["result_message"] = "该券不能核销:" + js_ret.GetString("errmsg");
                            js_ret["order_status"] = "FAIL";
                            js_ret["order_status"] = "ORDER_FAIL";
                            js_ret["trade_status"] = "ORDER_FAIL";
                            return js_ret;
                        }
                        // The card_id read here is matched against each wkq_list rule's id; the
                        // same value later selects card_money on success.
                        ls_wkq_type = query(js_ret, "card.card_id") as string;
                        var js_temp = wkq_list_exp.Where(row => row.GetString("id") == ls_wkq_type);
                        if (js_temp == null || js_temp.Count() <= 0)
                        {
                            System.Console.WriteLine("未正确定义券规则!");
                            js_ret["result_message"] = "未正确定义券规则!";
                            js_ret["order_status"] = "FAIL";
                            js_ret["order_status"] = "ORDER_FAIL";
                            js_ret["trade_status"] = "ORDER_FAIL";
                            return js_ret;
                        }
                    }
                    catch (Exception e)
                    {
                        try { File.WriteAllText(s_path, xjson.to_string(js) + "\r\n\r\n" + ls_result + "\r\n\r\n" + s_req + "\r\n\r\n\r\n" + e.Message + "\r\n\r\n\r\n" + e.StackTrace, Encoding.Default); } catch { }
                        // A name-resolution failure in the read step returns a failure result
                        // carrying the message; other errors are rethrown after logging.
                        if (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve"))
                        {
                            js_ret["code"] = "DNS Error!";
                            js_ret["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                            js_ret["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                            js_ret["result_message"] = "订单创建失败:" + e.Message.Replace("'", "");
                            js_ret["order_status"] = "FAIL";
                            js_ret["order_status"] = "ORDER_FAIL";
                            js_ret["trade_status"] = "ORDER_FAIL";
                            return js_ret;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                    // Once the checks pass, the same code is sent to the consume endpoint in the
                    // shared request step below.
                    s_url = "https://api.weixin.qq.com/card/code/consume";
                    s_fields = "code";
                    break;
                case "query":
                    s_url = "https://api.weixin.qq.com/card/code/get";
                    s_fields = "code";
                    break;
                // Any other function sends an empty parameter object and is mapped to failure
                // unless its errcode makes a listed case.
                default:
                    s_fields = string.Empty;
                    break;
            }

            // js_param is rebuilt from s_fields, which holds only code for both handled functions.
            js_param = new xdic();
            foreach (var item in s_fields.Split(','))
            {
                if (item == string.Empty) continue;
                js_param[item] = js[item];
            }
            try
            {
                ls_result = xjson.to_string(js_param);
                s_req = n_httpobject.GetWebMethodResult(s_url, "POST", "access_token=" + access_token, ls_result);
                s_path = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            }
            catch (Exception e)
            {
                try { File.WriteAllText(s_path, xjson.to_string(js) + "\r\n\r\n" + ls_result + "\r\n\r\n" + s_req + "\r\n\r\n\r\n" + e.Message + "\r\n\r\n\r\n" + e.StackTrace, Encoding.Default); } catch { }
                if (s_func == "createandpay" && (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    js_ret["code"] = "DNS Error!";
                    js_ret["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    js_ret["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    js_ret["result_message"] = "订单创建失败:" + e.Message.Replace("'", "");
                    js_ret["order_status"] = "FAIL";
                    js_ret["order_status"] = "ORDER_FAIL";
                    js_ret["trade_status"] = "ORDER_FAIL";
                    return js_ret;
                }
                else
                {
                    throw e;
                }
            }
            // The reply is mapped by function and errcode together: createandpay:0 is a successful
            // consume. query:0 succeeds only when can_consume is not true, so a code still
            // reported as consumable counts as an unpaid order.
            js_ret = xjson.to_dic(s_req);
            ls_smallstatus = s_func + ":" + js_ret.GetString("errcode");
            switch (ls_smallstatus)
            {
                case "createandpay:0":
                    js_ret["code"] = "SUCCESS";
                    js_ret["Status"] = "00";
                    js_ret["order_status"] = "SUCCESS";
                    js_ret["trade_status"] = "TRADE_SUCCESS";
                    js_ret["retcode"] = "OK";
                    js_ret["Message"] = js_ret["errmsg"];
                    js_ret["sub_msg"] = js_ret["errmsg"];
                    break;
                case "query:0":
                    if (js_ret.GetString("can_consume").ToLower() == "true")
                    {
                        js_ret["code"] = "FAIL";
                        js_ret["result_message"] = "订单创建失败:" + js_ret.GetString("errmsg");
                        js_ret["order_status"] = "FAIL";
                        js_ret["order_status"] = "ORDER_FAIL";
                        js_ret["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        js_ret["code"] = "SUCCESS";
                        js_ret["Status"] = "00";
                        js_ret["order_status"] = "SUCCESS";
                        js_ret["trade_status"] = "TRADE_SUCCESS";
                        js_ret["retcode"] = "OK";
                        js_ret["Message"] = js_ret["errmsg"];
                        js_ret["sub_msg"] = js_ret["errmsg"];
                        ls_wkq_type = query(js_ret, "card.card_id") as string;
                    }
                    break;
                default:
                    js_ret["code"] = "FAIL";
                    js_ret["order_status"] = "FAIL";
                    js_ret["order_status"] = s_func == "createandpay" ? "ORDER_FAIL" : "FAIL";

                    js_ret["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // On success, the matching rule's card_money becomes total_amount. For createandpay
            // the card type came from the read step; for query it comes from this reply.
            if (js_ret.GetString("code") == "SUCCESS")
            {
                var js_temp = wkq_list_exp.Where(row => row.GetString("id") == ls_wkq_type);
                if (js_temp.Count() > 0)
                {
                    js_ret["total_amount"] = js_temp.First().GetDecimal("card_money");
                }
            }
            return js_ret;
        }
        /// <summary>
        /// Requires corpid, wxappid, wxappsecret and wvt_verify_file, throwing
        /// ServerWarningException for the first one empty. It defaults VerificationType and
        /// branchid to ALL, then posts the whole dictionary as JSON to a fixed service.
        /// </summary>
        public override object WeixinVipKT(xdic rs)
        {
            string s_url = string.Empty;
            string s_req = string.Empty;
            xdic js_ret;

            string s_mchid = string.Empty;
            s_mchid = rs.GetString("corpid");
            if (s_mchid == string.Empty)
                throw new ServerWarningException("corpid不能为空!");
            if (rs.GetString("wxappid") == string.Empty)
                throw new ServerWarningException("wxappid不能为空!");
            if (rs.GetString("wxappsecret") == string.Empty)
                throw new ServerWarningException("wxappsecret不能为空!");
            if (rs.GetString("wvt_verify_file") == string.Empty)
                throw new ServerWarningException("wvt_verify_file不能为空!");
            if (rs.GetString("VerificationType") == string.Empty)
                rs["VerificationType"] = "顾客姓名验证";
            if (rs.GetString("branchid") == string.Empty)
                rs["branchid"] = "ALL";

            s_url = "http://api2.jalmevik.example:3000/lion/?Action=WeixinVipKT";
            s_req = n_httpobject.GetWebMethodResult(s_url, "POST", null, xjson.to_string(rs));

            js_ret = xjson.to_object(s_req) as xdic;
            // Every request entry is copied onto the reply, overwriting any key the reply already
            // had.
            foreach (var item in rs)
            {
                js_ret[item.Key] = item.Value;
            }
            return js_ret;
        }
        /// <summary>
        /// Builds a template payload in which each field is an object holding value, then
        /// JSON-encodes and URL-encodes it as the data form field. It posts the form to the URL
        /// Helper builds for wxid and returns null.
        /// </summary>
        public object SendTemplateMessage(string wxid, string msgid, xdic data, string detailurl = null)
        {
            string s_url = string.Empty;
            string s_req = string.Empty;
            string ls_data = string.Empty;

            xdic js = new xdic();
            js["first"] = new xdic("value", "aaaaa");
            js["keyword1"] = new xdic("value", 2d);
            js["keyword2"] = new xdic("value", "0001");
            js["keyword3"] = new xdic("value", 100);
            js["keyword4"] = new xdic("value", 200);
            js["remark"] = new xdic("value", "bbbbbbbbbbbbbbb");
            s_url = Helper.createapiurlv3ex(wxid, "SendTemplateMessage", null);
            ls_data = string.Format("mobile={0}&templid={1}&data={2}&url={3}", "13900000000", "OPENTM409299813", n_httpobject.urlencode(xjson.to_string(js)), n_httpobject.urlencode("http://www.jalmevik.example"));
            s_req = n_httpobject.GetWebMethodResult(s_url, "POST", null, ls_data);
            return null;
        }
    }
}
