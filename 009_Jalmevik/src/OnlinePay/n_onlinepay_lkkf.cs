/*
 * Sends scan-to-pay and coupon requests to a payment service over HTTPS and turns each JSON reply
 * into the flat result dictionary that callers read. Init must run first: it fetches merchantNo,
 * AppSecret and Expire_time for the configured Store_no, and both request builders put these into
 * the headers and into the MD5 signature. OnlinePay handles createandpay, query, cancel and
 * return. GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before
 * calling it. Input whose payment is the coupon label, and WkqProcess calls, go to WkqOnlinePay
 * instead. Each call that reaches the service attempts to write a request/response log under a
 * per-day ResultFiles folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;
using System.IO;
using System.Diagnostics;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Credentials live on the instance, so one Init serves every later payment call on the same
    /// object until Expire_time passes.
    /// </summary>
    public class n_onlinepay_lkkf : n_onlinepay
    {
        /// <summary>
        /// Set by Init from the token reply's merchant_no. It is sent as the merchantno header and
        /// is part of every signature string.
        /// </summary>
        internal string merchantNo { get; set; }
        /// <summary>
        /// Set by Init from the token reply's merchant_key. It is sent as the merchantkey header
        /// and is part of every signature string.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// While this is later than now and both credentials are non-empty, Init skips the token
        /// request.
        /// </summary>
        internal DateTime Expire_time { get; set; }
        /// <summary>
        /// Init refuses to run when this is null or empty. It is sent as store_no in every request
        /// body.
        /// </summary>
        internal string Store_no { get; set; }
        /// <summary>
        /// Only copied into coupon results from WkqOnlinePay.
        /// </summary>
        internal string ShoppingBagCode { get; set; }

        /// <summary>
        /// Normalises the caller's dictionary in place: order_sn, cur_pay, organ, bankType and
        /// salesitems are written back into js. It then posts one request chosen by Func (or
        /// PayType) and maps the reply's code and data.transaction_status onto Status,
        /// order_status, trade_status and retcode (OK, FAIL or WAIT).
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string operator_id = string.Empty;
            string body = string.Empty;
            string meta_out_type = string.Empty;
            string meta_out_desc = string.Empty;
            string out_trade_no = string.Empty; ;
            string method = "POST";
            string data = string.Empty;
            string resultString = string.Empty;
            string context_URI = string.Empty;
            string back_code = string.Empty;
            string result = string.Empty;
            string result_message = string.Empty;
            string requestId = string.Empty;
            string ls_full_string = string.Empty;
            double amount = 0;
            string SaleMoney = string.Empty;
            string payment = string.Empty;
            string scan_pay_no = string.Empty;
            string shop_id = string.Empty;
            string system_ref = string.Empty;
            string token = string.Empty;
            string key = string.Empty;

            object[] goods_list_array = null;


            // Coupon payments are routed away before any field of js is touched, so none of the
            // normalisation below applies to them.
            if (js.GetString("payment") == "微卡券")
            {
                return WkqOnlinePay(js);
            }
            if (body == string.Empty) body = "微信支付付款";
            Forest.ForestJson.SetItem(js, "subject", body);
            // A fresh 32-character nonce_str is written on every call. Its only later use is as
            // requestId.
            Forest.ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0,32));
            SaleMoney = Forest.ForestJson.GetItem(js, "SaleMoney");
            // SaleMoney falls back to sum_pay when it is missing or not numeric. It is only echoed
            // back in successful results, not sent to the service.
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney)) SaleMoney = Forest.ForestJson.GetItem(js, "sum_pay");
            out_trade_no = Forest.ForestJson.GetItem(js, "order_sn");
            // The length limit of 20 is checked only on order_sn as supplied, before the billid
            // fallback.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            requestId = js.GetString("nonce_str");

            string func = Forest.ForestJson.GetItem(js, "Func");
            if (func == string.Empty) func = Forest.ForestJson.GetItem(js, "PayType");

            // cur_pay is the single amount field used later. When it is empty, the first non-empty
            // value among total_fee, SaleMoney, pay_total and Total is copied in. Each assignment
            // writes the raw value, even null, before the next check.
            if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];//无论如何金额统一 cur_pay ,根据场景
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // Short order numbers on a new payment are replaced by a 20-character one: the tick
            // count, prefixed with as many leading characters of a timestamp as are needed. For
            // example, an 18-digit tick string takes a 2-character prefix.
            if (out_trade_no.Length < 10 && func == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                meta_out_type = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = meta_out_type + out_trade_no;
                Forest.ForestJson.SetItem(js, "order_sn", out_trade_no);
            }
            // organ comes from js, then from the Main/Organ option, and is written back as "0000"
            // when both are empty.
            system_ref = Forest.ForestJson.GetItem(js, "organ");
            if(system_ref==string.Empty && this.Options != null)
            {
                system_ref = this.Options.GetString("Main","Organ");
                Forest.ForestJson.SetItem(js, "organ", system_ref);
            }
            if (system_ref == string.Empty)
                Forest.ForestJson.SetItem(js, "organ", "0000");

            scan_pay_no = Forest.ForestJson.GetItem(js, "ScanPayNo");


            // The first two characters of the scanned code pick the wallet label returned as
            // payment, and for some prefixes the bankType written into js. Prefixes not listed
            // leave payment empty and bankType unchanged.
            if (scan_pay_no != string.Empty)
            {
                switch (scan_pay_no.Substring(0, 2))
                {

                    case "28":
                        payment = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        payment = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "JD":
                        payment = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        payment = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }

            // salesitems rows gain goods_id, goods_name, quantity and price here. The request loop
            // further down recomputes quantity and price in cents for the same rows.
            goods_list_array = js["salesitems"] as object[];

            //order_detail

            if (goods_list_array != null)
            {
                foreach (xdic it in goods_list_array)
                {
                    it["goods_id"] = it["barcode"];
                    it["goods_name"] = it["name"];
                    it["quantity"] = it.GetDecimal("amount");
                    // Divides by amount, so every row needs a non-zero amount.
                    it["price"] = Math.Round(it.GetDecimal("sum_sell")/it.GetDecimal("amount"),2);
                    
                }
            }
            else
            {
                // When no item array is given, salesitems can be rebuilt from a goodsinfo string.
                js["salesitems"] = js["organ"];
                if (js["goodsinfo"] != null && js["goodsinfo"] is string)
                {
                    List<xdic> li_goodsinfo = new List<xdic>();
                    // Both ';' and ',' separate entries, and '&', '=' and quote characters are
                    // stripped. Each entry must be barcode|name|amount|sum_sell with four
                    // non-empty parts, or it is skipped. For example,
                    // "6901|Tea|2|7.00;6902|Cup|1|3.50" gives two rows.
                    var ls_goodsinfo_array = Forest.ForestJson.GetItem(js, "goodsinfo").Replace(";", ",").Replace("&", "").Replace("=", "").Replace("\"", "").Replace("\'", "").Split(',');
                    foreach(var one in ls_goodsinfo_array)
                    {
                        var ls_goodsinfo = one.Split('|');
                        if (ls_goodsinfo.Length != 4) continue;

                        if (ls_goodsinfo[0] == string.Empty || ls_goodsinfo[1] == string.Empty ||ls_goodsinfo[2]==string.Empty || ls_goodsinfo[3] == string.Empty) continue;

                        xdic oit = new xdic();
                        oit["barcode"] = ls_goodsinfo[0];
                        oit["name"] = ls_goodsinfo[1];
                        oit["amount"] = ls_goodsinfo[2];
                        oit["sum_sell"] = ls_goodsinfo[3];

                        li_goodsinfo.Add(oit);
                    }
                    js["salesitems"] = li_goodsinfo.ToArray();
                }
            }
            // Func selects the service path appended to the base URL. Only createandpay checks the
            // amount here.
            switch (func)
            {
                case "createandpay":
                    //发起支付
                    string ls_cur_pay = Forest.ForestJson.GetItem(js, "cur_pay");

                    // A payment with an empty, non-numeric or non-positive cur_pay is rejected
                    // before any request is sent. For example, "0" fails the second check.
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    else
                    {
                        double cur_pay = double.Parse(ls_cur_pay);
                        if (cur_pay <= 0) throw new Exception("收银金额错误！");

                        ls_cur_pay = Forest.ForestJson.GetItem(js, "cur_pay");
                        // Total is overwritten with cur_pay, so it matches the amount that is
                        // sent.
                        if (base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
                        data = "store_no,operator,barcode,amount,order_no,iteminfo,itemlist";
                        context_URI = "Pay";

                    }
                    break;
                case "query":
                    //微支付
                    data = "store_no,order_no";
                    context_URI = "Query";
                    break;
                case "cancel":
                        //微支付
                    data = "store_no,order_no";
                    context_URI = "Cancel";
                    break;
                case "return":
                    //微支付

                    data = "store_no,operator,amount,refund_amount,order_no,refund_no,refund_desc";
                    context_URI = "Refund";
                    break;
                default:
                    break;
            }
            // The body holds every field below whatever Func is, so query and cancel requests also
            // carry barcode, amount and refund fields.
            xdic rq = new xdic();
            rq["store_no"] = this.Store_no;
            rq["operator"] = js["receid"];
            rq["barcode"] = js["ScanPayNo"];
            // The amount is sent in whole cents, truncated. For example, cur_pay 12.345 becomes
            // 1234, and a refund uses the same value.
            rq["amount"] = Math.Truncate(js.GetDecimal("cur_pay")*100);
            rq["order_no"] = out_trade_no;
            rq["iteminfo"] = body;
            rq["refund_amount"] = rq["amount"];
            rq["refund_no"] = out_trade_no;
            rq["refund_desc"] = "退款";

            // This is reached both for the caller's array and for rows rebuilt from goodsinfo,
            // since a typed array of xdic also matches object[].
            if (js.ContainsKey("salesitems") && js["salesitems"] is object[])
            {
                goods_list_array = js["salesitems"] as object[];

                foreach (xdic one in goods_list_array)
                {
                    if (one == null) continue;

                    one["item_no"] = one.GetString("barcode");
                    one["item_name"] = one.GetString("name");
                    one["quantity"] = one.GetDecimal("amount");
                    // Price is sent per unit in cents, rounded down. For example, amount 2 with
                    // sum_sell 7.00 gives price 350 and quantity 2.
                    one["price"] = Math.Floor(one.GetDecimal("sum_sell") / one.GetDecimal("amount") * 100);
                    // A fractional amount (weighed goods) is sent as one unit priced at the whole
                    // line. For example, amount 0.5 with sum_sell 4.99 gives quantity 1 and price
                    // 499.
                    if (one.GetDecimal("amount")!=Math.Floor(one.GetDecimal("amount")))
                    {
                        one["quantity"] = 1;
                        one["price"] = Math.Floor(one.GetDecimal("sum_sell") * 100);
                    }else
                    {
                        one["quantity"] = Math.Floor(one.GetDecimal("amount"));
                    }
                    one["promotion_type"] = 0;
                    // The source keys are removed so they do not travel in the itemlist. This
                    // changes the caller's rows in place.
                    one.Remove("code");
                    one.Remove("barcode");
                    one.Remove("name");
                    one.Remove("amount");
                    one.Remove("sum_sell");
                }
                rq["itemlist"]= goods_list_array;
            }

            
            string nonce = xapi.unixtime(DateTime.Now.AddHours(8)).ToString();
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // The timestamp header is milliseconds since the Unix epoch in UTC, and it is the
            // first part of the signed string.
            nonce = Convert.ToInt64(ts.TotalMilliseconds).ToString();
            string sxnonce = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
            string rqstr = xjson.to_string(rq);
            string rqdata = nonce + sxnonce + merchantNo + AppSecret + rqstr;
            string sign = string.Empty;
            // GenerateSign builds the same string, timestamp + nonce + merchantNo + AppSecret +
            // body, so both lines yield the same uppercase MD5.
            sign = GenerateSign(rqstr, sxnonce, nonce, "");
            sign = xapi.md5(rqdata).ToUpper();

            xdic header = new xdic("merchantno", merchantNo, "merchantkey", AppSecret, "timestamp", nonce, "nonce", sxnonce, "signature", sign, "Pragma", "no-cache");

            context_URI = "https://www.liankeonline.com/quickpay/" + context_URI;
            // One log file per call is written under ResultFiles/<yyyy-MM-dd>, named from the
            // order number and the tick count. Failures while writing the log are swallowed, so
            // logging never changes the result.
            string full_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!System.IO.Directory.Exists(full_path)) System.IO.Directory.CreateDirectory(full_path);
            xdic xs_json = null;
            try
            {

                full_path = full_path + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                resultString = n_httpobject.GetWebMethodResult(context_URI, method, null, xjson.to_string(rq), header, "application/json");
                try
                {
                    System.IO.File.WriteAllText(full_path, context_URI + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nreqeust:\r\n" + xjson.to_string(rq) + "\r\n\r\n" + resultString, System.Text.Encoding.Default);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.WriteAllText(full_path, context_URI + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + rqstr + "\r\n\r\n" + resultString + "\r\n\r\n\r\n" + ex.Message + "\r\n\r\n\r\n" + ex.StackTrace, System.Text.Encoding.Default);
                }
                catch { }
                // Only a name-resolution failure during createandpay becomes a DNSERROR reply.
                // Every other transport error is rethrown to the caller after logging.
                if (func == "createandpay" && (ex.Message.IndexOf("未能解析此远程名称") >= 0 || ex.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    xs_json = new xdic();
                    xs_json["code"] = "DNS Error!";
                    xs_json["status"] = "DNSERROR";
                    xs_json["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            // The reply is parsed as a JSON object. Status starts as "01" and becomes "00" only on
            // success.
            if (xs_json == null) xs_json = xjson.to_object(resultString) as xdic;
            back_code = xs_json.GetString("code");
            xs_json["Status"] = "01";
            switch (back_code)
            {
                case "SUCCESS":
                    back_code = "OK";
                    xs_json["Status"] = "00";
                    xs_json["order_status"] = "SUCCESS";
                    xs_json["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    back_code = "FAIL";
                    result_message = xs_json.GetString("msg");
                    // For createandpay, any failure reply is ORDER_FAIL. For other calls,
                    // ORDER_FAIL is used only when msg contains one of the listed phrases for a
                    // cancelled, missing or unsuccessful transaction; any other message gives a
                    // plain FAIL.
                    if (func != "createandpay"
                        && result_message.IndexOf("用户取消支付") < 0
                        && result_message.IndexOf("找不到对应的单据") < 0
                        && result_message.IndexOf("查询聚合支付流水失败") < 0
                        && result_message.IndexOf("流水记录不存在") < 0
                        && result_message.IndexOf("支付不成功") < 0
                        && result_message.IndexOf("交易不存在") < 0)
                        xs_json["order_status"] = "FAIL";
                    else
                        xs_json["order_status"] = "ORDER_FAIL";
                    xs_json["trade_status"] = "ORDER_FAIL";

                    break;

            }
            if (back_code == "OK")
            {
                // A cancel reply carries data as the text "true", which is mapped to CLOSED. Other
                // calls read data.transaction_status, and a missing data object leaves result
                // null, which falls to the WAIT branch.
                result = xs_json.GetString("data");
                if(func== "cancel")
                {
                    if (result == "true")
                        result = "CLOSED";
                    else
                    {
                        result = "";
                    }
                }
                else
                {
                    var data_item = xs_json["data"] as xdic;
                    result = null;
                    if (data_item != null)
                        result = data_item.GetString("transaction_status");
                }
                // SUCCESSED is success. FAIL, FAILED and ORDER_FAIL are failures. REFUNDED,
                // CANCELED and CLOSED are failures except on cancel, where they confirm the close.
                // Any other status, including null, is reported as WAIT with trade_status
                // WAIT_BUYER_PAY.
                switch (result)
                {
                    case "SUCCESSED":
                        back_code = "OK";
                        xs_json["Status"] = "00";
                        xs_json["order_status"] = "SUCCESS";
                        xs_json["trade_status"] = "TRADE_SUCCESS";
                        // The amounts reported back are the caller's SaleMoney, not an amount read
                        // from the reply.
                        xs_json["total_amount"] = SaleMoney;
                        xs_json["SaleMoney"] = SaleMoney;
                        break;
                    case "FAIL":
                    case "FAILED":
                    case "ORDER_FAIL":
                        back_code = "FAIL";
                        xs_json["code"] = "FAIL";
                        
                        xs_json["order_status"] = "FAIL";
                        xs_json["order_status"] = "ORDER_FAIL";
                        xs_json["trade_status"] = "ORDER_FAIL";

                        xs_json["result_message"] = "订单支付失败";
                        break;
                    case "REFUNDED":
                    case "CANCELED":
                    case "CLOSED":
                        if (func == "cancel") break;    // the order this cancel closed
                        back_code = "FAIL";
                        xs_json["code"] = "FAIL";

                        xs_json["order_status"] = "FAIL";
                        xs_json["order_status"] = "ORDER_FAIL";
                        xs_json["trade_status"] = "TRADE_CLOSED";

                        xs_json["result_message"] = "订单已撤销";
                        break;
                    default:
                        back_code = "WAIT";
                        xs_json["order_status"] = "TRADE_SUCCESS";
                        xs_json["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
            }
            // Message always comes from the reply's msg, and the caller's posid, receid and
            // receipt are echoed back unchanged.
            xs_json["retcode"] = back_code;
            result = xs_json.GetString("msg");
            xs_json["posid"] = js["posid"];
            xs_json["receid"] = js["receid"];
            xs_json["receipt"] = js["receipt"];
            xs_json["Message"] = result;
            xs_json["payment"] = payment;
            if (func == "cancel")
            {
                // A successful cancel is reported with Status "09" instead of "00".
                if (back_code == "OK")
                {
                    xs_json["Status"] = "09";
                    xs_json["Message"] = "订单已取消!";

                }
            }
            else
            {
                if (back_code == "OK") xs_json["SaleMoney"] = SaleMoney;

            }
            System.Console.WriteLine(xjson.to_string(xs_json));
            return xs_json;
        }

        /// <summary>
        /// Coupon flow. createandpay looks a code up and checks the ticket total against the
        /// coupon's minimum spend. WkqProcess redeems the code. query, cancel and return never
        /// contact the service and end as CLOSED, which is reported as FAIL. The local finished
        /// flag stops the remaining steps once an outcome is known.
        /// </summary>
        public override object WkqOnlinePay(xdic js)
        {
            string operator_id = string.Empty;
            string body = string.Empty;
            string meta_out_type = string.Empty;
            string meta_out_desc = string.Empty;
            string out_trade_no = string.Empty; ;
            string method = "POST";
            string data = string.Empty;
            string resultString = string.Empty;
            string context_URI = string.Empty;
            string back_code = string.Empty;
            string result = string.Empty;
            string result_message = string.Empty;
            string requestId = string.Empty;
            string ls_full_string = string.Empty;
            string amount = string.Empty;
            string payment = string.Empty;
            string shop_id = string.Empty;
            string system_ref = string.Empty;
            string token = string.Empty;
            string key = string.Empty;
            xdic xs_json = new xdic();
            xdic xd_data = null;
            bool finished = false;

            if (body == string.Empty) body = "微信支付付款";
            Forest.ForestJson.SetItem(js, "subject", body);
            Forest.ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            out_trade_no = Forest.ForestJson.GetItem(js, "order_sn");
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            requestId = js.GetString("nonce_str");

            string func = Forest.ForestJson.GetItem(js, "Func");
            if (func == string.Empty) func = Forest.ForestJson.GetItem(js, "PayType");

            // Unlike OnlinePay, a short order number is replaced for every Func, using the same
            // 20-character tick-based scheme.
            if (out_trade_no.Length < 10)
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                meta_out_type = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = meta_out_type + out_trade_no;
                Forest.ForestJson.SetItem(js, "order_sn", out_trade_no);
            }

            xdic rq = new xdic();
            switch (func)
            {
                case "createandpay":
                    data = "store_no,coupon_code";
                    context_URI = "Coupon/ViewCouponCode";
                    break;
                case "WkqProcess":
                    data = "store_no,coupon_code,order_no,associate_mode,use_all";
                    context_URI = "Coupon/UseCouponCode";
                    rq["use_all"] = "true";
                    rq["order_no"] = js["orderid"];
                    // associate_mode is "1" when no orderid is given and "3" when one is.
                    rq["associate_mode"] = rq.GetString("order_no")==string.Empty?"1":"3";
                    break;
                case "query":
                case "cancel":
                case "return":
                    result = "CLOSED";
                    finished = true;
                    break;
                default:
                    break;
            }
            // A ticket may use only one coupon: if any salestender row already has the coupon
            // payment label, the call stops without a request and reports err_msg.
            if (!finished && js.ContainsKey("salestender"))
            {
                var tender_rows = (js["salestender"] as object[]).Where(row => (row as xdic).GetString("payment") == "微卡券");
                if (tender_rows != null && tender_rows.Count() > 0)
                {
                    result = "CLOSED";
                    xs_json["err_msg"] = "每笔小票,只允许核销一张券";
                    finished = true;
                }
            }
            if (!finished)
            {
                rq["store_no"] = Store_no;
                // The coupon code is ScanPayNo, or card_num when ScanPayNo is null.
                rq["coupon_code"] = js["ScanPayNo"]?? js["card_num"];
                string nonce = xapi.unixtime(DateTime.Now.AddHours(8)).ToString();
                TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                nonce = Convert.ToInt64(ts.TotalMilliseconds).ToString();
                string sxnonce = Jalmevik.Forest.base_function.GenerateGUID().ToLower();
                string rqstr = xjson.to_string(rq);
                string rqdata = nonce + sxnonce + merchantNo + AppSecret + rqstr;
                string sign = string.Empty;
                sign = GenerateSign(rqstr, sxnonce, nonce, "");
                // Signed the same way as in OnlinePay, but the base URL has no quickpay segment.
                sign = xapi.md5(rqdata).ToUpper();

                xdic header = new xdic("merchantno", merchantNo, "merchantkey", AppSecret, "timestamp", nonce, "nonce", sxnonce, "signature", sign,"Pragma","no-cache");

                context_URI = "https://www.liankeonline.com/" + context_URI;
                string full_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(full_path)) System.IO.Directory.CreateDirectory(full_path);
                // The finally block writes the log on success, on the DNS case and before a
                // rethrown error leaves the method.
                try
                {
                    try
                    {

                        full_path = full_path + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                        resultString = n_httpobject.GetWebMethodResult(context_URI, method, null, xjson.to_string(rq), header, "application/json");
                    }
                    catch (Exception ex)
                    {
                        resultString = ex.Message+"\r\n\r\n"+ex.StackTrace;
                        if (func == "createandpay" && (ex.Message.IndexOf("未能解析此远程名称") >= 0 || ex.Message.IndexOf("The remote name could not be resolve") >= 0))
                        {
                            xs_json = new xdic();
                            xs_json["code"] = "DNS Error!";
                            xs_json["status"] = "DNSERROR";
                            xs_json["err_msg"] = ex.Message.Replace("'", "");
                            finished = true;
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        System.IO.File.WriteAllText(full_path, context_URI + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nreqeust:\r\n" + xjson.to_string(rq) + "\r\n\r\n" + resultString, System.Text.Encoding.Default);
                    }
                    catch { }
                }
            }
            if (!finished)
            {
                xs_json = xjson.to_object(resultString) as xdic;

                if (func == "WkqProcess")
                {
                    // For redemption, data is a scalar. Its lower-cased text becomes the status,
                    // so "true" counts as success further down.
                    xs_json["status"] = xs_json.GetString("data").ToLower();
                    xd_data = new xdic("status", xs_json.GetString("data").ToLower());
                }
                else
                {
                    xd_data = xs_json["data"] as g.xdic;
                    if(xd_data ==null)
                        xd_data = new xdic("status", "ORDER_FAIL","err_msg", "获取卡券状态失败!");
                    // mini_amount is in cents and converted to currency units. For example, 5000
                    // gives 50.00, so a ticket total of 45 is refused with a message naming 50.00.
                    decimal use_cost = Convert.ToDecimal(xd_data.query("stock_info.mini_amount")) * 0.01M;
                    if (js.GetDecimal("total") < use_cost)
                    {
                        result = "ORDER_FAIL";
                        xs_json["err_msg"] = "该券必须" + use_cost.ToString("0.00") + "元以上才能核销!";
                        finished = true;
                    }
                }
            }
            if (!finished)
            {
                // Any code other than SUCCESS overrides the status with CLOSED, which the final
                // switch reports as a closed failure.
                switch (xs_json.GetString("code"))
                {
                    case "SUCCESS":
                        break;
                    default:
                        xd_data["status"] = "CLOSED";
                        break;
                }

                result = xd_data.GetString("status");
            }

            // Status "0" or "true" is success. "1" reports the coupon as already used. ORDER_FAIL
            // and every other value are failures, with trade_status ORDER_FAIL or TRADE_CLOSED.
            switch (result)
            {
                case "0":
                case "true":
                    back_code = "OK";
                    xs_json["Status"] = "00";
                    xs_json["order_status"] = "SUCCESS";
                    xs_json["trade_status"] = "TRADE_SUCCESS";
                    xs_json["total_amount"] = amount;
                    xs_json["SaleMoney"] = amount;
                    xs_json["ReturnCode"] = "OK";
                    break;
                case "ORDER_FAIL":
                    back_code = "FAIL";
                    xs_json["code"] = "FAIL";
                    xs_json["order_status"] = "FAIL";
                    xs_json["order_status"] = "ORDER_FAIL";
                    xs_json["trade_status"] = "ORDER_FAIL";
                    xs_json["result_message"] = "核销失败";
                    break;
                case "1":
                    back_code = "FAIL";
                    xs_json["code"] = "FAIL";
                    xs_json["order_status"] = "FAIL";
                    xs_json["order_status"] = "ORDER_FAIL";
                    xs_json["trade_status"] = "ORDER_FAIL";
                    xs_json["result_message"] = "该券已核销!";
                    break;
                default:
                    back_code = "FAIL";
                    xs_json["code"] = "FAIL";
                    xs_json["order_status"] = "FAIL";
                    xs_json["order_status"] = "ORDER_FAIL";
                    xs_json["trade_status"] = "TRADE_CLOSED";
                    xs_json["result_message"] = "核销失败";
                    break;

            }
            xs_json["retcode"] = back_code;
            // Message and sub_msg come from err_msg, which is set only by the DNS case, the
            // one-coupon rule or the minimum-spend check.
            result = xs_json.GetString("err_msg");
            xs_json["posid"] = js["posid"];
            xs_json["receid"] = js["receid"];
            xs_json["receipt"] = js["receipt"];
            xs_json["Message"] = result;
            xs_json["sub_msg"] = result;
            xs_json["payment"] = payment;
            xs_json["card_type"] = "联科快付";
            xs_json["provider"] = "联科快付";
            // Every coupon result carries total_amount 0.1, whatever the branch above set.
            xs_json["total_amount"] = 0.1;
            xs_json["ShoppingBagCode"] = ShoppingBagCode;

            var js_result = xs_json;

            return js_result;
        }
        /// <summary>
        /// Marks the parameters as a redemption and runs WkqOnlinePay on the same dictionary.
        /// as_parm must be an xdic.
        /// </summary>
        public override object WkqProcess(object __sqlca, object as_parm)
        {
            var js_provide_coupon_param = as_parm as xdic;
            js_provide_coupon_param["Func"] = "WkqProcess";
            return this.WkqOnlinePay(js_provide_coupon_param);
        }

        /// <summary>
        /// Turns js into a query and reuses OnlinePay. Func stays return_query when it was already
        /// that, and order_sn is replaced by billid, so the 20-character check applies to billid.
        /// The order number is never regenerated here, since that happens only for createandpay.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"]= js.GetString("Func")=="return_query"?"return_query":"query";
            Forest.ForestJson.SetItem(js, "order_sn", Forest.ForestJson.GetItem(js, "billid"));

            object result = OnlinePay(js);

            return result;
        }

        /// <summary>
        /// Turns js into a cancel with order_sn taken from billid and reuses OnlinePay. A
        /// successful cancel comes back with Status "09".
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Forest.ForestJson.SetItem(js, "Func", "cancel");
            Forest.ForestJson.SetItem(js, "order_sn", Forest.ForestJson.GetItem(js, "billid"));

            object result = OnlinePay(js);
            
            return result;
        }
        /// <summary>
        /// Builds the error text as "FAIL" on its own line followed by "Status:01,Message:" and the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string back = string.Empty;
            back = "FAIL\n";
            back += "Status:01,Message:" + ex.Message;
            return back;
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Returns the uppercase MD5 of as_pwd + as_apb_nonce + merchantNo + AppSecret + ls_data.
        /// The callers here pass the millisecond timestamp as as_pwd and the GUID nonce as
        /// as_apb_nonce. as_type does not enter the result.
        /// </summary>
        public override string GenerateSign(string ls_data, string as_apb_nonce, string as_pwd = "", string as_type = "")
        {
            string result = string.Empty;
            string rqdata = string.Empty;
            rqdata = as_pwd + as_apb_nonce + merchantNo + AppSecret + ls_data;
            result = xapi.md5(rqdata).ToUpper();
            return result;
        }

        /// <summary>
        /// Runs base.Init, requires Store_no, and then fetches merchant credentials unless the
        /// cached pair is still valid. A reply whose code is not SUCCESS throws
        /// ServerWarningException carrying the reply's msg, and leaves the cached values unchanged.
        /// </summary>
        public override void Init(xdic ji)
        {
            string sUrl = string.Empty;
            string resultString = string.Empty;
            base.Init(ji);

            sUrl = "https://www.liankeonline.com/quickpay/GetToken";

            if (this.Store_no == null || this.Store_no == string.Empty) throw new ServerWarningException("未正确配置商户门店号!");

            if (!string.IsNullOrEmpty(merchantNo) && !string.IsNullOrEmpty(AppSecret) && Expire_time > DateTime.Now) return;

            xdic rq = new xdic("store_no", Store_no);
            resultString = n_httpobject.GetWebMethodResult(sUrl, "POST", null, xjson.to_string(rq), null, "application/json");

            rq = xjson.to_object(resultString) as xdic;
            if (rq.GetString("code") != "SUCCESS") throw new ServerWarningException(rq.GetString("msg"));

            // merchant_no, merchant_key and expire_time from the reply replace the cached
            // credentials used by every later signature and header.
            xdic data = rq["data"] as g.xdic;
            merchantNo = data.GetString("merchant_no");
            AppSecret = data.GetString("merchant_key");
            Expire_time = data.GetDateTime("expire_time");
        }
    }
}
