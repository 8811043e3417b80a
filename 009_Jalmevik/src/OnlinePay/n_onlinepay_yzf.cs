/*
 * Builds barcode-pay, query, refund and reverse requests for a payment gateway from text templates
 * and fills their {name} placeholders from the caller's xdic. It signs the filled key text with an
 * upper-case MD5 and posts the form. OnlinePay pads the order number to 20 characters and converts
 * the amount to cents. It picks templates and URL by Func, logs the masked request and the reply,
 * and maps success and transStatus onto code, status fields and retcode. OnlinePayCancel and
 * GetOnlinePayResult only set Func and order fields before calling it.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Collections.Generic;
using g;

using Jalmevik.Forest;
namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yzf:n_onlinepay
    {
        /// <summary>
        /// Merchant number; with this or AppKey null, OnlinePay returns a failure result without
        /// sending anything.
        /// </summary>
        internal string MerchantId { get; set; }
        internal string subMerchantId { get; set; }
        /// <summary>
        /// Key placed as KEY= inside the signed text; the log masks its value.
        /// </summary>
        internal string AppKey { get; set; }
        /// <summary>
        /// Password sent as merchantPwd for refund and reverse; it becomes an empty string when
        /// null and is masked in the log when set.
        /// </summary>
        internal string MerchantPwd { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Only sets InterFaceType, which GenerateSign takes as its default type.
        /// </summary>
        public void CreateAndPay(string ls_input)
        {
            InterFaceType = "电信翼支付";
        }
        /// <summary>
        /// Writes request fields back into js, including the padded order number under out_trade_no
        /// and billid.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_parameters = string.Empty, ls_md5org = string.Empty, ls_md5 = string.Empty, ls_bank = string.Empty, ls_url = string.Empty;
            string ls_posturl = string.Empty;
            string method = "POST";
            string ls_sendparms = string.Empty, Subject = string.Empty,
                   _ret = string.Empty, _billid = string.Empty, _miscdata = string.Empty, as_operator = string.Empty,
                   as_oper_nonce = string.Empty, _func = string.Empty, _send = string.Empty, ns_resultmessage = string.Empty,
                   ls_sql = string.Empty, ls_para = string.Empty, _sum_pay = string.Empty, as_msg = string.Empty, fs = string.Empty;
            xdic returndata = new xdic();
            _func = js.GetItem("Func");
            Subject = this.Subject == null ? string.Empty : this.Subject;
            if (Subject == string.Empty) Subject = Options.GetString("WeiXin", "subject");
            if (Subject == string.Empty) Subject = "翼支付付款";
            // Missing configuration yields code FAIL with an errorMsg; retcode and Message are not
            // set on this path.
            if (this.MerchantId == null || this.AppKey == null)
            {
                _ret = "FAIL";
                returndata["code"] = "FAIL";
                returndata["order_status"] = "ORDER_FAIL";
                returndata["trade_status"] = "ORDER_FAIL";
                returndata["errorMsg"] = "用户未开通翼支付功能！";
            }
            else
            {
                // The order number comes from out_trade_no, then order_sn, then billid; only the
                // billid fallback is copied to order_sn.
                _billid = js.GetItem("out_trade_no");
                if (_billid == string.Empty)
                    _billid = js.GetItem("order_sn");
                if (_billid == string.Empty)
                {
                    _billid = js.GetItem("billid");
                    js["order_sn"] = _billid;
                }
                if (_billid.Length > 20)
                    throw new Exception("订单号长度超长!");
                // Short numbers are left-padded with timestamp digits to exactly 20. Example:
                // "12345" is prefixed with the first 15 characters of the 20-character
                // yyyyMMddHHmmssffffff text, which is the date, the time to seconds and one
                // fraction digit.
                if (_billid.Length < 20)
                {
                    as_msg = DateTime.Now.ToString("yyyyMMddHHmmssffffff").Substring(0, 20 - _billid.Length);
                    _billid = as_msg + _billid;
                    js.SetItem("out_trade_no", _billid);
                    // Storing the padded value in billid makes every {billid} placeholder use it,
                    // as do the oldOrderNo fields copied from it.
                    js["billid"] = _billid;
                }
                _sum_pay = js.GetItem("sum_pay");
                // The amount is sent in cents: sum_pay "12.34" becomes "1234", while ReqMoney
                // keeps the original. An empty or non-numeric sum_pay makes double.Parse throw.
                js.SetItem("SaleMoney", (double.Parse(_sum_pay) * 100).ToString("0"));
                js.SetItem("ReqMoney", _sum_pay);
                js.SetItem("subject", Subject);
                js.SetItem("merchantId", "商户号");
                js.SetItem("subMerchantId", "子商户号");
                js.SetItem("orderReqNo", "billid");
                js.SetItem("key", "key");
                js.SetItem("merchantId", this.MerchantId);
                js.SetItem("subMerchantId", this.subMerchantId);
                js.SetItem("key", this.AppKey);
                js.SetItem("orderReqNo", js.GetItem("billid"));
                // refundReqNo is a 17-character millisecond timestamp followed by part of the tick
                // count; only the cancel templates use it.
                as_msg = DateTime.Now.ToString("yyyyMMddHHmmssfff") + global::g.xapi.right(DateTime.Now.Ticks.ToString(), 3);
                js.SetItem("refundReqNo", as_msg);
                js.SetItem("merchantPwd", this.MerchantPwd == null ? string.Empty : this.MerchantPwd);
                js.SetItem("oldOrderNo", js.GetItem("billid"));
                js.SetItem("oldOrderReqNo", js.GetItem("billid"));
                // busdate defaults to now; it also drives the three-minute close in the query
                // mapping below.
                if (!js.ContainsKey("busdate"))
                    js["busdate"] = DateTime.Now;
                // orderDate is 14 digits, date and time to the second; the query branch cuts it to
                // the 8-digit date.
                js["orderDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
                if (_func == "createandpay")
                {
                    // In each branch ls_parameters is the signed text, with upper-case names and
                    // KEY included. ls_posturl is the form body, whose {sign} is filled after
                    // signing.
                    ls_parameters = "MERCHANTID={merchantId}&ORDERNO={billid}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}&BARCODE={ScanPayNo}&ORDERAMT={SaleMoney}&KEY={key}";
                    ls_posturl = "merchantId={merchantId}&subMerchantId={subMerchantId}&barcode={ScanPayNo}&orderNo={billid}&orderReqNo={orderReqNo}&channel=05&busiType=0000001&orderDate={orderDate}&orderAmt={SaleMoney}&productAmt={SaleMoney}&attachAmt=0&goodsName={subject}&storeId={organ}&backUrl=&ledgerDetail=&attach={organ}&mac={sign}";
                    ls_url = "https://webpaywg.bestpay.com.cn/barcode/placeOrder";
                }
                else if (_func == "query")
                {
                    js["orderDate"] = js.GetItem("orderDate").Substring(0, 8);
                    ls_parameters = "MERCHANTID={merchantId}&ORDERNO={billid}&ORDERREQNO={orderReqNo}&ORDERDATE={orderDate}&KEY={key}";
                    ls_posturl = "merchantId={merchantId}&orderNo={billid}&orderReqNo={orderReqNo}&orderDate={orderDate}&mac={sign}";
                    ls_url = "https://webpaywg.bestpay.com.cn/query/queryOrder";
                }
                else if (_func == "returngoods")
                {
                    // A refund uses the padded billid as the refund request number and the amount
                    // in cents as transAmt.
                    ls_parameters = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={oldOrderNo}&OLDORDERREQNO={oldOrderReqNo}&REFUNDREQNO={billid}&REFUNDREQDATE={orderDate}&TRANSAMT={SaleMoney}&LEDGERDETAIL=&KEY={key}";
                    ls_posturl = "merchantId={merchantId}&subMerchantId={subMerchantId}&merchantPwd={merchantPwd}&oldOrderNo={oldOrderNo}&oldOrderReqNo={oldOrderReqNo}&refundReqNo={billid}&refundReqDate={orderDate}&transAmt={SaleMoney}&ledgerDetail=&channel=05&mac={sign}&bgUrl=";
                    ls_url = "https://webpaywg.bestpay.com.cn/refund/commonRefund";
                }
                else if (_func == "cancel")
                {
                    // A reverse uses today's date and the generated refundReqNo rather than the
                    // order number as its refund request fields.
                    js["RefundReqDate"] = DateTime.Today.ToString("yyyyMMdd");
                    ls_parameters = "MERCHANTID={merchantId}&MERCHANTPWD={merchantPwd}&OLDORDERNO={billid}&OLDORDERREQNO={billid}&REFUNDREQNO={refundReqNo}&REFUNDREQDATE={RefundReqDate}&TRANSAMT={SaleMoney}&KEY={key}";
                    ls_posturl = "merchantId={merchantId}&subMerchantId={subMerchantId}&merchantPwd={merchantPwd}&oldOrderNo={oldOrderNo}&oldOrderReqNo={oldOrderReqNo}&refundReqNo={refundReqNo}&refundReqDate={RefundReqDate}&transAmt={SaleMoney}&channel=05&mac={sign}";
                    ls_url = "https://webpaywg.bestpay.com.cn/reverse/reverse";
                }

                // Each js key replaces a matching {key} in either template, ignoring case; the
                // posted value is URL-encoded and the signed value stays raw. A null value throws
                // from ToString, and the key and dictionary are printed before the exception is
                // rethrown.
                foreach (KeyValuePair<string, object> kvp in js)
                {
                    try
                    {

                        if (ls_posturl.ToLower().IndexOf("{" + kvp.Key.ToLower() + "}") >= 0)
                            ls_posturl = Regex.Replace(ls_posturl, "{" + kvp.Key.ToLower() + "}",
                                                 kvp.Value.ToString().urlencode(), RegexOptions.IgnoreCase);
                        if (ls_parameters.ToLower().IndexOf("{" + kvp.Key.ToLower() + "}") >= 0)
                            ls_parameters = Regex.Replace(ls_parameters, "{" + kvp.Key.ToLower() + "}",
                                                 kvp.Value.ToString(), RegexOptions.IgnoreCase);

                    }
                    catch
                    {
                        Console.WriteLine(kvp.Key + " error:\r\n" + js.to_string());
                        throw;
                    }
                }
                // The filled text already carries KEY=, so GenerateSign gets an empty second
                // argument.
                ls_md5 = GenerateSign(ls_parameters, "");
                ls_posturl = ls_posturl.Replace("{sign}", ls_md5);
                // Any brace left over means a placeholder had no js key; a createandpay call
                // without ScanPayNo, for example, leaves {ScanPayNo}. The request is then not
                // sent.
                if (ls_posturl.IndexOf("{") >= 0 || ls_posturl.IndexOf("}") >= 0 ||
                    ls_parameters.IndexOf("{") >= 0 || ls_parameters.IndexOf("}") >= 0)
                    throw new ServerWarningException("生成数据失败!");
                _send = n_httpobject.GetWebMethodResult(ls_url, method, null, ls_posturl);

                #region 保存缴费结果
                // The log lives under ResultFiles in one folder per day; errors creating or
                // writing it are ignored.
                fs = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                try
                {
                    if (!System.IO.Directory.Exists(fs))
                        System.IO.Directory.CreateDirectory(fs);
                    fs = fs + _billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    // The signed text is logged with the KEY value and the merchant password
                    // replaced by ***, followed by the raw reply.
                    string ls_log = ls_parameters.Replace("KEY=" + this.AppKey, "KEY=***");
                    if (!string.IsNullOrEmpty(this.MerchantPwd))
                        ls_log = ls_log.Replace(this.MerchantPwd, "***");
                    System.IO.File.WriteAllText(fs, ls_log + "\r\n\r\n" + _send, System.Text.Encoding.Default);
                }
                catch { }
                #endregion

                // When success is "true", the reply's result object becomes the returned
                // dictionary; otherwise the empty dictionary created at the start is filled.
                xdic ldata = g.xjson.to_object(_send) as xdic;
                _ret = ldata.GetString("success");
                if (_ret.ToLower() == "true")
                    returndata = ldata["result"] as xdic;
                returndata["payment"] = "翼支付";
                returndata["buyer_logon_id"] = returndata.GetString("buyer_email");
                returndata["extend_info_list"] = "0000";
                returndata["send_pay_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // transAmt is in cents: "1234" gives SaleMoney 12.34, while total_fee and
                // total_amount keep "1234".
                returndata["total_fee"] = returndata.GetString("transAmt");
                returndata["total_amount"] = returndata.GetString("transAmt");
                returndata["SaleMoney"] = returndata.GetDouble("transAmt") / 100;
                returndata["trade_no"] = _billid;
                // These defaults stand wherever the switch below does not overwrite them; a
                // waiting A status, for example, still reports pay_status SUCCESS.
                returndata["trade_status"] = "TRADE_SUCCESS";
                returndata["pay_status"] = "SUCCESS";
                returndata["retmsg"] = ldata.GetString("errorMsg");
                returndata["sub_msg"] = ldata.GetString("errorMsg");
                returndata["errorMsg"] = ldata.GetString("errorMsg");
                // A success value of "1" is handled like "true", but only "true" loaded the result
                // object above.
                switch (_ret.ToLower())
                {
                    case "1":
                    case "true":
                        returndata["PayMent"] = js["payment"];
                        // transStatus A means waiting, B paid and C failed; any other value is
                        // mapped as a failure.
                        _ret = returndata.GetItem("transStatus");
                        switch (_ret.ToUpper())
                        {
                            //等待支付
                            case "A":
                                _ret = "WAIT";
                                returndata["code"] = "WAIT_BUYER_PAY";
                                returndata["order_status"] = "TRADE_SUCCESS";
                                returndata["trade_status"] = "WAIT_BUYER_PAY";
                                if (_func == "query")
                                {
                                    // For query only, a wait lasting three minutes past busdate is
                                    // reported as closed, while retcode stays WAIT. Example:
                                    // busdate 10:00 checked at 10:03 gives code FAIL and
                                    // TRADE_CLOSED.
                                    ls_parameters = js.GetItem("busdate");
                                    //超过3分钟取消订单
                                    if (ls_parameters.IsDateTime())
                                    {
                                        if (DateTime.Now >= DateTime.Parse(ls_parameters).AddMinutes(3))
                                        {
                                            returndata["code"] = "FAIL";
                                            returndata["order_status"] = "FAIL";
                                            returndata["order_status"] = "ORDER_FAIL";
                                            returndata["trade_status"] = "TRADE_CLOSED";
                                            returndata["pay_status"] = "FAIL";
                                            ldata["result_message"] = "订单已撤销";
                                        }
                                    }
                                }
                                break;
                            //支付成功
                            case "B":
                                _ret = "OK";
                                returndata["Status"] = "00";
                                returndata["code"] = "SUCCESS";
                                returndata["order_status"] = "SUCCESS";
                                returndata["trade_status"] = "TRADE_SUCCESS";
                                break;
                            //支付失败
                            case "C":
                                _ret = "FAIL";
                                returndata["code"] = "FAIL";
                                returndata["order_status"] = "FAIL";
                                returndata["order_status"] = _func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                                returndata["trade_status"] = "TRADE_CLOSED";
                                returndata["pay_status"] = "FAIL";
                                ldata["result_message"] = "订单已撤销";
                                break;
                            //其他状态
                            default:
                                _ret = "FAIL";
                                returndata["code"] = "FAIL";
                                returndata["order_status"] = _func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                                returndata["trade_status"] = "ORDER_FAIL";
                                returndata["pay_status"] = "FAIL";
                                break;
                        }
                        break;
                    case "0":
                    case "false":
                        // A false reply fails a query outright but leaves other calls at
                        // WAIT_BUYER_PAY with no code set.
                        returndata["pay_status"] = "FAIL";
                        if (_func == "query")
                        {
                            returndata["code"] = "FAIL";
                            returndata["order_status"] = "ORDER_FAIL";
                            returndata["trade_status"] = "ORDER_FAIL";
                        }
                        else
                        {
                            returndata["order_status"] = _func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                            returndata["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    default:
                        returndata["pay_status"] = "FAIL";
                        returndata["order_status"] = _func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        returndata["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }

                // retcode is WAIT, OK or FAIL after the transStatus mapping, but holds the raw
                // success text, such as "false", on the other paths.
                returndata["retcode"] = _ret;
                // Message and sub_msg repeat the errorMsg copied from the reply.
                returndata["Message"] = ForestJson.GetItem(returndata, "errorMsg");
                returndata["sub_msg"] = ForestJson.GetItem(returndata, "errorMsg");
            }
            return returndata;
        }
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_md5org = string.Empty, ls_md5 = string.Empty, ls_type = string.Empty;
            if (as_type == string.Empty)
                as_type = this.InterFaceType;

            // Hashing depends on the runtime type name, so only an exact n_onlinepay_yzf instance
            // gets the upper-case MD5; any subclass gets an empty string.
            ls_type = this.GetType().Name;

            switch (ls_type)
            {
                case "n_onlinepay_yzf":
                    ls_md5 = global::g.xapi.md5(ls_str).ToUpper();
                    break;
                default:
                    break;
            }
            return ls_md5;
        }
        public override object OnlinePayCancel(xdic js)
        {
            // The reverse uses the order number from billid, which OnlinePay pads when it is
            // shorter than 20 characters.
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            object obj = OnlinePay(js);
            return obj;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // Passing billid as out_trade_no lets an already padded 20-character number through
            // OnlinePay unchanged.
            js["Func"] = "query";
            js["orderid"] = js["billid"];
            js["out_trade_no"] = js["billid"];
            object obj = OnlinePay(js);
            return obj;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;
            // Gives "ORDER_FAIL", then "trade_status = FAIL", then the exception message, each on
            // its own line.
            ret = "ORDER_FAIL\r\n";
            ret += string.Format("trade_status = FAIL\r\n");
            ret += ex.Message;
            return ret;
        }

        public override string ExecFunction(object obj1)
        {
            return DllExecuteOnlinePay(obj1);
        }
    }
}
