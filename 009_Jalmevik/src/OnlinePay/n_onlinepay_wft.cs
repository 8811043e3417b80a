/*
 * Sends barcode payment, query, refund, refund-query and reverse requests to a remote payment
 * gateway as signed XML, and turns its XML reply into a status dictionary for the caller.
 * OnlinePay does all the work: it fills in missing fields in the caller's dictionary and picks a
 * service and field list from Func. It then builds, filters, signs, posts and logs the request,
 * and maps the gateway's status codes to Status, order_status, trade_status and retcode.
 * GetOnlinePayResult and OnlinePayCancel only set Func and the order number before calling
 * OnlinePay. GenerateSign signs with MD5 and a shared key, or with RSA SHA-256 using a key that is
 * loaded once and cached in privateKey1.
 */
namespace Jalmevik.OnlinePay
{
    using g;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using Jalmevik;
    using Jalmevik.Forest;

    public class n_onlinepay_wft : n_onlinepay
    {
        /// <summary>
        /// RSA key loaded on the first RSA signing and reused by every later call on this instance,
        /// so changing PfxFile or AppSecret afterwards has no effect on signing.
        /// </summary>
        private RSACryptoServiceProvider privateKey1;

        /// <summary>
        /// Passed to GenerateSign as its key argument; text longer than 100 characters is read
        /// there as a PEM private key, and shorter text as a certificate path.
        /// </summary>
        internal string AppSecret { get; set; }

        /// <summary>
        /// Sent unchanged as the mch_id request field.
        /// </summary>
        internal string mch_id { get; set; }

        /// <summary>
        /// Shared key appended to the MD5 signing string; used only when neither a usable PFX file
        /// nor AppSecret is set.
        /// </summary>
        internal string SecretKey { get; set; }

        public string Subject { get; set; }
        /// <summary>
        /// RSA signing with this certificate is chosen only when PfxFile and Password are both
        /// non-empty and the file exists.
        /// </summary>
        internal string PfxFile { get; set; }
        internal string Password { get; set; }

