/*
 * Sends scan-to-pay, query, cancel and refund requests to an online payment gateway and turns the
 * gateway's reply into the status dictionary the caller reads. OnlinePay does the work. It fills
 * defaults in the input dictionary, picks an endpoint and an allowed field list from Func (or
 * PayType), and signs the sorted non-empty allowed fields with an MD5 of their query string plus
 * the secret key. It then posts the request as JSON and logs the exchange to a dated file. The
 * gateway's codes are mapped to Status, code, order_status and trade_status values.
 * GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before calling
 * OnlinePay, so they share its defaults and mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_jdf : n_onlinepay
    {
        /// <summary>
        /// Filled from sys_config at the start of each OnlinePay call: store_id from AppID,
        /// merchant_id from openid and key from SecretKey. key is used only as the MD5 signing
        /// secret and is not placed in the request.
        /// </summary>
        internal string store_id { get; set; }
        internal string merchant_id { get; set; }
        internal string device_id { get; set; }
        internal string key { get; set; }
        public string Subject { get; set; }

        public n_onlinepay_jdf() {
        }

        /// <summary>
        /// Changes js in place (order_sn, cur_pay, organ, Total, SaleMoney) and returns a new xdic.
        /// These cases throw: an order number over 20 characters, a missing or non-positive amount
        /// when paying, and network failures other than a DNS failure while paying.
        /// </summary>
        public override object OnlinePay(xdic js) {
            string ls_sql = string.Empty;
            string ls_msg = string.Empty;
            string ls_str = string.Empty;
            string ls_err = string.Empty;
            string ls_temp = string.Empty;
            string ls_path = string.Empty;
            string ls_post = "POST";
            string ls_biz = string.Empty;
            string ls_fields = string.Empty;
            string ls_subject = string.Empty;
            string ls_func = string.Empty;
            string ls_error = string.Empty;
            string ls_timestamp = string.Empty;
            string transid = string.Empty;
            string container = string.Empty;
            string down = string.Empty;
            string out_trade_no = string.Empty;
            string ls_write = string.Empty;
            string ls_status = string.Empty;
            string ls_json = string.Empty;
            string sum = string.Empty;
            string errorcode = string.Empty;
            string ls_value = string.Empty;
            string bill_id = string.Empty;
            double ldec_value = 0.0;
            string ls_nonce = string.Empty;
            string ls_bc = string.Empty;
            string pay_type = js.GetItem("payment");
            string errormsg = string.Empty;
            string rets = string.Empty;
            string ps_scanpayno = string.Empty;
            string ls_pay = string.Empty;
            string ls_sign = string.Empty;
            xdic json = new xdic();
            xdic biz_content = new xdic();
            xdic json_msg = null;
            string ls_pn = string.Empty;
            string prename = string.Empty;
            DateTime now_datetime = DateTime.Now;
            bool dns_error = false;
            // Subject falls back to Options WeiXin/subject, then to a fixed text; the result is
            // sent as both shop_name and shop_desc.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && this.Options != null) ls_subject = this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            if (this.sys_config != null) {
                store_id = sys_config.GetItem("AppID");
                merchant_id = sys_config.GetItem("openid");
                key = sys_config.GetItem("SecretKey");
            }
            // ls_pay is still empty here, so the amount comes from sum_pay; it is written back as
            // SaleMoney and, on success, reported as the paid amount.
            if (ls_pay == string.Empty || !ls_pay.IsNumber()) ls_pay = js.GetItem("sum_pay");
            out_trade_no = js.GetItem("order_sn");
            // An empty order_sn is replaced by billid, which is also written back so later steps
            // and the caller see the same number.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if(out_trade_no==string.Empty) {
                out_trade_no = js.GetItem("billid");
                js["order_sn"] = out_trade_no;
            }
            ls_func = js.GetItem("Func");
            if (ls_func == string.Empty) ls_func = js.GetItem("PayType");
            // cur_pay falls back through total_fee, SaleMoney, pay_total and Total in that order;
            // for example, with no cur_pay or total_fee but SaleMoney "12.50", cur_pay becomes
            // "12.50".
            if (js.GetItem("cur_pay") == string.Empty) {
                js["cur_pay"] = js["total_fee"];
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["pay_total"];
                }
                if (js.GetItem("cur_pay") == string.Empty) {
                    js["cur_pay"] = js["Total"];
                }
            }
            // When paying, an order number shorter than 10 characters is replaced by a 20-character
            // one: the current Ticks value plus enough leading digits of the timestamp to fill 20.
            // For example, an 18-digit Ticks takes the first 2 characters of "yyyyMMddHHmmssfff".
            // The new number is written back to order_sn.
            if (out_trade_no.Length < 10 && ls_func == "createandpay") {
                out_trade_no = DateTime.Now.Ticks.ToString();
                ls_temp = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20-out_trade_no.Length);
                out_trade_no = ls_temp + out_trade_no;
                js.SetItem("order_sn", out_trade_no);
            }
            // organ comes from the input, else Options Main/Organ, else "0000".
            ls_err = js.GetItem("organ");
            if (ls_err == string.Empty && this.Options != null) {
                js.SetItem("organ", this.Options.GetString("Main", "Organ"));
                ls_err = js.GetItem("organ");
            }
            if (ls_err == string.Empty) js.SetItem("organ", "0000");
            // The first two characters of the scanned code choose the PayMent label, such as "28"
            // for one wallet and "10" to "15" for another; an unmatched prefix keeps the payment
            // value from the input.
            ps_scanpayno = js.GetItem("ScanPayNo");
            if (ps_scanpayno != string.Empty) {
                switch (ps_scanpayno.Substring(0, 2)) {
                    case "28":
                        pay_type = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        pay_type = "微信";
                        break;
                    case "51":  //翼支付
                        pay_type = "翼支付";
                        break;
                    case "62":
                        pay_type = "银联云闪付";
                        break;
                    case "01":
                        pay_type = "数币";
                        break;
                    case "xx":
                        pay_type = "百度";
                        break;
                }
            }
            // Func chooses the endpoint path and a comma-wrapped list of field names. Fields not
            // in the list are removed before signing. An unknown Func leaves the list empty, so
            // every non-empty field is removed.
            switch (ls_func) {
                case "createandpay":    //微信反扫
                    #region 微信反扫
                    ls_value = js.GetItem("cur_pay");
                    // A scan payment needs a numeric cur_pay above zero, which is also copied to
                    // Total.
                    if (ls_value == string.Empty || base_function.IsNumber(ls_value) == false) {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ldec_value = double.Parse(ls_value);
                    if (ldec_value <= 0) throw new Exception("收银金额错误！");
                    ls_value = js.GetItem("cur_pay");
                    if (base_function.IsNumber(ls_value)) js["Total"] = ls_value;
                    ls_fields = ",store_id,merchant_id,other_no,code,total_amount,shop_price,device_id,device_type,shop_name,shop_desc,remark,";
                    ls_path = "/api/devicepay/scan_pay";
                    #endregion
                    break;
                case "close":   //关闭订单
                    // close and cancel use the same endpoint and fields.
                    ls_fields = ",store_id,config_id,out_trade_no,device_id,device_type,sign,";
                    ls_path = "/api/devicepay/order_pay_cancel";
                    break;
                case "cancel":  //撤消订单
                    ls_fields = ",store_id,config_id,out_trade_no,device_id,device_type,sign,";
                    ls_path = "/api/devicepay/order_pay_cancel";
                    break;
                case "return":  //退货
                    ls_fields = ",store_id,merchant_id,out_trade_no,refund_no,refund_amount,device_id,device_type,sign,";
                    ls_path = "/api/devicepay/refund";
                    break;
                case "query":   //查询
                case "refresh":
                    ls_fields = ",store_id,merchant_id,other_no,out_trade_no,device_id,device_type,sign,";
                    ls_path = "/api/devicepay/order_query";
                    break;
                default:
                    break;
            }
            // Every field any Func can use is filled here. other_no, out_trade_no and refund_no
            // all get the same order number, and the filter below keeps only the chosen fields.
            json["store_id"] = this.store_id;
            json["merchant_id"] = this.merchant_id;
            json["other_no"] = out_trade_no;
            json["code"] = js["ScanPayNo"];
            json["total_amount"] = js["cur_pay"];
            json["shop_price"] = js["cur_pay"];
            json["device_id"] = this.device_id;
            json["device_type"] = "face_f4";
            json["shop_name"] = ls_subject;
            json["shop_desc"] = ls_subject;
            json["remark"] = "";
            json["out_trade_no"] = out_trade_no;
            json["refund_no"] = out_trade_no;
            json["refund_amount"] = js["cur_pay"];
            // OrderBy buffers the entries on first enumeration, so removing keys inside the loop
            // does not disturb it. Null or empty values are left out of the signed string but stay
            // in json. For a query with order "A1", the string is
            // "device_type=face_f4&merchant_id=..&other_no=A1&out_trade_no=A1&store_id=..".
            var orderby = json.OrderBy(s => s.Key);
            ls_msg = string.Empty;
            ls_write = string.Empty;
            foreach (KeyValuePair<string, object> item in orderby) {
                if (item.Value == null) continue;
                if (item.Value.ToString() == string.Empty) continue;
                if (ls_fields.IndexOf("," + item.Key.ToLower() + ",") < 0) {
                    json.Remove(item.Key);
                    continue;
                }
                switch (item.Key) {
                    case "biz_content":
                        ls_msg += item.Key + "=" + biz_content.to_string() + "&";
                        break;
                    default:
                        ls_msg += item.Key + "=" + item.Value.ToString() + "&";
                        break;
                }
            }
            if (ls_msg.EndsWith("&")) ls_msg = ls_msg.Substring(0, ls_msg.Length - 1);
            // The signature covers the string without sign and is then added to json. The body
            // posted is json as JSON, not the query string.
            ls_sign = this.GenerateSign(ls_msg, this.key);
            json["sign"] = ls_sign;
            ls_msg = json.to_string();
            ls_path = "https://pay.zgjindoufu.com/" + ls_path;
            try {
                // Each call logs to ResultFiles\<date>\<order>_<ticks>.txt under the application
                // path; the directory is created on first use.
                down = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(down)) System.IO.Directory.CreateDirectory(down);
                down = down + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                ls_write = n_httpobject.GetWebMethodResult(ls_path, ls_post, null, ls_msg, null, "application/json", 2);
                // A reply shorter than 10 characters raises ServerWarningException, which the
                // catch rethrows because it is not a DNS failure.
                if (ls_write == null || ls_write.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                json_msg = xjson.to_object(ls_write) as xdic;
                ls_write = json_msg.to_string();
            } catch (Exception ex) {
                ls_write = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // A DNS failure while paying becomes a reply with result_code DNSERROR, so the
                // mapping below reports failure instead of throwing. json keeps its code, err_msg
                // and sub_msg, with single quotes stripped from the message.
                if(ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve"))) {
                    dns_error = true;
                    json = new xdic();
                    json["code"] = "DNS Error!";
                    json["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    json["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    json_msg = new xdic();
                    json_msg["result_code"] = "DNSERROR";
                    json_msg["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                } else
                    throw ex;
            } finally {
                try {
                    // Runs on both success and rethrow, writing the URL, input, request body and
                    // reply or error; failures to write are ignored.
                    System.IO.File.WriteAllText(down, ls_path + "\r\n\r\n" + js.to_string() + "\r\n\r\n" + ls_msg + "\r\n\r\n" + ls_write, Encoding.Default);
                } catch { }
            }
            // Outside the DNS case, the result starts from an empty dictionary and SaleMoney in js
            // is set to the sum_pay amount.
            if (!dns_error) {
                js.SetItem("SaleMoney", ls_pay);
                json = new xdic();
            }
            json["Status"] = "01";
            // An uppercased return_code of "FALL" is kept; otherwise result_code is used exactly
            // as sent, so its case must match the labels below.
            transid = json_msg.GetString("return_code").ToUpper();
            switch (transid) {
                case "FALL":
                    break;
                default:
                    transid = json_msg.GetString("result_code");
                    break;
            }
            switch (transid) {
                case "REVOKED_ERROR":
                    // A revoke error on an order that already has a pay_time longer than 6
                    // characters counts as paid; otherwise it is treated as still waiting.
                    if(js.GetString("pay_time").Length > 6) {
                        transid = "OK";
                        json["code"] = "SUCCESS";
                        json["Status"] = "00";
                        json["order_status"] = "SUCCESS";
                        json["trade_status"] = "TRADE_SUCCESS";
                    } else
                        goto case "USERPAYING";
                    break;
                case "USERPAYING":
                case "REVOKING":
                    transid = "WAIT";
                    // On a query, a wait that has lasted 3 minutes past busdate becomes a timeout
                    // failure; for example, busdate 10:00:00 and now 10:03:00 give FAIL. The break
                    // leaves the switch before the waiting fields are set.
                    if(ls_func=="query") {
                        ls_value = js.GetItem("busdate");
                        if(ls_value.IsDateTime()) {
                            if(DateTime.Now >= DateTime.Parse(ls_value).AddMinutes(3)) {
                                json_msg["result_message"] = "订单支付超时失败！";
                                transid = "FAIL";
                                json["code"] = "FAIL";
                                json["order_status"] = "FAIL";
                                json["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    json_msg["result_message"] = "正在等待用户输入密码！";
                    json["code"] = "WAIT_BUYER_PAY";
                    json["order_status"] = "TRADE_SUCCESS";
                    json["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                // On success, SaleMoney and total_amount report the sum_pay amount, not the
                // gateway's figure.
                case "SUCCESS":
                    transid = "OK";
                    json["code"] = "SUCCESS";
                    json["Status"] = "00";
                    json["order_status"] = "SUCCESS";
                    json["trade_status"] = "TRADE_SUCCESS";
                    json["SaleMoney"] = json["total_amount"] = ls_pay;
                    break;
                // The second order_status assignment replaces the first, giving ORDER_FAIL for a
                // scan payment and FAIL otherwise.
                case "FALL":
                case "CLOSED":
                case "REVOKED":
                case "DNSERROR":
                    transid = "FAIL";
                    json["code"] = "FAIL";
                    json["order_status"] = "FAIL";
                    json["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    json["trade_status"] = "TRADE_CLOSED";
                    json_msg["result_message"] = "订单已撤销";
                    break;
                case "NOTFOUND":
                    transid = "ORDER_FAIL";
                    json["code"] = "ORDER_FAIL";
                    json["order_status"] = "ORDER_FAIL";
                    json["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    transid = "FAIL";
                    json["code"] = "FAIL";
                    json["order_status"] = "FAIL";
                    json["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    json["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // Message and sub_msg come from result_message, which the cases above may have
            // overwritten.
            json["retcode"] = transid;
            ls_error = json_msg.GetString("result_message");
            json["Message"] = ls_error;
            json["sub_msg"] = ls_error;
            json["PayMent"] = pay_type;
            // A successful cancel gets Status "09"; otherwise Status stays "01", or "00" on
            // success.
            if (ls_func == "cancel") if (transid == "OK") {
                    json["Status"] = "09";
                    json["Message"] = "订单已取消!";
                }
            return json;
        }

        /// <summary>
        /// Returns the MD5 of the string plus "&amp;key=" and the second argument, which OnlinePay
        /// passes as the secret key; the other two parameters are not used.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "") {
            string ret = string.Empty;
            string nonce = as_apb_nonce;
            ret = (ls_str + "&key=" + nonce).md5();
            return ret;
        }

        /// <summary>
        /// Keeps Func "return_query" if given, else sets "query", and uses billid as the order
        /// number before running OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(xdic js) {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_json = OnlinePay(js);
            return ls_json;
        }

        /// <summary>
        /// Forces the cancel endpoint and uses billid as the order number.
        /// </summary>
        public override object OnlinePayCancel(xdic js) {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object ls_json = OnlinePay(js);
            return ls_json;
        }

        /// <summary>
        /// Formats a failure as "FAIL" on one line followed by the Status 01 text and the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex) {
            string ret = string.Empty;
            ret = "FAIL\n";
            ret += "Status:01,Message:" + ex.Message;
            return ret;
        }

        public override string ExecFunction(object ls_input) {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
