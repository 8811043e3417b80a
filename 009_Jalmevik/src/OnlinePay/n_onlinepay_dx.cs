/*
 * Sends a barcode payment, refund, status query, reconciliation or device binding request to one
 * remote payment gateway, then maps the reply onto the shared result fields used by the other
 * online-pay classes. OnlinePay does all the work: it normalises the order data in the caller's
 * dictionary, picks an endpoint and a whitelist of fields for the Func, signs the sorted fields
 * with GenerateSign and posts them on a worker thread with a 30-second limit. Each request and
 * reply is written to a dated text file. GetOnlinePayResult and OnlinePayCancel only rewrite
 * Func/PayType and order_sn before calling OnlinePay, and ResultToTable turns a reconciliation
 * reply into SQL text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Threading;


namespace Jalmevik.OnlinePay
{
    using g;
    using Jalmevik.Forest;
    
    public class n_onlinepay_dx:Jalmevik.OnlinePay.n_onlinepay
    {
        /// <summary>
        /// Credentials are reloaded from sys_config at the start of every OnlinePay call when
        /// sys_config is set, overwriting any value assigned earlier.
        /// </summary>
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        internal string OpenID { get; set; }
        internal string deviceNum { get; set; }
        /// <summary>
        /// Sent as the request body text; when it is empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed literal.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_dx()
        {
            this.InterFaceType = "翼商户";
        }
        /// <summary>
        /// Takes a request dictionary, mutates it (subject, order_sn, organ, detail, SaleMoney) and
        /// returns the parsed gateway reply with retcode, Message, PayMent and the order/trade
        /// status fields added; retcode is OK, WAIT or FAIL.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_head = string.Empty;
            string ls_sql = string.Empty;
            string ls_expr = string.Empty;
            string ls_url = string.Empty;
            string ls_result = string.Empty;
            string ls_method = "POST";
            string ls_data = string.Empty;
            string ls_status = String.Empty;
            string ls_pay_type = String.Empty;
            string ls_err_msg = string.Empty;
            string ls_scanpayno = string.Empty;
            string ls_keyvalue = string.Empty;
            string ls_sign_type = string.Empty;
            string ls_sign = string.Empty;
            string ls_func = string.Empty;
            string ls_keyval_str = string.Empty;
            string ls_keyval_str1 = string.Empty;
            double ln_total_amount = 0;
            string ls_out_trade_no = string.Empty;
            string ls_sum_pay = string.Empty;
            string ls_sum_save = string.Empty;
            string ls_pay_coupon = string.Empty;
            string ls_sum_give = string.Empty;
            string ls_sum_saving = string.Empty;
            string ls_give = string.Empty;
            string payment = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            string ls_head2 = string.Empty;
            string li_ykt_amount = string.Empty;
            string li_eticket = string.Empty;
            string ls_requestid = string.Empty;
            DateTime ls_busdate = DateTime.Now;

            string ls_subject = this.Subject == null ? string.Empty : this.Subject;
            if(ls_subject == string.Empty) ls_subject = this.Options?.GetString("WeiXin","subject");
            if(ls_subject == string.Empty) ls_subject = "扫码支付付款";
            if (this.sys_config != null)
            {
                this.AppID = Jalmevik.Forest.ForestJson.GetItem(this.sys_config, "AppID");
                this.AppSecret = Jalmevik.Forest.ForestJson.GetItem(this.sys_config, "SecretKey");
                this.OpenID = Jalmevik.Forest.ForestJson.GetItem(this.sys_config, "OpenID");
            }
            Jalmevik.Forest.ForestJson.SetItem(js, "subject", ls_subject);
            // SaleMoney is preferred; sum_pay is used when SaleMoney is empty or not numeric.
            ls_sum_pay = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");
            if (ls_sum_pay == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_sum_pay))
                ls_sum_pay = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");

            ls_out_trade_no = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is applied to order_sn before the billid fallback below.
            if (ls_out_trade_no.Length > 20)
                throw new Exception("订单号长度超长!");

            if (ls_out_trade_no == string.Empty)
            {
                ls_out_trade_no = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_no;
            }
            // Func takes precedence over PayType, which is why the wrapper methods set both.
            ls_func = Jalmevik.Forest.ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty)
                ls_func = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");
            // A payment with an order number shorter than 10 characters gets a generated
            // 20-character one: the tick count plus enough leading characters of the timestamp to
            // reach 20; with an 18-digit tick count the prefix is the first 2 characters ("20" for
            // this century).
            if (ls_out_trade_no.Length < 10 && ls_func == "createandpay")
            {
                ls_out_trade_no = System.DateTime.Now.Ticks.ToString();
                ls_status = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = ls_status + ls_out_trade_no;
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", ls_out_trade_no);
            }
            // The organ value as first received is kept in ls_sign_type and sent as attach; the
            // defaults set below only affect js.
            ls_sign_type = Jalmevik.Forest.ForestJson.GetItem(js, "organ");
            if (ls_sign_type == string.Empty)
            {
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", this.Options.GetString("Main","Organ"));
            }
            if (Jalmevik.Forest.ForestJson.GetItem(js, "organ") == string.Empty)
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");

            ls_scanpayno = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");
            // On a refund ScanPayNo holds the gateway trade id rather than a customer code, so
            // prefix detection is skipped; otherwise the first two digits choose the payment
            // label, and an unknown prefix stops the call.
            if (ls_scanpayno != string.Empty && ls_func != "return")
            {
                switch(ls_scanpayno.Substring(0,2))
                {
                    case "28":
                        payment = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        payment = "翼支付";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "xx":
                        payment = "百度";
                        js["pay_type"] = "3";
                        break;
                    default:
                        throw new ServerWarningException("未能识别的支付码!");
                }
            }
            if (this.AppID == null || this.AppID == string.Empty)
                throw new ServerWarningException("未能获取AppID，不能完成支付！");
            // Each Func gets its own endpoint and its own comma list of field names; only fields
            // named in that list are signed and posted. A Func not listed here leaves the list
            // empty.
            switch (ls_func)
            {
                case "createandpay":
                    ls_sum_save = ls_sum_pay;
                    // A payment needs a positive numeric amount; empty, non-numeric or
                    // non-positive amounts are rejected before any request is built.
                    if (ls_sum_save == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_sum_save))
                        throw new System.Exception("微支付不允许空刷！");
                    ln_total_amount = double.Parse(ls_sum_save);
                    if (ln_total_amount <= 0)
                        throw new System.Exception("收银金额错误！");
                    ls_head = "appid,sign,total_amount,discountable_amount,discount_coupon,body,detail,auth_code,attach,pay_type,nonce_str,out_trade_no,version,openid,deviceNum,deviceType,modelNum,manufacturer,note";
                    ls_url = "https://pay.sc.189.cn/haipay/micropay";
                    break;
                case "cancel":
                    ls_head = "appid,refund_fee,out_trade_no,trade_id,out_refund_no,nonce_str,version,openid,deviceNum,deviceType,modelNum";
                    ls_url = "https://pay.sc.189.cn/haipay/refund";
                    throw new ServerWarningException("好码齐不支持撤单!");
                case "return":
                    ls_head = "appid,sign,refund_fee,out_trade_no,trade_id,out_refund_no,nonce_str,version,openid,deviceNum,deviceType,modelNum,manufacturer,deviceIp,deviceMac";
                    ls_url = "https://pay.sc.189.cn/haipay/refund";
                    break;
                case "query":
                case "return_query":
                    ls_head = "appid,sign,out_trade_no,trade_id,nonce_str,version";
                    ls_url = "https://pay.sc.189.cn/haipay/refresh";
                    break;
                case "reconciliation":
                    // Reconciliation needs a valid busdate, which is later sent as the time field.
                    ls_sum_give = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                    if (!Jalmevik.Forest.base_function.IsDateTime(ls_sum_give))
                        throw new ServerWarningException("查询日期无效");
                    ls_head = "appid,sign,time,nonce_str,version";
                    ls_url = "https://pay.sc.189.cn/haipay/bill-order";
                    break;
                case "绑定设备":
                    ls_head = "appid,sign,nonce_str,version,deviceNum,manufacturer,devicePutAddress";
                    ls_url = "https://pay.sc.189.cn/haipay/device-binding";
                    break;
            }
            // Sales lines are renamed in place to the gateway's goods fields. Price is the unit
            // price in cents rounded down: sum_sell 10 for amount 3 gives floor(10/3*100) = 333.
            if (js.ContainsKey("salesitems"))
            {
                object[] l_salesitems = js["salesitems"] as object[];
                foreach (xdic items in l_salesitems)
                {
                    if (items == null)
                        continue;
                    items["goods_id"] = items.GetString("barcode");
                    items["goods_name"] = items.GetString("name");
                    items["quantity"] = items.GetDecimal("amount");
                    items["price"] = Math.Floor(items.GetDecimal("sum_sell")/ items.GetDecimal("amount") * 100);
                    items.Remove("barcode");
                    items.Remove("code");
                    items.Remove("name");
                    items.Remove("amount");
                    items.Remove("sum_sell");
                }
                // cost_price is Total in cents rounded down, e.g. Total 12.345 gives 1234.
                js["detail"] = new xdic("cost_price", Math.Floor(js.GetDecimal("Total") * 100), "receipt_id", js["receipt"], "goods_detail", l_salesitems);
            }
            // Every possible field is filled here, and the whitelist for the Func then picks which
            // of them are sent.
            var dic = new xdic();
            dic["appid"] = AppID;
            // Amounts go to the gateway in cents: "12.5" becomes 1250, and an empty amount becomes
            // 0.
            dic["total_amount"] = double.Parse(ls_sum_pay == string.Empty ? "0" : ls_sum_pay) * 100;
            dic["discountable_amount"] = 0;
            dic["discount_coupon"] = "";
            dic["body"] = ls_subject;
            dic["detail"] = js["detail"];
            dic["auth_code"] = js["ScanPayNo"];
            dic["attach"] = ls_sign_type;
            dic["pay_type"] = "";
            // A 32-character random nonce built from a dash-free GUID followed by the tick count.
            dic["nonce_str"] = (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32);
            // For a refund the order is identified by trade_id (the ScanPayNo) instead of
            // out_trade_no.
            dic["out_trade_no"] = ls_func == "return"?"": js["order_sn"];
            dic["version"] = "V1.0";
            dic["note"] = "";
            dic["openid"] = OpenID;
            dic["time"] = js["busdate"];
            dic["deviceNum"] = deviceNum;
            dic["deviceType"] = "K0";
            dic["modelNum"] = "jalmevik";
            dic["manufacturer"] = "K0K";
            dic["trade_id"] = ls_func == "return" ? js["ScanPayNo"] : "";
            // The refund amount reuses the same cent value as total_amount.
            dic["refund_fee"] = dic["total_amount"];
            dic["out_refund_no"] = js["order_sn"];
            // Wrapping the list and each key in commas makes the match exact, so ",sign," cannot
            // match inside a longer name.
            ls_head = "," + ls_head.ToLower() + ",";
            ls_keyval_str = string.Empty;
            ls_data = string.Empty;
            // Fields are sorted by key because the signature is computed over the same ordered
            // key=value string that is posted; null or empty values are left out of both.
            var rk = from s in dic orderby s.Key select s;
            foreach (var item in rk)
            {
                if (ls_head.IndexOf("," + item.Key.ToLower() + ",") < 0)
                    continue;
                if (item.Value == null || item.Value.ToString() == string.Empty)
                    continue;
                if (item.Key == "detail")
                {
                    // detail is sent as JSON, URL-encoded in the body but signed in raw form.
                    ls_data += item.Key + "=" + Jalmevik.Forest.n_httpobject.urlencode(g.xjson.to_string(item.Value)) + "&";
                    ls_keyval_str += item.Key + "=" + g.xjson.to_string(item.Value) + "&";
                }
                else
                {
                    ls_data += item.Key + "=" + Jalmevik.Forest.n_httpobject.urlencode(item.Value.ToString().Trim()) + "&";
                    ls_keyval_str += item.Key + "=" + item.Value.ToString().Trim() + "&";
                }
            }
            // Drops the trailing "&". For each Func in the switch the whitelist contains appid,
            // which was checked non-empty, so at least one pair is present.
            ls_keyval_str = ls_keyval_str.Substring(0, ls_keyval_str.Length - 1);
            ls_keyvalue = GenerateSign(ls_keyval_str, this.AppSecret, "", "");
            // The signature is appended last and is not part of the string it signs.
            ls_data += "sign=" + ls_keyvalue;
            xdic result = null;
            bool lb_dns_error = false;
            try
            {
                // The log file path is ResultFiles under the application path, then a folder per
                // day, then order number plus tick count, so repeated calls for one order get
                // separate files.
                ls_head2 = Jalmevik.NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(ls_head2)) System.IO.Directory.CreateDirectory(ls_head2);
                ls_head2 += ls_out_trade_no + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                ls_busdate = DateTime.Now;
                // The HTTP call runs on a background thread so the caller waits at most 30
                // seconds. The event is signalled in the worker's finally whether or not the call
                // succeeded.
                var seconds = new System.Threading.AutoResetEvent(false);
                Thread thread1 = new Thread(new ThreadStart(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;

                    try
                    {
                        ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_data);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        // For a payment, name-resolution and connection failures become a
                        // synthetic reply with code "DNS Error!", which later maps to a failed
                        // order. Other worker errors leave ls_result empty, and that ends in the
                        // retry warning below.
                        if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")
                            || ex.Message.IndexOf("underlying connection was close") > 0 || ex.Message.IndexOf("Unable to connect to the remote server") >= 0))
                        {
                            result = new xdic();
                            result["code"] = "DNS Error!";
                            result["err_msg"] = ex.Message.Replace("'", "");
                            ls_result = g.xjson.to_string(result);
                        }
                    }
                    finally
                    {
                        // After a timeout the main thread may already have closed the event and
                        // set the variable to null, so the check and the empty catch keep a late
                        // Set from failing.
                        if (seconds != null)
                        {
                            try
                            {
                                seconds.Set();
                            }
                            catch { }
                        }
                    }
                }));
                thread1.Start();

                // On timeout the result is a reply with trade_state 0, which the mapping below
                // reports as WAIT so the caller can query again.
                if (!seconds.WaitOne(30 * 1000))
                {
                    ls_result = "{\"trade_state\":0}";
                }
                seconds.Close();
                seconds = null;
                    
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only exceptions raised outside the worker (for example creating the log folder)
                // reach here; a matching network message yields the DNS error reply and skips
                // parsing, and any other exception is rethrown.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")
                            || ex.Message.IndexOf("underlying connection was close") > 0))
                {
                    result = new xdic();
                    result["code"] = "DNS Error!";
                    result["err_msg"] = ex.Message.Replace("'", "");
                    lb_dns_error = true;
                }
                else
                    throw ex;
            }
            finally
            {
                try
                {
                    // The log holds the URL, the request dictionary, start time, posted body, raw
                    // reply and end time; a failure to write it is ignored so it cannot change the
                    // payment result.
                    System.IO.File.WriteAllText(ls_head2, ls_url + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\nstart:\r\n" + ls_busdate.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + "\r\n\r\n" + ls_data
                        + "\r\n\r\n" + ls_result + "\r\n\r\nend:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm.ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }
            if (!lb_dns_error)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_sum_pay);
                // A reply under 10 characters, including the empty one left by a failed request,
                // cannot be valid JSON, so the caller is asked to retry.
                if (ls_result == null || ls_result.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                ls_result = ls_result.Replace("\r\n", "").Replace("\n", "").Replace("\t", "");

                result = g.xjson.to_object(ls_result) as xdic;
            }
            // Status stays FAIL unless the trade_state "1" branch below sets it to "00".
            result["Status"] = "FAIL";
            ls_status = Jalmevik.Forest.ForestJson.GetItem(result, "code");
            // First pass: the gateway code is turned into a trade_state. Code "0" keeps the
            // reply's own trade_state, a duplicate-order 300 and most unlisted codes become "0"
            // (pending), and code 302 means failure for a payment query but pending otherwise.
            switch(ls_status)
            {
                case "300":
                    if (result.GetString("err_msg").IndexOf("订单号重复") >= 0)
                        result["trade_state"] = "0";
                    else
                        result["trade_state"] = "ORDER_FAIL";
                    break;
                case "200":
                case "201":
                case "202":
                case "304":
                case "308":
                case "311":
                case "DNS Error!":
                    result["trade_state"] = "ORDER_FAIL";
                    break;
                case "0":
                    break;
                case "302":
                    if (ls_func == "query")
                    {
                        result["trade_state"] = "ORDER_FAIL";
                        break;
                    }
                    else
                    {
                        result["trade_state"] = "0";
                        break;
                    }
                default:
                    result["trade_state"] = "0";
                    break;
            }
            // Second pass: trade_state becomes retcode WAIT, OK or FAIL and the matching code,
            // order_status and trade_status fields.
            ls_status = result.GetString("trade_state").ToUpper();
            switch(ls_status)
            {
                case "0":
                case "":
                    ls_status = "WAIT";
                    // A query that is still pending is treated as closed once three minutes have
                    // passed since busdate: busdate 10:00 queried at 10:04 returns FAIL with
                    // TRADE_CLOSED.
                    if(ls_func == "query")
                    {
                        ls_expr = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                        if (Jalmevik.Forest.base_function.IsDateTime(ls_expr))
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_expr).AddMinutes(3))
                            {
                                ls_status = "FAIL";
                                result["code"] = "FAIL";
                                result["order_status"] = "FAIL";
                                result["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    result["code"] = "WAIT_BUYER_PAY";
                    result["order_status"] = "TRADE_SUCCESS";
                    result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "1":
                    ls_status = "OK";
                    result["code"] = "SUCCESS";
                    result["Status"] = "00";
                    result["order_status"] = "SUCCESS";
                    result["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "2":
                    ls_status = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = "ORDER_FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    ls_err_msg = "支付失败!";
                    // err_msg may itself hold a JSON object; when it contains a quote, its
                    // errMessage field is used, and the raw text is kept if parsing fails.
                    if (result.ContainsKey("err_msg"))
                    {
                        ls_err_msg = result.GetString("err_msg");
                        if (result.GetString("err_msg").IndexOf("\"") >= 0)
                        {
                            try
                            {
                                var err = g.xjson.to_object(result.GetString("err_msg")) as xdic;
                                ls_err_msg = err.GetString("errMessage");
                            }
                            catch { }
                        }

                    }
                    break;
                case "4":
                case "6":
                case "ORDER_FAIL":
                    ls_status = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = "FAIL";
                    result["order_status"] = "ORDER_FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ls_status = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = "FAIL";
                    result["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    break;
            }
            if (ls_err_msg == string.Empty)
                ls_err_msg = result.GetString("err_msg");
            // retcode, Message and sub_msg share one error text, which falls back to the reply's
            // err_msg when no branch set one.
            result["retcode"] = ls_status;
            result["Message"] = ls_err_msg;
            result["sub_msg"] = ls_err_msg;
            result["PayMent"] = payment;
            result["total_amount"] = ls_sum_pay;
            if (ls_func == "cancel")
            {
                // A confirmed cancel is reported with Status 09; other successes echo the amount
                // back as SaleMoney.
                if (ls_status == "OK")
                {
                    result["Status"] = "09";
                    result["Message"] = "订单已取消!";
                }
            }
            else
                if (ls_status == "OK")
                    result["SaleMoney"] = ls_sum_pay;

            return result;
        }

        /// <summary>
        /// Signs the sorted key=value string by appending "&amp;appsecret=" and the secret passed
        /// in, then taking the uppercase MD5 hex; "appid=A&amp;nonce_str=N" with secret S hashes
        /// "appid=A&amp;nonce_str=N&amp;appsecret=S". The last two parameters are not used.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_sign = string.Empty;
            ls_str += "&appsecret=" + as_apb_nonce;
            ls_sign = g.xapi.md5(ls_str).ToUpper();
            return ls_sign;
        }

        /// <summary>
        /// Turns the request into a status query for the bill: Func is kept as return_query for a
        /// refund query and otherwise becomes query, and order_sn is replaced by billid before
        /// OnlinePay runs.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }
        /// <summary>
        /// Marks the request as a cancel with order_sn taken from billid; OnlinePay raises a
        /// warning for the cancel Func once the AppID check has passed.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Formats an exception as "FAIL", a newline, then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string r = string.Empty;

            r = "FAIL\n";
            r += "Status:01,Message:" + ex.Message;

            return r;
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// Converts a reconciliation reply's order_lists into SQL text through ForestJson.to_sql,
        /// keyed on order_sn in replace mode with a fixed column list; it returns null when the
        /// list is missing or empty.
        /// </summary>
        public override object ResultToTable(object obj)
        {
            System.Text.StringBuilder ls_ret = new StringBuilder();
            string ls_head = string.Empty;

            //json转数组
            object[] job_items = (obj as xdic)["order_lists"] as object[];
            string ls_paytype = string.Empty;
            int pay_type = 0;
            int n = 0;
            object[] jo = job_items;
            if (jo == null || !(jo.Count() > 0))
                return null;
            foreach (object job in jo)
            {
                var items = job as xdic;
                // This numeric pay_type code uses its own label table, separate from the ScanPayNo
                // prefixes in OnlinePay; any unlisted code is labelled as other.
                pay_type = items.GetInt32("pay_type");
                switch (pay_type)
                {
                    case 0:
                        ls_paytype = "微信";
                        break;
                    case 1:
                        ls_paytype = "支付宝";
                        break;
                    case 3:
                        ls_paytype = "翼支付";
                        break;
                    case 5:
                        ls_paytype = "银联云闪付";
                        break;
                    default:
                        ls_paytype = "其它";
                        break;
                }
                // Each record is rewritten in place to the local column names, and columns the
                // gateway does not provide are filled with empty strings or zero.
                items["busdate"] = items["pay_time"];
                items["order_sn"] = items["out_trade_no"] ?? string.Empty;
                items["online_sn"] = items["trade_id"];
                items["organ"] = "";
                items["type"] = InterFaceType;
                items["posid"] = "";
                items["receid"] = "";
                items["receipt"] = "";
                items["payment"] = ls_paytype;
                items["returngoods"] = 1;
                items["sum_sell"] = 0;
                // The gateway reports cents, so 1250 becomes 12.50.
                items["sum_paid"] = items.GetDecimal("total_amount")*0.01M;
                items["sum_fee"] = 0;
                items["income"] = 0;
                items["store_id"] = "";
                items["paytime"] = items["pay_time"];
                items["status"] = items["trade_state"];
                items["pay_type"] = pay_type;
                n++;
            }
            if (n > 0)
            {
                // Only the columns in this list reach the SQL, so the gateway's own field names
                // left on each record are ignored.
                ls_head = Jalmevik.Forest.ForestJson.to_sql(job_items, "order_sn"
                    , "replace"
                    , "busdate,order_sn,online_sn,organ,type,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type"
                    , ""
                    , ";"
                    , 0
                    );
                ls_ret.AppendLine(ls_head);
            }
            else
            {
                return null;
            }

            return ls_ret;
        }
    }
}