        /// <summary>
        /// Returns an xdic whose retcode is OK, FAIL or WAIT and whose Status is 00 on success, 09
        /// for a completed cancel and 01 otherwise. It throws for a bad amount or order number and
        /// for network errors other than a name-resolution failure during createandpay.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_time_prefix = string.Empty;
            string ls_endpoint = string.Empty;
            string needslice = string.Empty;
            string ls_cur_pay = string.Empty;
            string ls_method = "POST";
            string data = string.Empty;
            string subject = string.Empty;
            string ls_err_msg = string.Empty;
            string intercode = string.Empty;
            string output = string.Empty;
            string item = string.Empty;
            string sSign_type = "MD5";
            string csale = string.Empty;
            string ls_result = string.Empty;
            string func = string.Empty;
            string organ = string.Empty;
            string c = string.Empty;
            string str24 = string.Empty;
            string totalFee = string.Empty;
            string LogPath = string.Empty;
            xdic dic = null;
            List<string> lst_keys = null;
            decimal ld_cur_pay = 0M;
            // The request body falls back to a fixed default text when Subject is null or empty.
            subject = (Subject == null) ? string.Empty : Subject;
            if (subject == string.Empty)
            {
                subject = "微信支付付款";
            }
            ForestJson.SetItem(js, "subject", subject);
            // Only the first 32 characters are kept. This js value is not sent; the request gets
            // its own nonce_str later.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 0x20));
            // csale keeps the caller's sale amount, taken from SaleMoney or else sum_pay. It is
            // written back to SaleMoney and total_amount on success instead of the gateway's
            // amount.
            csale = ForestJson.GetItem(js, "SaleMoney");
            if ((csale == string.Empty) || !base_function.IsNumber(csale))
            {
                csale = ForestJson.GetItem(js, "sum_pay");
            }
            c = ForestJson.GetItem(js, "order_sn");
            // The length check runs before the billid fallback, so a billid that is taken over is
            // never length-checked.
            if (c.Length > 20)
            {
                throw new Exception("订单号长度超长!");
            }
            if (c == string.Empty)
            {
                c = ForestJson.GetItem(js, "billid");
                js["order_sn"] = c;
            }
            // Func takes precedence over PayType, so wrappers that set Func decide which service
            // runs.
            func = ForestJson.GetItem(js, "Func");
            if (func == string.Empty)
            {
                func = ForestJson.GetItem(js, "PayType");
            }
            // cur_pay is taken from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total.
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
            // When paying, order numbers under 10 characters are replaced with a 20-character one.
            // With an 18-digit tick count, 2 leading characters of the yyyyMMddHHmmssfff timestamp
            // are kept, for 20 in all.
            if (c.Length < 10 && func == "createandpay")
            {
                str24 = DateTime.Now.Ticks.ToString();
                ls_time_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - str24.Length);
                c = ls_time_prefix + str24;
                ForestJson.SetItem(js, "order_sn", c);
            }
            // organ comes from the caller, then from the Main/Organ option, and becomes "0000"
            // when both are empty.
            organ = ForestJson.GetItem(js, "organ");
            if ((organ == string.Empty) && (Options != null))
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty)
            {
                ForestJson.SetItem(js, "organ", "0000");
            }
            // The first two characters of the scanned code select bankType; any other prefix
            // leaves bankType as the caller set it.
            str24 = ForestJson.GetItem(js, "ScanPayNo");
            if (str24 != string.Empty)
            {
                switch (str24.Substring(0, 2))
                {
                    case "28":
                        intercode = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;

                    case "13":
                        intercode = "微信";
                        js["bankType"] = "WX";
                        break;

                    case "91":
                        intercode = "QQ";
                        js["bankType"] = "QQ";
                        break;

                    case "62":
                        intercode = "银联云闪付";
                        break;

                    case "01":
                        intercode = "数币";
                        break;

                    case "JD":
                        intercode = "翼支付";
                        js["bankType"] = "JS";
                        break;

                    case "xx":
                        intercode = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            // needslice is the comma-separated list of fields kept for the chosen service; every
            // other field built below is dropped before signing.
            switch (func)
            {
                case "createandpay":
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if ((ls_cur_pay == string.Empty) || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    // IsNumber has already been checked, so Parse here only rejects zero or
                    // negative amounts in the next step.
                    ld_cur_pay = decimal.Parse(ls_cur_pay);
                    if (ld_cur_pay <= 0M)
                    {
                        throw new Exception("收银金额错误！");
                    }
                    // Total is overwritten with the amount actually being charged.
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_cur_pay))
                    {
                        js["Total"] = ls_cur_pay;
                    }
                    needslice = "service,version,charset,sign_type,mch_id,out_trade_no,device_info,body,goods_detail,hb_fq_num,hb_fq_seller_percent,profit_sharing,sub_appid\x00a0,attach,need_receipt,total_fee,mch_create_ip,auth_code,device_location,time_start,time_expire,op_user_id,op_shop_id,op_device_id,goods_tag,nonce_str,sign";
                    ls_endpoint = "unified.trade.micropay";
                    break;

                case "query":
                    needslice = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,nonce_str,sign";
                    ls_endpoint = "unified.trade.query";
                    break;

                case "return_query":
                    needslice = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,refund_id,nonce_str,sign";
                    ls_endpoint = "unified.trade.refundquery";
                    break;

                case "cancel":
                    needslice = "service,version,charset,sign_type,mch_id,out_trade_no,nonce_str,sign";
                    ls_endpoint = "unified.micropay.reverse";
                    break;

                case "return":
                    // The whole amount (cur_pay) is refunded, under the order's own number.
                    ld_cur_pay = decimal.Parse(ForestJson.GetItem(js, "cur_pay"));
                    needslice = "service,version,charset,sign_type,mch_id,out_trade_no,transaction_id,out_refund_no,total_fee,refund_fee,op_user_id,refund_channel,nonce_str,sign";
                    ls_endpoint = "unified.trade.refund";
                    break;
            }
            // One superset of fields is filled for every service, and the needslice filter below
            // reduces it.
            dic = new xdic();
            dic["service"] = ls_endpoint;
            dic["version"] = "2.0";
            dic["charset"] = "UTF-8";
            dic["sign_type"] = sSign_type;
            dic["mch_id"] = mch_id;
            dic["out_trade_no"] = c;
            // device_info, op_user_id and op_shop_id come from the caller's posid, receid and
            // organ.
            dic["device_info"] = js["posid"];
            dic["body"] = subject;
            dic["goods_detail"] = null;
            dic["hb_fq_num"] = "";
            dic["hb_fq_seller_percent"] = "";
            dic["profit_sharing"] = "";
            dic["sub_appid"] = "";
            dic["attach"] = "";
            dic["need_receipt"] = "false";
            // The amount is sent in whole cents and truncated, so 12.345 becomes 1234. ld_cur_pay is set
            // only by createandpay and return and stays 0 for the other functions.
            dic["total_fee"] = (int)(ld_cur_pay * 100M);
            // The refund amount always equals total_fee, so a return refunds the full cur_pay.
            dic["refund_fee"] = dic["total_fee"];
            dic["out_refund_no"] = c;
            dic["mch_create_ip"] = "255.255.255.255";
            dic["auth_code"] = ForestJson.GetItem(js, "ScanPayNo");
            dic["device_location"] = "";
            dic["time_start"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The payment window lasts two minutes from the local clock.
            dic["time_expire"] = DateTime.Now.AddMinutes(2.0).ToString("yyyyMMddHHmmss");
            dic["op_user_id"] = js["receid"];
            dic["op_shop_id"] = js["organ"];
            dic["op_device_id"] = "";
            dic["goods_tag"] = "";
            dic["nonce_str"] = "";
            dic["sign"] = "";
            // sign_type is switched under exactly the same conditions that make the branches below
            // pick SHA256, so the declared type matches the signature.
            if (!(string.IsNullOrEmpty(PfxFile) || string.IsNullOrEmpty(Password) || !File.Exists(PfxFile)) || !string.IsNullOrEmpty(AppSecret))
            {
                dic["sign_type"] = "RSA_1_256";
            }
            dic["notify_url"] = @"\";
            dic["goods_tag"] = "";
            dic["product_id"] = "";
            // A fresh lower-case nonce replaces the empty placeholder so that it passes the
            // non-empty filter.
            dic["nonce_str"] = base_function.GenerateGUID().Replace("-", "").ToLower();
            dic["limit_credit_pay"] = 0;
            // Keys are copied and sorted first so that entries can be removed from dic inside the
            // loop, and so that the signing string lists fields in key order.
            lst_keys = dic.Keys.ToList<string>();
            lst_keys.Sort();
            data = string.Empty;
            foreach (string ls_key in lst_keys)
            {
                // Both sides are wrapped in commas and lower-cased before matching, so "sign" does
                // not match inside "sign_type". Removed keys also stay out of the XML body.
                if ((dic[ls_key] == null) || (dic[ls_key].ToString() == string.Empty) || (("," + needslice + ",").ToLower().IndexOf("," + ls_key.ToLower() + ",") < 0))
                {
                    dic.Remove(ls_key);
                }
                else if (ls_key != "sign")
                {
                    if (ls_key == "goods_detail")
                    {
                        data = data + ls_key + "=" + xjson.to_string(dic[ls_key]) + "&";
                    }
                    else
                    {
                        data = data + ls_key + "=" + dic[ls_key].ToString() + "&";
                    }
                }
            }
            // Drops the trailing '&', giving for example "body=x&charset=UTF-8&mch_id=...".
            data = data.Substring(0, data.Length - 1);
            if ((!string.IsNullOrEmpty(PfxFile) && !string.IsNullOrEmpty(Password)) && File.Exists(PfxFile))
            {
                item = GenerateSign(data, PfxFile, Password, "SHA256");
            }
            else if (!string.IsNullOrEmpty(AppSecret))
            {
                // AppSecret goes in as the key argument, so GenerateSign decides by its length
                // whether it is PEM text or a certificate path.
                item = GenerateSign(data, AppSecret, Password, "SHA256");
            }
            else
            {
                item = GenerateSign(data, SecretKey, Password, "MD5");
            }
            // The XML is written in dic's own enumeration order, with every value wrapped in
            // CDATA, one element per line.
            dic["sign"] = item;
            data = string.Empty;
            foreach (KeyValuePair<string, object> pair in dic)
            {
                if (pair.Key == "goods_detail")
                {
                    data = data + "<" + pair.Key + "><![CDATA[" + xjson.to_string(pair.Value) + "]]></" + pair.Key + ">\r\n";
                }
                else
                {
                    data = data + "<" + pair.Key + "><![CDATA[" + pair.Value.ToString() + "]]></" + pair.Key + ">\r\n";
                }
            }
            data = "<xml>\r\n" + data + "</xml>";
            ls_endpoint = "https://pay.swiftpass.cn/pay/gateway";
            // Each exchange is logged under ResultFiles in a folder named for the day.
            LogPath = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
            if (!Directory.Exists(LogPath))
            {
                Directory.CreateDirectory(LogPath);
            }
            // From here on, a null dic means the reply must be parsed, and a non-null dic means
            // the DNS fallback built it.
            dic = null;
            try
            {
                // The file name joins the order number and the current ticks so that repeated
                // calls do not overwrite each other.
                LogPath = LogPath + c + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                output = n_httpobject.GetWebMethodResult(ls_endpoint, ls_method, null, data);
            }
            catch (Exception exception)
            {
                output = exception.Message + "\r\n\r\n\r\n" + exception.StackTrace;
                // Only a createandpay whose error text contains the Chinese or English "remote
                // name could not be resolved" message is turned into a DNSERROR result; every
                // other failure is rethrown.
                if ((func != "createandpay") || ((exception.Message.IndexOf("未能解析此远程名称") < 0) && (exception.Message.IndexOf("The remote name could not be resolve") < 0)))
                {
                    throw exception;
                }
                dic = new xdic();
                dic["code"] = "DNS Error!";
                dic["status"] = "DNSERROR";
                // Single quotes are stripped from the message.
                dic["err_msg"] = exception.Message.Replace("'", "");
            }
            finally
            {
                try
                {
                    // The log is written in finally, so it exists even when the error is rethrown.
                    // Write failures are swallowed so they cannot replace the payment result.
                    File.WriteAllText(LogPath, ls_endpoint + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + data + "\r\n\r\n" + output, Encoding.Default);
                }
                catch
                {
                }
            }
            if (dic == null)
            {
                // Flat XML is rewritten into JSON text. "<status><![CDATA[0]]></status>" becomes
                // "\"status\":\"0\",\"aaastatus\":\"\"," because each closing tag turns into a
                // throw-away key prefixed "aaa".
                output = output.Replace("<xml>", "").Replace("</xml>", "").Replace("\"", "'").Replace("><![CDATA[", "\":\"").Replace("]]></", "\",\"aaa").Replace("<", "\"").Replace(">", "\":\"\",").Replace("\r\n", "").Replace("\n", "");
                // Drops the trailing comma and adds braces, for example
                // {"status":"0","aaastatus":""}.
                output = "{" + output.Substring(0, output.Length - 1) + "}";
                ForestJson.SetItem(js, "SaleMoney", csale);
                dic = xjson.to_object(output) as xdic;
                // These nested list fields are discarded.
                dic.Remove("fund_bill_list");
                dic.Remove("unionpay_discount");
                dic.Remove("promotion_detail");
                // The throw-away "aaa" keys left by the closing tags are removed here.
                List<string> lst_helper_keys = (from row in dic.Keys.ToList<string>()
                                      where row.StartsWith("aaa")
                                      select row).ToList<string>();
                foreach (string ls_helper_key in lst_helper_keys)
                {
                    dic.Remove(ls_helper_key);
                }
            }
            // status reports whether the request was handled; result_code is read below for the
            // business result.
            ls_result = dic.GetString("status");
            dic["Status"] = "01";
            // The DNSERROR case leaves checkResult true. Its result_code of ORDER_FAIL then falls
            // into the default branch below and ends as FAIL.
            bool checkResult = true;
            switch (ls_result)
            {
                case "0":
                    ls_result = "OK";
                    dic["Status"] = "00";
                    dic["order_status"] = "SUCCESS";
                    dic["trade_status"] = "TRADE_SUCCESS";
                    break;

                case "DNSERROR":
                    ls_result = "FAIL";
                    dic["code"] = "FAIL";
                    dic["order_status"] = "FAIL";
                    dic["order_status"] = "ORDER_FAIL";
                    dic["trade_status"] = "ORDER_FAIL";
                    dic["result_code"] = "ORDER_FAIL";
                    dic["result_message"] = "支付服务器无法访问!";
                    dic["subMsg"] = "支付服务器无法访问!";
                    break;

                default:
                    ls_result = "FAIL";
                    dic["order_status"] = (func != "createandpay") ? "FAIL" : "ORDER_FAIL";
                    dic["trade_status"] = "ORDER_FAIL";
                    // When status is not 0, the result is examined further only if the gateway
                    // asks for a follow-up query.
                    checkResult = dic.GetString("need_query") == "Y";
                    break;
            }
            if (checkResult)
            {
                dic["Status"] = "01";
                // need_query Y forces result_code to "1", which the next switch maps to WAIT.
                if (dic.GetString("need_query") == "Y")
                {
                    dic["result_code"] = "1";
                }
                bool failed = false;
                ls_result = dic.GetString("result_code");
                switch (ls_result)
                {
                    case "0":
                        // A payment reply may carry no trade_state; in that case pay_result 0 is
                        // treated as paid.
                        ls_result = dic.GetString("trade_state");
                        if ((ls_result == "NOTPAY") || (ls_result == "PAYERROR"))
                        {
                            ls_result = "FAIL";
                            dic["code"] = "FAIL";
                            dic["order_status"] = "FAIL";
                            dic["order_status"] = "ORDER_FAIL";
                            dic["trade_status"] = "ORDER_FAIL";
                            dic["result_message"] = "订单支付失败";
                        }
                        else if ((ls_result == "REVOKED") || (ls_result == "CLOSED") || (ls_result == "REFUND") || (ls_result == "REVERSE"))
                        {
                            ls_result = "FAIL";
                            dic["code"] = "FAIL";
                            dic["order_status"] = "FAIL";
                            dic["order_status"] = "ORDER_FAIL";
                            dic["trade_status"] = "TRADE_CLOSED";
                            dic["result_message"] = "订单已撤销";
                        }
                        else if ((ls_result == "SUCCESS") || ((ls_result == string.Empty) && (dic.GetString("pay_result") == "0")))
                        {
                            ls_result = "OK";
                            dic["Status"] = "00";
                            dic["order_status"] = "SUCCESS";
                            dic["trade_status"] = "TRADE_SUCCESS";
                            dic["total_amount"] = csale;
                            dic["SaleMoney"] = csale;
                            totalFee = dic.GetString("total_fee");
                            // A success reply without a numeric total_fee is downgraded to WAIT.
                            if ((totalFee == string.Empty) || !base_function.IsNumber(totalFee))
                            {
                                ls_result = "WAIT";
                                dic["order_status"] = "TRADE_SUCCESS";
                                dic["trade_status"] = "WAIT_BUYER_PAY";
                            }
                        }
                        else
                        {
                            // Any other trade state, such as USERPAYING, is reported as still in
                            // progress.
                            ls_result = "WAIT";
                            dic["order_status"] = "TRADE_SUCCESS";
                            dic["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;

                    case "1":
                        ls_result = ForestJson.GetItem(dic, "err_code");
                        if (ls_result.ToLower().Trim() == "order not exists")
                        {
                            ls_result = "FAIL";
                            dic["code"] = "FAIL";
                            dic["order_status"] = "FAIL";
                            dic["order_status"] = "ORDER_FAIL";
                            dic["trade_status"] = "TRADE_CLOSED";
                            dic["result_message"] = "订单已撤销";
                        }
                        else if ((ls_result.ToUpper() == "USERPAYING") || (dic.GetString("need_query") == "Y") || (dic.GetString("need_query") == "") || (dic.GetString("err_msg").IndexOf("交易状态未明") >= 0))
                        {
                            ls_result = "WAIT";
                            dic["order_status"] = "TRADE_SUCCESS";
                            dic["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        else
                        {
                            failed = true;
                        }
                        break;

                    default:
                        failed = true;
                        break;
                }
                if (failed)
                {
                    ls_result = "FAIL";
                    // A failed payment reports ORDER_FAIL, while a failed query, refund or cancel
                    // reports FAIL.
                    dic["order_status"] = (func == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    dic["trade_status"] = "ORDER_FAIL";
                    dic["sub_msg"] = dic["err_msg"];
                }
            }
            // retcode carries the final OK, FAIL or WAIT verdict.
            dic["retcode"] = ls_result;
            ls_err_msg = dic.GetString("err_msg");
            dic["Message"] = ls_err_msg;
            // Because && binds tighter than ||, OK alone is enough here, but WAIT also needs
            // result_code 0.
            if (func == "cancel")
            {
                // A reverse the gateway took (result_code 0) names no trade state.
                if (ls_result == "OK" || ls_result == "WAIT" && dic.GetString("result_code") == "0")
                {
                    dic["code"] = "SUCCESS";
                    dic["Status"] = "09";
                    dic["Message"] = "订单已取消!";
                }
            }
            else if (ls_result == "OK")
            {
                dic["SaleMoney"] = csale;
            }
            return dic;
        }

        /// <summary>
        /// A query reuses OnlinePay with the bill id as the order number. return_query is kept as
        /// Func and runs a refund query.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // OnlinePay reads Func before PayType, so this value decides the service; PayType is
            // only a fallback.
            js["Func"] = (js.GetString("Func") == "return_query") ? "return_query" : "query";
            // The bill id becomes the order number. Renumbering of short order numbers happens
            // only for createandpay, so a query keeps this id.
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// Reverses a pending payment under its bill id; a reverse the gateway accepts comes back
        /// with Status 09.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// Produces "FAIL\nStatus:01,Message:" followed by the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_result = string.Empty;
            ls_result = "FAIL\n";
            return (ls_result + "Status:01,Message:" + ex.Message);
        }

        /// <summary>
        /// Any as_type other than MD5 signs with RSA SHA-256. The result is Base64 when
        /// as_apb_nonce is longer than 100 characters and read as PEM, and hex when it is a
        /// certificate path opened with as_pwd.
        /// </summary>
        public override string GenerateSign(string ls_data, string as_apb_nonce, string as_pwd = "", string as_type = "")
        {
            string str = string.Empty;
            string str2 = string.Empty;
            if (!(as_type == "MD5"))
            {
                byte[] bytes;
                if (as_apb_nonce.Length > 100)
                {
                    if (privateKey1 == null)
                    {
                        // The key is decoded only on the first call; later calls reuse privateKey1
                        // and ignore as_apb_nonce.
                        privateKey1 = DecodePemPrivateKey(as_apb_nonce);
                    }
                    bytes = Encoding.UTF8.GetBytes(ls_data);
                    return Convert.ToBase64String(privateKey1.SignData(bytes, "SHA256"));
                }
                if (privateKey1 == null)
                {
                    // The certificate is loaded as exportable so that its private parameters can
                    // be copied into a new provider that is kept after the certificate object.
                    X509Certificate2 certificate = new X509Certificate2(as_apb_nonce, as_pwd, X509KeyStorageFlags.Exportable);
                    RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)certificate.PrivateKey;
                    privateKey1 = new RSACryptoServiceProvider();
                    privateKey1.ImportParameters(privateKey.ExportParameters(true));
                }
                bytes = Encoding.UTF8.GetBytes(ls_data);
                byte[] buffer = privateKey1.SignData(bytes, "SHA256");
                return xapi.hex(buffer);
            }
            // For MD5, any "&sign={sign}" placeholder is removed and "&key=" plus the secret is
            // appended, so "a=1&b=2" is hashed as "a=1&b=2&key=K" and the xapi.md5 result is
            // upper-cased.
            ls_data = ls_data.Replace("&sign={sign}", "");
            ls_data = ls_data + "&key=" + as_apb_nonce;
            return xapi.md5(ls_data).ToUpper();
        }
    }
}
