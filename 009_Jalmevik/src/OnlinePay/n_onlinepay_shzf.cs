/*
 * Builds, signs and sends scan-to-pay requests (pay, close or cancel, refund, query) to a remote
 * payment gateway, then maps its reply onto the status fields the caller reads. OnlinePay fills
 * defaults on the input xdic and picks an endpoint path and a list of allowed fields from the Func
 * or PayType token. It then builds an envelope whose reqData holds only those fields, and calls
 * GenerateSign for an MD5 over the sorted envelope plus the secret, stored uppercase as hmac.
 * Credentials come from sys_config when it is set, otherwise from the internal properties.
 * GetOnlinePayResult and OnlinePayCancel rewrite the token and order number and then call
 * OnlinePay.
 */
#region Imports

using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Jalmevik.Forest;
#endregion

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_shzf : n_onlinepay
    {
        /// <summary>
        /// Used only when sys_config is null; otherwise PartnerID, appid, OpenID, agentid and
        /// SecretKey from sys_config take their places in dic_json.
        /// </summary>
        internal string merchantCode { get; set; }

        internal string appId { get; set; }

        internal string terminalCode { get; set; }

        /// <summary>
        /// When sys_config is set, OnlinePay overwrites this with SecretKey on every call, so the
        /// property keeps the last value read.
        /// </summary>
        internal string AppSecret { get; set; }

        internal string appConfigId { get; set; }

        /// <summary>
        /// Trade name for the request; when null or empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed default.
        /// </summary>
        public string Subject { get; set; }
        public n_onlinepay_shzf() { InterFaceType = "上海杉昊"; }

        /// <summary>
        /// Works in place on js, setting subject, nonce_str, order_sn, cur_pay, organ, Total,
        /// detail and SaleMoney, and returns the result xdic whose retcode is OK, WAIT, ORDER_FAIL
        /// or FAIL. It throws on an order number over 20 characters, a missing or non-positive
        /// amount for a new payment, a missing secret without sys_config, and a reply shorter than
        /// 10 characters.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string merchant_code;
            string str_http_last_method = string.Empty;
            string str_http_method = "POST";
            string payment = js.GetItem("payment");
            string payway;
            string ls_ret = string.Empty;
            string total_fee;
            string out_trade_no;
            double cur_pay;
            string agent_id;
            string sn;
            string BankStatus;
            string errMsg;
            string SaleMoney;
            string subject;
            string log_file = string.Empty;
            xdic dic_json = new xdic();
            xdic dic_data = new xdic();
            xdic dic_body;
            xdic result_data;
            string token;
            DateTime startTime = DateTime.Now;
            string param = string.Empty;
            List<string> index;

            #region 参数赋值

            subject = Subject == null ? string.Empty : Subject;
            if (subject == string.Empty && Options != null) subject = Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            if (sys_config != null)
            {
                AppSecret = sys_config.GetItem("SecretKey");
            }

            js.SetItem("subject", subject);
            // Ticks are appended so the text is long enough for the 32-character cut, which keeps
            // only the leading characters.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            SaleMoney = js.GetItem("SaleMoney");
            // SaleMoney falls back to sum_pay when missing or not numeric; it is written back to
            // js after the reply and copied into the result unchanged.
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney)) SaleMoney = js.GetItem("sum_pay");
            out_trade_no = js.GetItem("order_sn");
            // The length check runs before the billid fallback, so a billid over 20 characters is
            // not rejected here.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = js.GetItem("billid");
                js["order_sn"] = out_trade_no;
            }
            token = js.GetItem("Func");
            if (token == string.Empty) token = js.GetItem("PayType");
            // The first non-empty of total_fee, SaleMoney, pay_total and Total becomes cur_pay; an
            // existing cur_pay is kept as it is.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];

                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }

                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }

                if (js.GetItem("cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }
            // A short order number on a new payment is replaced by a 20-character one: the ticks,
            // prefixed by the first 20 − n characters of the millisecond timestamp, where n is the
            // tick length (an 18-digit tick value takes a 2-character prefix).
            if (out_trade_no.Length < 10 && token == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                ls_ret = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = ls_ret + out_trade_no;
                js.SetItem("order_sn", out_trade_no);
            }
            agent_id = js.GetItem("organ");
            if (agent_id == string.Empty && Options != null)
            {
                agent_id = Options.GetString("Main", "Organ");
                js.SetItem("organ", agent_id);
            }
            // agent_id now holds the options value too, so "0000" is used only when neither the
            // request nor the options give an organ.
            if (agent_id == string.Empty) js.SetItem("organ", "0000");
            // The first two characters of the scanned code choose the payment label and tradeWay;
            // any other prefix keeps the incoming payment value and sets no tradeWay.
            sn = js.GetItem("ScanPayNo");
            if (sn != string.Empty)
            {
                switch (sn.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        dic_data["tradeWay"] = "ALI";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微信";
                        dic_data["tradeWay"] = "WX";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        dic_data["tradeWay"] = "YL";
                        break;
                    case "01":
                        payment = "数币";
                        dic_data["tradeWay"] = "DC";
                        break;
                    case "xx":
                        payment = "百度";
                        dic_data["tradeWay"] = "ALI";
                        break;
                }
            }

            // With sys_config present this check is skipped, and the secret comes from its
            // SecretKey item instead.
            if (sys_config == null)
            {
                if (AppSecret == null || AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            }

            #endregion

            // The token chooses the endpoint path and the comma list of reqData fields to keep; an
            // unknown token leaves both empty, so every field is filtered out and only the host is
            // called.
            switch (token)
            {
                case "createandpay":
                    ls_ret = js.GetItem("cur_pay");
                    // A new payment needs a numeric, positive cur_pay; refunds and queries skip
                    // this check.
                    if (ls_ret == string.Empty || !base_function.IsNumber(ls_ret))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    total_fee = ls_ret;
                    cur_pay = double.Parse(total_fee);
                    if (cur_pay <= 0) throw new Exception("收银金额错误！");
                    ls_ret = js.GetItem("cur_pay");
                    if (base_function.IsNumber(ls_ret)) js["Total"] = ls_ret;
                    param = "merchantCode,terminalCode,orderId,appConfigId,ipAddress,lng,lag,baseStationNo,tradeWay,tradeAmt,authCode,attach,settleType,limitPay,disablePayChannels,extendParams,goodsDetail,goodsTag,notifyUrl,tradeName,terminalInfo";
                    str_http_last_method = "/mobileTrade/scanPay";
                    break;
                case "close":
                case "cancel":
                    param = "merchantCode,terminalCode,originWaterId,appConfigId,originOrderId,originTradeDate,enforceClose,ipAddress";
                    str_http_last_method = "/mobileTrade/scanClose";
                    break;
                case "return":
                    param = "merchantCode,terminalCode,originWaterId,appConfigId,ipAddress,lng,lag,attach,refundAmt,orderId,originOrderId,originTradeDate,originChannelWaterId";
                    str_http_last_method = "/mobileTrade/scanRefund";
                    break;
                case "query":
                case "refresh":
                case "return_query":
                    param = "merchantCode,terminalCode,appConfigId,originWaterId,originOrderId,originTradeDate,originChannelWaterId";
                    str_http_last_method = "/mobileTrade/scanQuery";
                    break;
            }

            // Only lists under 50 items become goods detail; each item is rewritten in place, so
            // the caller's salesitems array is changed too.
            if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
            {
                var salesitems = js["salesitems"] as object[];
                foreach (xdic item in salesitems)
                {
                    if (item == null) continue;
                    item["goods_id"] = item.GetString("barcode");
                    item["goods_name"] = item.GetString("name").Replace(" ", "");
                    // Quantity is the whole part of amount, raised to 1 when it is below 1: 2.5
                    // gives 2 and 0.5 gives 1.
                    item["quantity"] = item.GetDecimal("amount") < 1 ? 1 : Math.Truncate(item.GetDecimal("amount"));
                    // Unit price is sum_sell / amount in truncated cents, scaled back to yuan for
                    // Alipay: sum_sell 10 and amount 3 give 333.33, then 333, then 3.33 for
                    // Alipay.
                    item["price"] = Math.Truncate(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100) * (payment == "支付宝" ? 0.01m : 1);
                    item.Remove("barcode"); item.Remove("code"); item.Remove("name"); item.Remove("amount"); item.Remove("sum_sell");
                }

                // Each payment label gets its own detail shape; cost_price is Total in truncated
                // cents, and a label matching none of these leaves detail unset.
                if (payment == "微支付" || payment == "微信")
                {
                    js["detail"] = new xdic { { "cost_price", Math.Truncate(js.GetDecimal("Total") * 100) }
                            , { "receipt_id", js["receipt"] }
                            , { "goods_detail", salesitems } };
                }
                else if (payment == "支付宝")
                {
                    js["detail"] = salesitems;
                }
                else if (payment == "银联云闪付")
                {
                    // UnionPay detail uses id and name keys, so the goods_ keys set above are
                    // renamed.
                    foreach (xdic item in salesitems)
                    {
                        item["id"] = item["goods_id"];
                        item["name"] = item["goods_name"];
                        item.Remove("goods_id");
                        item.Remove("goods_name");
                    }
                    js["detail"] = new xdic { { "orderInfo", js["receipt"] },
                                              { "goodsInfo", salesitems } };
                }
                // The trade name becomes the payment label plus the payment suffix, and it
                // replaces any Subject value, only when salesitems were processed.
                js["subject"] = payment + "付款";
                subject = payment + "付款";
            }
            #region 创建请求体

            // dic_json holds the credentials here; it is replaced later by the parsed reply, or by
            // a synthetic one after a DNS failure.
            if (sys_config == null)
            {
                dic_json["merchantCode"] = merchantCode;
                dic_json["appId"] = appId;
                dic_json["terminalCode"] = terminalCode;
                dic_json["appConfigId"] = appConfigId;
                dic_json["AppSecret"] = AppSecret;
            }
            else
            {
                dic_json["merchantCode"] = sys_config.GetString("PartnerID");
                dic_json["appId"] = sys_config.GetString("appid");
                dic_json["terminalCode"] = sys_config.GetString("OpenID");
                dic_json["appConfigId"] = sys_config.GetString("agentid");
                dic_json["AppSecret"] = sys_config.GetString("SecretKey");
            }
            
            // hmac and reqData start as placeholders; GenerateSign removes hmac before sorting, so
            // it is set again after signing.
            dic_body = new xdic();
            dic_body["characterSet"] = "UTF-8";
            dic_body["appId"] = dic_json["appId"];
            dic_body["signType"] = "MD5";
            dic_body["hmac"] = "";
            dic_body["randomData"] = xapi.nonce();
            dic_body["timestamp"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            dic_body["version"] = "1.0.0";
            dic_body["reqData"] = "";

            // Every field for every operation is filled here; the filter below keeps only those
            // named in param that are non-empty.
            dic_data["merchantCode"] = dic_json["merchantCode"];
            dic_data["terminalCode"] = dic_json["terminalCode"];
            dic_data["orderId"] = out_trade_no;
            dic_data["appConfigId"] = dic_json["appConfigId"];
            dic_data["ipAddress"] = "255.255.255.0";
            dic_data["lng"] = "";
            dic_data["lag"] = "";
            dic_data["baseStationNo"] = "";
            // Amounts go out in truncated cents: a cur_pay of 12.345 becomes "1234".
            dic_data["tradeAmt"] = Math.Truncate(js.GetDecimal("cur_pay") * 100).ToString();
            dic_data["authCode"] = js["ScanPayNo"];
            dic_data["attach"] = "";
            dic_data["settleType"] = "0";
            dic_data["limitPay"] = "0";
            dic_data["disablePayChannels"] = "";
            dic_data["extendParams"] = "";
            dic_data["goodsDetail"] = js["detail"] == null ? "" : xjson.to_string(js["detail"]);
            dic_data["goodsTag"] = "";
            dic_data["notifyUrl"] = "";
            dic_data["tradeName"] = subject;
            dic_data["terminalInfo"] = "";
            dic_data["originWaterId"] = "";
            dic_data["refundAmt"] = Math.Truncate(js.GetDecimal("cur_pay") * 100).ToString();
            dic_data["originOrderId"] = "";
            dic_data["originTradeDate"] = "";
            dic_data["originChannelWaterId"] =  "";
            dic_data["originOrderId"] = "";
            dic_data["originTradeDate"] = "";
            dic_data["enforceClose"] = ""; 
            // This second assignment empties ipAddress, so the filter always drops it.
            dic_data["ipAddress"] = "";




            // Refunds point at the original channel transaction through the scanned code; query
            // and cancel point at the original order number. Close, refresh and return_query get
            // neither.
            if (token == "return")
            {
                dic_data["originChannelWaterId"] = js["ScanPayNo"];
            }
            else if (token == "query" || token == "cancel")
            {
                dic_data["originOrderId"] = out_trade_no;
            }

            // Wrapping the list and each key in commas forces whole-name matches, so ",orderid,"
            // is not found inside ",originorderid,". Keys are copied to a list first because
            // removing entries while enumerating the dictionary would throw.
            param = "," + param.ToLower() + ",";
            index = dic_data.Keys.ToList();
            foreach (var item in index)
            {
                if (string.IsNullOrEmpty(item)) continue;
                if (dic_data[item] == null || param.IndexOf("," + item.ToLower() + ",") < 0 || dic_data.GetString(item) == string.Empty)
                    dic_data.Remove(item);
            }
            dic_body["reqData"] = dic_data;
            // GenerateSign also leaves the plain sign string in dic_body as signData.
            var sign = GenerateSign(dic_body, dic_json.GetString("AppSecret"));
            dic_body["hmac"] = sign.ToUpper();
            str_http_last_method = "https://hldopenapi-app.3vast.net/openapi-pay" + str_http_last_method;
            // payway is reused to hold the sign string for the log, with the secret after "key="
            // masked; signData is removed so it is not sent.
            payway = dic_body.GetString("signData");
            dic_body.Remove("signData");
            if (payway != null && payway.LastIndexOf("key=") >= 0) payway = payway.Substring(0, payway.LastIndexOf("key=")) + "key=***";



            // merchant_code is reused to hold the JSON request body that is posted and logged.
            merchant_code = xjson.to_string(dic_body);
            #endregion

            result_data = null;
            try
            {

                #region 打印请求内容
                // Logs go to a per-day folder under the application path, one file per call named
                // by order number and ticks.
                log_file = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(log_file)) Directory.CreateDirectory(log_file);
                log_file = log_file + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                startTime = DateTime.Now;
                #endregion

                // The signed body is sent as a JSON POST; the raw reply text is kept in ls_ret for
                // parsing and logging.
                ls_ret = n_httpobject.GetWebMethodResult(str_http_last_method, str_http_method, null, merchant_code, null, "application/json"); 
            }
            catch (Exception ex)
            {
                ls_ret = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // A DNS failure while creating a payment becomes a synthetic result instead of an
                // exception: dic_json gets no "000000" code, so the status below becomes "3" and
                // maps to ORDER_FAIL. Any other error is rethrown after the log is written.
                if (token == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    result_data = new xdic();
                    result_data["tradeStatus"] = "DNS Error!";
                    result_data["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    result_data["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");

                    dic_json = new xdic();
                    dic_json["result_code"] = "DNSERROR";
                    dic_json["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                try
                {
                    // The log holds the URL, the input js, the body, the masked sign string, the
                    // reply or exception and the timings. Write failures are swallowed so logging
                    // never changes the payment outcome.
                    File.WriteAllText(log_file, str_http_last_method + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:" + startTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n"
                        + merchant_code + "\r\n\r\nsignInfo:\r\n" + payway + "\r\n\r\n" + ls_ret + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {
                }
            }

            if (result_data == null)
            {
                js.SetItem("SaleMoney", SaleMoney);
                // A reply under 10 characters is not parsed; the warning lets the caller fetch the
                // result again.
                if (ls_ret == null || ls_ret.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                dic_json = xjson.to_object(ls_ret) as xdic;
                // A reply without a data object still yields an empty result_data, so the mapping
                // below always has a dictionary to fill.
                result_data = dic_json["data"] as xdic ?? new xdic();
            }

            // A rate-limit message on a query is treated as status "1", so the caller gets WAIT
            // and polls again instead of a failure.
            if (token == "query" && dic_json.GetString("msg").IndexOf("操作频繁，请3s后重试") >= 0)
            {
                BankStatus = "1";
            }
            else
            {
                // Any code other than "000000" forces status "3"; otherwise the gateway's
                // tradeStatus is mapped as-is.
                BankStatus = dic_json.GetString("code") == "000000" ? result_data.GetString("tradeStatus") : "3";
            }

            switch (BankStatus)
            {
                case "2":       //交易成功

                    BankStatus = "OK";

                    result_data["code"] = "SUCCESS";
                    result_data["Status"] = "00";
                    result_data["order_status"] = "SUCCESS";
                    result_data["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "0":
                case "1":       //等待用户输入密码
                    
                    BankStatus = "WAIT";
                    result_data["result_message"] = "正在等待用户输入密码！";
                    result_data["rspMsg"] = "正在等待用户输入密码！";
                    result_data["code"] = "WAIT_BUYER_PAY";
                    result_data["order_status"] = "TRADE_SUCCESS";
                    result_data["trade_status"] = "WAIT_BUYER_PAY";
                    // Pausing one second before returning WAIT spaces out the caller's repeated
                    // queries.
                    Thread.Sleep(1000);
                    break;
                case "3":       //交易失败
                case "4":       //交易关闭

                    BankStatus = "ORDER_FAIL";

                    result_data["code"] = "ORDER_FAIL";
                    result_data["order_status"] = "ORDER_FAIL";

                    result_data["trade_status"] = "ORDER_FAIL";
                    break;
                default:

                    BankStatus = "FAIL";

                    result_data["code"] = "FAIL";
                    result_data["order_status"] = "FAIL";
                    // This overrides the line above: a failed new payment reports ORDER_FAIL,
                    // while other operations report FAIL.
                    result_data["order_status"] = token == "createandpay" ? "ORDER_FAIL" : "FAIL";

                    result_data["trade_status"] = "ORDER_FAIL";
                    break;
            }

            result_data["retcode"] = BankStatus;

            // The message comes from respMsg in the data object, and from the top-level msg when
            // that is empty.
            errMsg = result_data.GetString("respMsg");
            if (errMsg == string.Empty) errMsg = dic_json.GetString("msg");
            result_data["Message"] = errMsg;
            result_data["sub_msg"] = errMsg;
            result_data["PayMent"] = payment;
            // Both fields carry the SaleMoney worked out before the call, not an amount from the
            // gateway.
            result_data["SaleMoney"] = result_data["total_amount"] = SaleMoney;

            // A successful cancel also reports Status "09" with a cancel message; other results
            // are left unchanged.
            if (token == "cancel")
            {
                if (BankStatus == "OK")
                {
                    result_data["Status"] = "09";
                    result_data["Message"] = "订单已取消!";
                }
            }
            return result_data;
        }



        /// <summary>
        /// Func is read before PayType in OnlinePay, so Func decides the operation: return_query is
        /// kept and anything else becomes a query. The order number is taken from billid.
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
        /// Sets both tokens to cancel, which OnlinePay sends to the close endpoint with billid as
        /// the original order number.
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
        /// Result text has the form "FAIL\nStatus:01,Message:&lt;exception message&gt;".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string weixin = string.Empty;
            weixin = "FAIL\n";
            weixin += "Status:01,Message:" + ex.Message;
            return weixin;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Works in two passes. First, reqData is flattened in insertion order into comma-joined
        /// key=value pairs, with an xdic goodsDetail written in braces and its goods_detail array
        /// as [{k=v,...},...]. Then hmac is removed, the remaining envelope keys are sorted, joined
        /// as key=value with "&amp;", reqData is written as {flattened}, and "key=" plus the secret
        /// is appended before MD5, e.g.
        /// "appId=A&amp;characterSet=UTF-8&amp;randomData=R&amp;reqData={...}&amp;...&amp;key=S".
        /// The sign string is left in rq as signData.
        /// </summary>
        public override string GenerateSign(xdic rq, string as_apb_nonce)
        {
            xdic jo = rq["reqData"] as xdic;
            string thispara;
            string reqpara = string.Empty;
            string signinfo = string.Empty;
            string ls_sign = string.Empty;
            StringBuilder parastr = new StringBuilder();
            foreach (KeyValuePair<string, object> item in jo)
            {
                switch (item.Key.ToLower())
                {
                    case "goodsDetail":
                    case "goodsdetail":
                        // OnlinePay sends goodsDetail as a JSON string, which takes this plain
                        // branch; the nested form applies only when an xdic is passed.
                        if (!(item.Value is xdic))
                        {
                            thispara = item.Key + "=" + item.Value.ToString();
                            break;
                        }
                        reqpara = string.Empty;
                        foreach (KeyValuePair<string, object> subitem in (item.Value as xdic))
                        {
                            switch (subitem.Key)
                            {
                                case "goods_detail":
                                    reqpara += subitem.Key + "=[";
                                    object[] arr = subitem.Value as object[];
                                    for (int i = 0; i < arr.Length; i++)
                                    {
                                        var sub_item = arr[i];
                                        reqpara += "{";
                                        foreach (KeyValuePair<string, object> subitem2 in (sub_item as xdic))
                                        {
                                            reqpara += subitem2.Key + "=" + subitem2.Value.ToString() + ",";
                                        }
                                        // The trailing comma after each item's last pair is
                                        // swapped for the closing brace and a separator comma.
                                        reqpara = reqpara.Substring(0, reqpara.Length - 1) + "},";
                                    }
                                    reqpara = reqpara.Substring(0, reqpara.Length - 1) + "]";
                                    break;
                                default:
                                    reqpara += subitem.Key + "=" + subitem.Value.ToString() + ",";
                                    break;
                            }
                        }
                        thispara = item.Key + "={" + reqpara + "}";
                        break;
                    default:
                        thispara = item.Key + "=" + item.Value.ToString();
                        break;
                }
                parastr.Append(thispara + ",");
            } // foreach
            // Drops the trailing comma after the last reqData pair.
            parastr.Length--;
            thispara = parastr.ToString();
            parastr = new StringBuilder();
            // hmac must leave the envelope so it is not part of the signed text; the caller sets
            // it again after signing.
            rq.Remove("hmac");


            // Sorting by key gives the order the gateway signs in, whatever order the envelope
            // fields were added.
            var arr_signinfo = from s in rq orderby s.Key select s;
            foreach (KeyValuePair<string, object> item in arr_signinfo)  // 对请求参数升序排序
            {
                switch (item.Key.ToLower())
                {
                    case "reqData":
                    case "reqdata":
                        reqpara = item.Key + "={" + thispara + "}";
                        break;
                    default:
                        reqpara = item.Key + "=" + item.Value.ToString();
                        break;
                }
                parastr.Append(reqpara + "&");
            }
            signinfo = parastr.ToString() + "key=" + as_apb_nonce;


            ls_sign = xapi.md5(signinfo);

            // Stored so the caller can log the exact signed text; it must be removed before the
            // body is serialised and sent.
            rq["signData"] = signinfo;
            return ls_sign;
        }
    }
}
