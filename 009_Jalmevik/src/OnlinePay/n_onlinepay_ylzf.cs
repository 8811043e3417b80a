/*
 * Sends barcode-payment, refund and status-query requests to a payment gateway and turns the reply
 * into a common result dictionary. OnlinePay does all the work. It fills defaults into the
 * caller's xdic and picks a service and a list of allowed keys from Func, or from PayType when
 * Func is empty. It then signs the sorted key=value text, posts it, logs the exchange to a dated
 * file and maps result_code to retcode and status fields. GetOnlinePayResult and OnlinePayCancel
 * only set Func and order_sn before calling OnlinePay. The ylzfb subclass maps its own field names
 * onto these inputs.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using g;
using Jalmevik.Forest;
using System.Security.Cryptography;
namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_ylzf : n_onlinepay
    {
        /// <summary>
        /// Merchant code sent as merchant_num; OnlinePay throws a warning before any request is
        /// built when it is null or empty.
        /// </summary>
        internal string merchant_num { get; set; }
        /// <summary>
        /// Optional subject; when empty, OnlinePay falls back to the WeiXin/subject option and then
        /// to a fixed text.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Secret that GenerateSign appends as "&amp;key=" to the signed text; it is never placed
        /// among the posted fields.
        /// </summary>
        public string AppSecret { get; set; }
        public void CreateAndPay(string ls_input)
        {
        }
        /// <summary>
        /// Works on js in place: the caller's dictionary comes back holding order_sn, subject,
        /// organ, salesitems and every request field, so a later call on the same dictionary sees
        /// them.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_parameters = string.Empty, ls_md5org = string.Empty, ls_md5 = string.Empty, ls_bank = string.Empty, ls_url = string.Empty;
            string ls_posturl = string.Empty;
            string method = "POST";
            string ls_sendparms = string.Empty, Subject = string.Empty, payment = js.GetItem("payment"),
                   _ret = string.Empty, _billid = string.Empty, _miscdata = string.Empty, as_operator = string.Empty,
                   as_oper_nonce = string.Empty, _func = string.Empty, _send = string.Empty, ns_resultmessage = string.Empty,
                   ls_sql = string.Empty, ls_para = string.Empty, _sum_pay = string.Empty, as_msg = string.Empty, fs = string.Empty;
            double dmoney = 0;
            string scanpayno = string.Empty, organjson = string.Empty, posid = string.Empty, receid = string.Empty;
            string organ = string.Empty,goodsinfo = string.Empty;
            List<xdic> lds_sales = null;

            Subject = this.Subject == null ? string.Empty : this.Subject;
            if (Subject == string.Empty) Subject = Options.GetString("WeiXin", "subject");
            if (Subject == string.Empty) Subject = "扫码支付付款";
            js.SetItem("subject", Subject);
            _sum_pay = js.GetItem("SaleMoney");
            // SaleMoney wins when it is numeric; otherwise sum_pay is used, and the createandpay
            // branch still rejects that if it is not a positive number.
            if (_sum_pay == string.Empty || !_sum_pay.IsNumber()) _sum_pay = js.GetItem("sum_pay");
            _billid = js.GetItem("order_sn");
            // The length check runs on order_sn only; a number taken from billid just below is not
            // checked here.
            if (_billid.Length > 20) throw new Exception("订单号长度超长!");
            if (_billid == string.Empty)
            {
                _billid = js.GetItem("billid");
                js["order_sn"] = _billid;
            }
            string ls_func2 = js.GetItem("Func");
            if (ls_func2 == string.Empty) ls_func2 = js.GetItem("PayType");
            // When paying, numbers under 10 characters are replaced entirely: ticks plus enough
            // timestamp digits to reach 20 characters.
            if (_billid.Length < 10 && ls_func2 == "createandpay")
            {
                _billid = DateTime.Now.Ticks.ToString();
                // Example: an 18-digit tick count leaves 20 - 18 = 2, so the first two timestamp
                // characters are prepended and the number ends up exactly 20 characters, inside
                // the limit checked above.
                as_msg = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - _billid.Length);
                _billid = as_msg + _billid;
                js.SetItem("order_sn", _billid);
            }
            organ = js.GetItem("organ");
            if (organ == string.Empty)
            {
                organ = Options.GetString("Main", "Organ");
                js.SetItem("organ", organ);
            }
            // When neither js nor the Main/Organ option gives an organ, the dictionary gets
            // "0000"; organ is not one of the keys sent.
            if (organ == string.Empty) js.SetItem("organ", "0000");
            scanpayno = js.GetItem("ScanPayNo");
            if (scanpayno != string.Empty)
            {
                // Only the first two characters of the scanned code are matched; an unmatched
                // prefix keeps the payment value that came in js.
                switch (scanpayno.Substring(0, 2))
                {
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        break;
                    case "28":
                        payment = "支付宝";
                        break;
                    case "51":
                        payment = "翼支付";
                        break;
                    case "91":
                        payment = "QQ";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                }
            }
            if (merchant_num == null || merchant_num == string.Empty) throw new ServerWarningException("未能获取用户代码，不能完成支付！");
            // Items come from salesitems or, failing that, from a goodsinfo string; either way
            // each item gains goods_id, goods_name, quantity and price, which are sent as
            // goods_detail.
            lds_sales = js["salesitems"] as List<xdic>;
            if (lds_sales != null)
            {
                foreach (xdic item in lds_sales)
                {
                    item["goods_id"] = item["barcode"];
                    item["goods_name"] = item["name"];
                    item["quantity"] = item.GetDecimal("amount");
                    // Unit price is the line total divided by the amount, rounded to two places:
                    // sum_sell 10 and amount 3 give 3.33.
                    item["price"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                }
            }
            else if (js["goodsinfo"] != null && js["goodsinfo"] is string)
            {
                lds_sales = new List<xdic>();
                // Commas and semicolons both split entries, and &, =, double and single quotes are
                // stripped first. Example: "A1|Tea|2|10;B2|Cake|1|5" yields two items, each priced
                // 5.
                string[] la_goodinfo = js.GetItem("goodsinfo").Replace(";", ",").Replace("&", "").Replace("=", "").Replace("\"", "").Replace("'", "").Split(',');
                foreach (string str in la_goodinfo)
                {
                    string[] la_infoitem = str.Split('|');
                    // Entries without exactly four bar-separated fields, or with any empty field,
                    // are skipped without error.
                    if (la_infoitem.Length != 4) continue;
                    if (la_infoitem[0] == string.Empty || la_infoitem[1] == string.Empty || la_infoitem[2] == string.Empty || la_infoitem[3] == string.Empty)
                        continue;
                    var item = new xdic();
                    item["barcode"] = la_infoitem[0];
                    item["name"] = la_infoitem[1];
                    item["amount"] = la_infoitem[2];
                    item["sum_sell"] = la_infoitem[3];
                    item["goods_id"] = item["barcode"];
                    item["goods_name"] = item["name"];
                    item["quantity"] = item.GetDecimal("amount");
                    item["price"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                    lds_sales.Add(item);
                }
                // Storing the parsed list back means a later call on the same js takes the
                // salesitems path instead.
                js["salesitems"] = lds_sales;
            }

            // Each Func value selects the comma list of keys allowed into the request and the
            // service name; any other value leaves both empty.
            switch (ls_func2)
            {
                case "createandpay": //扫码支付
                    fs = _sum_pay;
                    if (fs == string.Empty || !fs.IsNumber())
                        throw new Exception("微支付不允许空刷！");
                    dmoney = double.Parse(fs);
                    // Example: sum_pay "0" or "-1" parses but is rejected here; "abc" is already
                    // rejected by the IsNumber check.
                    if (dmoney <= 0) throw new Exception("收银金额错误！");
                    ls_parameters = "version,service,total_fee,dynamic_id,external_num,merchant_num,terminal_unique_no,cashier_num,client_type,goods_detail";
                    as_msg = "unipay.acquire.createandpay";
                    break;
                case "cancel":
                    ls_parameters= "version,service,total_fee,external_num,dynamic_type,merchant_num,terminal_unique_no,cashier_num,check_code,client_type";
                    as_msg = "unipay.acquire.refund";
                    break;
                case "return_query":
                case "query":
                    ls_parameters = "version,service,merchant_num,trace_num,external_num";
                    as_msg = "unipay.acquire.query";
                    break;

            }
            // Every request field is written whatever the service; the allow-list applied below
            // decides which ones are actually sent and signed.
            js["version"] = "2.0";
            js["service"] = as_msg;
            // total_fee is taken from SaleMoney when it is numeric, else from sum_pay.
            js["total_fee"] = js.GetItem("SaleMoney").IsNumber() ? js.GetDecimal("SaleMoney") : js.GetDecimal("sum_pay");
            js["dynamic_id"] = js["ScanPayNo"];
            js["external_num"] = _billid;
            js["merchant_num"] = merchant_num;
            js["terminal_unique_no"] = js["posid"];
            js["cashier_num"] = js["receid"];
            js["client_type"] = "示例收银终端";
            js["refund_amount"] = js.GetDecimal("sum_pay");
            js["goods_detail"] = lds_sales;
            // Reads the decimal total_fee back as text so the amount echoed in the result is the
            // one that was sent.
            _sum_pay = js.GetString("total_fee");
            js["check_code"] = js["ScanPayNo"];
            // The surrounding commas make IndexOf match whole key names only, so a key cannot
            // match inside a longer name.
            fs = "," + ls_parameters + ",";
            ls_posturl = string.Empty;
            ls_parameters = string.Empty;
            List<string> keys = ((IDictionary<string, object>)js).Keys.ToList();
            // Sorting fixes the key order the signature is computed over; the posted and signed
            // strings both follow it.
            keys.Sort();
            foreach (string key in keys)
            {
                if (key == string.Empty) continue;
                // Keys outside the allow-list, null values and empty strings are left out of both
                // strings, so an absent optional field such as trace_num is simply not sent.
                if (fs.IndexOf("," + key + ",") < 0) continue;
                if (js[key] == null) continue;
                if (js.GetString(key) == string.Empty) continue;
                if (key == "goods_detail" && js[key] != null)
                {
                    // goods_detail is sent as JSON with & and = removed, in both the posted copy
                    // and the signed text.
                    ls_posturl += key + "=" + global::g.xjson.to_string(js[key]).Replace("&","").Replace("=","").urlencode();
                    ls_parameters += key + "=" + global::g.xjson.to_string(js[key]).Replace("&","").Replace("=","");
                }
                else
                {
                    // The posted copy is URL-encoded while the signed copy keeps the raw values,
                    // so the signature covers unencoded text.
                    ls_posturl += key + "=" + js.GetString(key).urlencode();
                    ls_parameters += key + "=" + js.GetString(key);
                }
                ls_posturl += "&";
                ls_parameters += "&";
            }
            // Drops the trailing "&" that the loop leaves on both strings.
            ls_posturl = ls_posturl.Substring(0, ls_posturl.Length - 1);
            ls_parameters = ls_parameters.Substring(0, ls_parameters.Length - 1);
            // Example: external_num=B1, merchant_num=M1, service=unipay.acquire.query and
            // version=2.0 are signed as
            // "external_num=B1&merchant_num=M1&service=unipay.acquire.query&version=2.0", plus
            // "&key=" and the secret.
            ls_md5 = GenerateSign(ls_parameters,this.AppSecret);
            ls_posturl = base_function.QueryStringSort(ls_posturl, "WithOutNullItem");
            // sign is appended after the QueryStringSort pass, so it always comes last in the
            // posted string.
            ls_posturl = ls_posturl + "&sign=" + ls_md5;
            ls_url = "https://papi.020leader.com/unipay/";
            // Logs go under ResultFiles in one folder per day; if the folder cannot be created the
            // error is ignored and only the later write fails.
            fs = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            try { if (!System.IO.Directory.Exists(fs)) System.IO.Directory.CreateDirectory(fs); }
            catch { }
            xdic ds = null;
            //记录发送日志
            try
            {
                // The file name is the order number plus a tick count, so repeated calls for one
                // order write separate files.
                fs = fs + _billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                _send = n_httpobject.GetWebMethodResult(ls_url, method, null, ls_posturl);
                _miscdata = ls_url + "\r\n\r\n" + js.to_string() + "\r\n\r\n" + ls_posturl + "\r\n\r\n" + _send;
            }
            catch (Exception ex)
            {
                _miscdata = ls_url + "\r\n\r\n" + js.to_string() + "\r\n\r\n" + ls_posturl + "\r\n\r\n" + _send + "\r\n\r\n\r\n" + ex.Message + "\r\n\r\n\r\n" + ex.StackTrace;
                // For createandpay, a name-resolution or closed-connection error does not throw.
                // It builds a local reply without result_code, which the mapping below treats as
                // WAIT, so the payment can still be queried.
                if (ls_func2 == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve") || ex.Message.IndexOf("underlying connection was close") > 0))
                {
                    ds = new xdic();
                    ds["code"] = "DNS Error!";
                    ds["err_msg"] = ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                try
                {
                    // Runs on success and failure alike, so the log holds the URL, the whole js,
                    // the posted string, and the reply or the exception; write errors are
                    // swallowed.
                    System.IO.File.WriteAllText(fs, _miscdata, System.Text.Encoding.Default);
                }
                catch { }
            }
            if (ds == null)
            {
                // Only reached when a reply arrived; SaleMoney is reset to the amount actually
                // sent.
                js.SetItem("SaleMoney", _sum_pay);
                // A reply shorter than 10 characters counts as no reply and raises a warning
                // instead of being parsed.
                if (_send == null || _send.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                _send = _send.Replace("\r\n", "");
                ds =  global::g.xjson.to_object(_send) as xdic; 
            }
            // result_code is upper-cased before matching; a missing code gives "" and lands in the
            // waiting case.
            _ret = ds.GetString("result_code").ToUpper();
            switch (_ret)
            {
                case "PAYING":
                case "":
                    _ret = "WAIT";
                    ds["code"] = "WAIT_BUYER_PAY";
                    ds["order_status"] = "TRADE_SUCCESS";
                    ds["trade_status"] = "WAIT_BUYER_PAY";
                    if (ls_func2 == "query")
                    {
                        // Only "query" applies the three-minute limit, measured from busdate;
                        // "return_query" and an unparsable busdate keep waiting. Example: busdate
                        // 10:00 checked at 10:03 gives FAIL and TRADE_CLOSED.
                        ls_parameters = js.GetItem("busdate");
                        //超过3分钟取消订单
                        if (ls_parameters.IsDateTime())
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_parameters).AddMinutes(3))
                            {
                                _ret = "FAIL";
                                ds["code"] = "FAIL";
                                ds["order_status"] = "FAIL";
                                ds["trade_status"] = "TRADE_CLOSED";
                            }
                        }
                    }
                    break;
                case "SUCCESS":
                    _ret = "OK";
                    ds["code"] = "SUCCESS";
                    ds["Status"] = "00";
                    ds["order_status"] = "SUCCESS";
                    ds["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "FAIL":
                    ds["order_status"] = "ORDER_FAIL";
                    _ret = "FAIL";
                    ds["code"] = "FAIL";
                    ds["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ds["order_status"] = ls_func2 == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    _ret = "FAIL";
                    ds["code"] = "FAIL";
                    ds["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // result_msg, with its commas and colons removed, becomes both Message and sub_msg.
            _miscdata = ds.GetString("result_msg").Replace(",","").Replace(":","");
            ds["retcode"] = _ret;
            ds["Message"] = _miscdata;
            ds["sub_msg"] = _miscdata;
            ds["PayMent"] = payment;
            ds["total_amount"] = _sum_pay;
            // A successful cancel changes Status to 09 and sets a cancelled message; SaleMoney is
            // filled only by a successful non-cancel call.
            if (ls_func2 == "cancel")
            {
                if (_ret == "OK")
                {
                    ds["Status"] = "09";
                    ds["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (_ret == "OK") ds["SaleMoney"] = _sum_pay;
            }
            return ds;
        }
        /// <summary>
        /// 生成签名
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_md5 = string.Empty;
            string ls_md5org = string.Empty;
            // Example: "a=1&b=2" with secret S is hashed as "a=1&b=2&key=S", and the upper-case
            // MD5 hex is returned as the sign.
            ls_str = ls_str + "&key=" + as_apb_nonce;
            #region 生成md5签名,MD5以大写形式输出
            ls_md5 = g.xapi.md5(ls_str).ToUpper();
            #endregion
            return ls_md5;
        }
        /// <summary>
        /// 查询订单状态
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            // Func decides the service inside OnlinePay, so PayType here only matters when Func is
            // empty; keeping return_query skips the three-minute close.
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // The order number always comes from billid, replacing any order_sn already in js.
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;
        }
        public override object OnlinePayCancel(xdic js)
        {
            // A cancel sends total_fee and ScanPayNo as check_code for the order number taken from
            // billid.
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;
            // Gives "FAIL" on the first line, then "Status:01,Message:" followed by the exception
            // text.
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }
    }
    public class n_onlinepay_ylzfb : n_onlinepay_ylzf
    {
        /// <summary>
        /// Accepts total_fee, dynamic_id and billid as inputs, copying them to SaleMoney, ScanPayNo
        /// and order_sn before calling the base.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            // pay_type appears in none of the base allow-lists, so it stays in js but is not sent.
            js.SetItem("pay_type", "2");
            // Runs before the base overwrites total_fee, so the caller's total_fee becomes
            // SaleMoney only when SaleMoney is empty.
            if (js.GetItem("SaleMoney") == string.Empty) js.SetItem("SaleMoney", js.GetItem("total_fee"));
            js.SetItem("ScanPayNo", js.GetItem("dynamic_id"));
            js.SetItem("order_sn", js.GetItem("billid"));
            xdic ds = base.OnlinePay(js) as xdic;
            // These three fields copy SaleMoney, which the base sets only on a successful
            // non-cancel call.
            ds["total_amount"] = ds["SaleMoney"];
            ds["buyer_pay_amount"] = ds["SaleMoney"];
            ds["total_fee"] = ds["SaleMoney"];
            return ds;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
