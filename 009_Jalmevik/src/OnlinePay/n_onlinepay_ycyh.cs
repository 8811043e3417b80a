/*
 * Sends scan-to-pay payment, query, refund, close/cancel and terminal-registration requests to a
 * remote payment API, and turns each reply into a result dictionary. OnlinePay does all the work.
 * It fills in defaults in the input xdic js and picks the payment method from the scanned code.
 * From Func it chooses a transaction code, URL and body-field whitelist, then fills a header dw_1
 * and a body dw_2, filters and signs the body, posts it as JSON, writes a log file and maps the
 * reply codes to retcode OK, WAIT or FAIL. GetOnlinePayResult and OnlinePayCancel only rewrite
 * Func, PayType and order_sn in js before calling OnlinePay. Credentials come from the instance
 * properties when sys_config is null and from sys_config otherwise; the signer is loaded once into
 * static fields shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using g;
using Jalmevik.OnlinePay;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_ycyh : n_onlinepay
    {
        public n_onlinepay_ycyh()
        {
            InterFaceType = "邮储银行";
        }

        /// <summary>
        /// Signer object and its SM2Sign method, loaded from SMx.dll by the first GenerateSign call
        /// and then reused by every instance.
        /// </summary>
        static object sobj;

        static System.Reflection.MethodInfo __make;

        /// <summary>
        /// Credentials and terminal data used only when sys_config is null; otherwise OnlinePay
        /// reads the same values from sys_config keys (LogID, APPID, AgentID, PartnerID, OpenID,
        /// devicedId, longitude, latitude, private_key).
        /// </summary>
        internal string mchtNo { get; set; }
        internal string platformID { get; set; }
        internal string certNum { get; set; }

        internal string reqSysId { get; set; }
        internal string termID { get; set; }
        private string __AddressInfo { get; set; }
        /// <summary>
        /// Setting "lon,lat" also fills longitude and latitude, e.g. "120.1,30.2" gives longitude
        /// "120.1" and latitude "30.2". Null, a value with no comma, or a comma at index 0 leaves
        /// both unchanged, and any parts after the second are ignored.
        /// </summary>
        internal string AddressInfo
        {
            get { return __AddressInfo; }
            set
            {
                if (value?.IndexOf(",") > 0)
                {
                    string[] strs = value.Split(',');
                    longitude = strs[0];
                    latitude = strs[1];
                }
                __AddressInfo = value;
            }
        }

        internal string longitude { get; set; }
        internal string latitude { get; set; }
        internal string private_key { get; set; }


        internal string termIP { get; set; }

        internal string public_key_x { get; set; }
        internal string public_key_y { get; set; }

        internal string devicedId { get; set; }
        public string Subject { get; set; }
        /// <summary>
        /// Returns the parsed reply xdic with Status, retcode, order_status, trade_status,
        /// SaleMoney, total_amount, Message and PayMent added. It also writes the subject,
        /// nonce_str, order_sn, organ, busdate, cur_pay and credential keys back into js, so the
        /// caller's dictionary is changed.
        /// </summary>
        public override object  OnlinePay(xdic js)
        {
            string ls_input = string.Empty;
            string ls_out = string.Empty, ls_url = string.Empty, ls_sign = string.Empty;
            string ls_method = string.Empty;


            string ls_orgtp = string.Empty;
            string ls_orgid = string.Empty;
            string ls_exorn = string.Empty;
            string ls_payno = string.Empty;

            // Payment method from the caller, replaced below when the first two characters of
            // ScanPayNo match a known prefix.
            string PayMent = ForestJson.GetItem(js, "payment");

            string ls_result = string.Empty;

            xdic dw_1 = new xdic();
            xdic dw_2 = new xdic();

            string ls_body = string.Empty;
            string odParam = string.Empty;
            string ls_total = string.Empty;
            DateTime ld_input = DateTime.Now;

            // Subject priority: the Subject property, then the WeiXin/subject option, then a fixed
            // text.
            ls_body = Subject == null ? string.Empty : Subject;

            if (ls_body == string.Empty && Options != null) ls_body = Options.GetString("WeiXin", "subject");

            if (ls_body == string.Empty) ls_body = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_body);

            // nonce_str is the first 32 characters of the dash-stripped GUID followed by the tick
            // count.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));


            // ls_total is the amount reported back in SaleMoney and total_amount; an empty or
            // non-numeric SaleMoney falls back to sum_pay.
            ls_total = ForestJson.GetItem(js, "SaleMoney");
            if (ls_total == string.Empty || !base_function.IsNumber(ls_total)) ls_total = ForestJson.GetItem(js, "sum_pay");

            string order_sn = ForestJson.GetItem(js, "order_sn");
            string ls_temp = string.Empty;
            

            // The length limit is checked before the billid fallback, so a billid taken below is
            // not checked against it.
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");

            if (order_sn == string.Empty)
            {
                 order_sn = ForestJson.GetItem(js, "billid");js["order_sn"] = order_sn;
            }

            

        	// Func selects the operation; PayType is used when Func is empty.
        	string Func = ForestJson.GetItem(js, "Func");if (Func == string.Empty) Func = ForestJson.GetItem(js, "PayType");


            // The loop runs once unless a 9006 reply asks for terminal registration; li_reg allows
            // that retry once per call.
            int li_reg = 0;
            while (true)
            {
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    // cur_pay, which is only used to validate a payment, falls back through
                    // total_fee, SaleMoney, pay_total and Total, stopping at the first non-empty
                    // value.
                    js["cur_pay"] = js["total_fee"];if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
{js["cur_pay"] = js["SaleMoney"];}if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
{js["cur_pay"] = js["pay_total"];}if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
{ js["cur_pay"] = js["Total"]; }
                }
                #region 商户订单号
                // When paying, numbers shorter than 10 characters, including an empty one, are
                // replaced with a generated one, which is written back to js.
                if (order_sn.Length < 10 && Func == "createandpay")
                {
                    // Example: if the tick count has 18 digits, the first 20 - 18 = 2 characters
                    // of the timestamp are put in front, giving a 20-character order number that
                    // passes the length limit above.
                    order_sn = DateTime.Now.Ticks.ToString();
                    ls_temp = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                    order_sn = ls_temp + order_sn;
                    ForestJson.SetItem(js, "order_sn", order_sn);
                }
                #endregion/*商户订单号*/
                // Organ order: js organ, then the Main/Organ option, then "0000".
                ls_orgtp = ForestJson.GetItem(js, "organ");
                if (ls_orgtp == string.Empty)
                {
                    ls_orgtp = Options.GetString("Main", "Organ");
                    ForestJson.SetItem(js, "organ", ls_orgtp);
                }
                if (ls_orgtp == string.Empty) ForestJson.SetItem(js , "organ", "0000");
                // A missing or too-early busdate becomes now; busdate supplies both reqDate and
                // orgReqDate.
                if (js.GetDateTime("busdate") < new DateTime(2025, 1, 1)) js["busdate"] = DateTime.Now;

                #region 通过付款码，判断付款种类，及相关设定
                ls_payno = ForestJson.GetItem(js, "ScanPayNo");
                if (ls_payno != string.Empty)
                {
                    // A ScanPayNo of one character makes Substring throw. Unmatched prefixes keep
                    // the payment value from js; two prefixes also set pay_type, and the "xx"
                    // prefix forces registration.
                    switch (ls_payno.Substring(0, 2))
                    {
                        case "28":
                            PayMent = "支付宝";
                            js["pay_type"] = "2";
                            break;
                        case "13":
                            PayMent = "微信";
                            js["pay_type"] = "1";
                            break;
                        case "51":
                            PayMent = "翼支付";
                            break;
                        case "01":
                            PayMent="数币";
                            break;
                        case "xx":
                            PayMent = "百度";
                            Func = "RegisterDevice";
                            break;
                    }
                }
                #endregion
                // Without sys_config, mchtNo and platformID must be set on the instance.
                if (sys_config == null)
                {
                    if (mchtNo == null || mchtNo == string.Empty) throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
                    if (platformID == null || platformID == string.Empty) throw new ServerWarningException("未能获取platformID，不能完成支付！");
                }

                
                // dw_1 is rebuilt on every pass; dw_2 is reused, and keys left from an earlier
                // pass are dropped by the whitelist filter before sending.
                dw_1 = new xdic();
                if (PayMent != "数币")
                {
                    // A missing terminal ID is made from organ padded to 8 digits (e.g. "123"
                    // becomes "00000123"), and the call becomes a registration. termID or OpenID
                    // is stored, so later calls skip this step.
                    if (sys_config == null && (termID == null || termID == string.Empty))
                    {
                        termID = organ.PadLeft(8, '0');
                        Func = "RegisterDevice";
                    }
                    else if (sys_config != null && sys_config.GetString("OpenID") == string.Empty)
                    {
                        sys_config["OpenID"] = organ.PadLeft(8, '0');
                        Func = "RegisterDevice";
                    }
                }
                if (PayMent == "数币")
                {
                    // Each Func gives a comma-separated body whitelist (ls_input), a transaction
                    // code (ls_exorn) and a URL path. query/refresh and close/cancel share
                    // entries. Any other Func leaves all three empty, so only header fields are
                    // sent to the bare host.
                    switch (Func)
                    {
                        case "createandpay":
                            ls_temp = ForestJson.GetItem(js, "cur_pay");
                            if (ls_temp == string.Empty || !base_function.IsNumber(ls_temp))
                            {
                                throw new Exception("微支付不允许空刷！");
                            }
                            // The amount must parse as a number greater than zero, otherwise the
                            // payment is refused before any request.
                            if (double.Parse(ls_temp) <= 0) throw new Exception("收银金额错误！");
                            ls_temp = ForestJson.GetItem(js, "cur_pay");
                            if (base_function.IsNumber(ls_temp)) js["Total"] = ls_temp;
                            ls_input = "qrCode,tradeType,currency,txnAmt,mchtNo,goodsName,backUrl,orderDetails,termID,termInfo,sceneInfo,platformName,comments,addnInfo,outOrderNo,orderExpiry";
                            ls_exorn = "3110";
                            ls_url = "/trans/intermgr/online/api/payonline/digiccyservice/npOrderPay";
                            break;
                        case "query":
                        case "refresh":
                            ls_input = "mchtNo,orgReqTraceID,orgReqDate,orgOrderNo";
                            ls_exorn = "3112";
                            ls_url = "/trans/intermgr/online/api/payonline/digiccyservice/npOrderQueryNew";
                            break;
                        case "return":
                            ls_input = "mchtNo,orgReqTraceID,orgReqDate,orgOrderNo,txnAmt,refundReason,termID,termInfo,backUrl,comments,addnInfo,outOrderNo";
                            ls_exorn = "3113";
                            ls_url = "/trans/intermgr/online/api/payonline/digiccyservice/npOrderRefund";
                            break;
                        case "close":
                        case "cancel":
                            ls_input = "mchtNo,txnAmt,orgOrderNo,addnInfo,outOrderNo";
                            ls_exorn = "8010";
                            ls_url = "/trans/intermgr/online/api/payonline/digiccyservice/consumeClose";
                            break;
                        default:
                            break;
                    }
                    dw_1["channelID"] = "A3";
                    dw_1["version"] = "3.0.0";
                }
                else
                {
                    switch (Func)
                    {
                        case "createandpay":
                            ls_temp = ForestJson.GetItem(js, "cur_pay");
                            if (ls_temp == string.Empty || !base_function.IsNumber(ls_temp))
                            {
                                throw new Exception("微支付不允许空刷！");
                            }
                            if (double.Parse(ls_temp) <= 0) throw new Exception("收银金额错误！");
                            ls_temp = ForestJson.GetItem(js, "cur_pay");
                            if (base_function.IsNumber(ls_temp)) js["Total"] = ls_temp;
                            ls_input = "mchtNo,txnAMT,currencyCode,qrCode,orderData,backUrl,termID,termInfo,isCredit,whetherNotify,detailWX,detailAli,goodsTag,subAppIDWX,whetherCh,cloudHornSn";
                            ls_exorn = "8003";
                            ls_url = "/trans/intermgr/online/api/platform/qrserviceNet/orderPay";
                            break;
                        case "query":
                        case "refresh":
                            ls_input = "mchtNo,queryFlag,orderNo,orgReqTraceID,orgReqDate";
                            ls_exorn = "8006";
                            ls_url = "/trans/intermgr/online/api/platform/qrserviceNet/orderQuery";
                            break;
                        case "return":
                            ls_input = "mchtNo,orgReqTraceID,orgReqDate,txnAMT,refundReason,termID,termInfo,backUrl,whetherNotify";
                            ls_exorn = "8005";
                            ls_url = "/trans/intermgr/online/api/platform/qrserviceNet/orderRefund";
                            break;
                        case "close":
                        case "cancel":
                            ls_input = "mchtNo,orgReqTraceID,orgReqDate";
                            ls_exorn = "8010";
                            ls_url = "/trans/intermgr/online/api/platform/qrserviceNet/orderClose";
                            break;
                        case "RegisterDevice":
                            ls_input = "externalType,mchtId,subAppid,operationId,devicedId,deviceType,deviceState,deviceAddress";
                            ls_exorn = "8019";
                            ls_url = "/trans/intermgr/online/api/platform/qrserviceNet/termService/externalPos";
                            break;
                    }
                }
                // Every path is relative to the same fixed host.
                ls_url = "https://nap.psbc.com" + ls_url;
                #region 上传到邮政平台要求，商品详细，不能大于30种
                // Sales items are converted in place into goodsNo/goodsName/goodsNum/goodsPrice.
                // goodsPrice is sum_sell / amount rounded to 2 places, e.g. 10 / 3 = 3.33. Any
                // exception, such as a zero amount or a non-xdic item, is swallowed and leaves
                // items partly converted.
                try
                {
                    if (js["salesitems"] != null && js["salesitems"] is object[])//商品详细，仅对商品正常带参数时
                    {
                        object[] arr = js["salesitems"] as object[];//当商品超过30种时，不上传
                        foreach (Object obj in arr)
                        {
                            xdic temp = obj as xdic;
                            temp["goodsNo"] = temp["code"];
                            temp["goodsName"] = temp.GetString("name") == string.Empty ? "无名" : temp.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                            temp["goodsNum"] = temp["amount"]; ;
                            temp["goodsPrice"] = Math.Round(temp.GetDecimal("sum_sell") / temp.GetDecimal("amount"), 2);
                            temp.Remove("barcode");
                            temp.Remove("name");
                            temp.Remove("amount");
                            temp.Remove("sum_sell");
                            temp.Remove("code");
                        }
                        // With more than 30 items the list is dropped from js, so orderDetails
                        // becomes null and is filtered out of the body.
                        if (arr.Length > 30) js.Remove("salesitems");
                    }
                }
                catch
                {

                }
                #endregion
                // Credentials are copied into js so the request building below reads one source;
                // private_key is then kept out of the log file.
                if (sys_config == null)
                {
                    js["certNum"] = certNum;
                    js["platformID"] = platformID;
                    js["reqSysId"] = reqSysId;
                    js["mchtNo"] = mchtNo;
                    js["termID"] = termID;

                    js["devicedId"] = devicedId;
                    js["longitude"] = longitude;
                    js["latitude"] = latitude;
                    js["private_key"] = private_key;
                }
                else
                {
                    js["certNum"] = sys_config["LogID"];
                    js["platformID"] = sys_config["APPID"];
                    js["reqSysId"] = sys_config["AgentID"];
                    js["mchtNo"] = sys_config["PartnerID"];
                    js["termID"] = sys_config["OpenID"];

                    js["devicedId"] = sys_config["devicedId"];
                    js["longitude"] = sys_config["longitude"];
                    js["latitude"] = sys_config["latitude"];
                    js["private_key"] = sys_config["private_key"];
                }

                // The ?? keeps the digital-currency version and channel set above; other payment
                // methods get the defaults.
                dw_1["version"] = dw_1["version"] ?? "V2.8";
                dw_1["txnCode"] = ls_exorn;
                dw_1["channelID"] = dw_1["channelID"] ?? "08";
                dw_1["platformID"] = js["platformID"];//platformID
                dw_1["reqTraceID"] = order_sn;
                dw_1["reqDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
                dw_1["reqReserved"] = "";

                dw_1["encryptFlag"] = "3";
                dw_1["certNum"] = js["certNum"];
                dw_1["reqSysId"] = js["reqSysId"];

                dw_1["isSign"] = "1";
                dw_1["signSeq"] = js["certNum"];

                // dw_2 is filled with the union of the fields of every transaction type; the
                // whitelist filter below keeps only those listed for the current Func.
                dw_2["mchtNo"] = js["mchtNo"];//mchtNo

                // The amount sent comes from sum_pay; cur_pay is only validated.
                dw_2["txnAMT"] = js["sum_pay"];
                dw_2["currencyCode"] = "156";
                dw_2["qrCode"] = js["ScanPayNo"];
                dw_2["orderData"] = "";
                dw_2["backUrl"] = "";
                dw_2["termID"] = js["termID"];
                dw_2["termInfo"] = "";
                dw_2["isCredit"] = "0";
                dw_2["whetherNotify"] = "01";
                dw_2["detailWX"] = "";
                dw_2["detailAli"] = "";
                dw_2["goodsTag"] = "";
                dw_2["subAppIDWX"] = "";

                dw_2["whetherCh"] = "";
                dw_2["cloudHornSn"] = "";
                dw_2["queryFlag"] = "1";
                dw_2["orderNo"] = "";
                dw_2["orgReqTraceID"] = order_sn;
                dw_2["orgReqDate"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");

                dw_2["refundReason"] = "";

                dw_2["externalType"] = "02";
                dw_2["mchtId"] = js["mchtNo"];
                dw_2["subAppid"] = "";
                dw_2["operationId"] = "00";
                dw_2["devicedId"] = js["termID"];
                dw_2["deviceType"] = "11";
                dw_2["deviceState"] = "00";

                dw_2["deviceAddress"] = "示例省-示例市-示例区-示例路";
                dw_2["tradeType"] = "B";
                dw_2["currency"] = "CNY";
                dw_2["goodsName"] = ls_body;
                dw_2["orderDetails"] = js["salesitems"] == null ? null : xjson.to_string(js["salesitems"]);

                dw_2["sceneInfo"] = "";
                dw_2["platformName"] = "";//平台名称

                dw_2["comments"] = "";
                dw_2["addnInfo"] = "";
                dw_2["outOrderNo"] = order_sn;
                // The order expires two minutes after the request is built.
                dw_2["orderExpiry"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
                dw_2["orgOrderNo"] = "";

                if (PayMent == "数币")
                {
                    dw_2.Remove("txnAmt");
                    dw_2["txnAmt"] = js["sum_pay"];
                    dw_2["orgReqTraceID"] = order_sn;
                    dw_1["platformID"] = js["reqSysId"];
                    // Non-payment digital-currency calls get a new reqTraceID of time plus
                    // xapi.timestamp(), while orgReqTraceID keeps the order number. Other calls
                    // send order_sn as both.
                    if (Func != "createandpay")
                    {
                        dw_1["reqTraceID"] = DateTime.Now.ToString("yyMMddHHmmssfff") + xapi.timestamp().ToString();
                    }
                }
                #region 终端信息

                xdic termjs = new xdic();
                termjs["longitude"] = "";
                termjs["latitude"] = "";
                termjs["networkLicense"] = "";
                termjs["deviceType"] = "11";
                termjs["serialNum"] = "";
                termjs["deviceId"] = js["termID"];
                termjs["encryptRandNum"] = "";
                termjs["secretText"] = "";
                termjs["appVersion"] = "";


                termjs["termIP"] = termIP;
                termjs["termIP"] = "255.255.255.0";

                termjs["longitude"] = js["longitude"];
                termjs["latitude"] = js["latitude"];

                Console.WriteLine("rec:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // Keys are copied to a list first because removing entries while enumerating the
                // live key collection would throw; null and empty values are dropped before
                // serializing.
                foreach (string removeitem in termjs.Keys.ToList())
                {
                    if (termjs[removeitem] == null)
                    {
                        termjs.Remove(removeitem);
                    }
                    else if (termjs[removeitem] as string == string.Empty)
                    {
                        termjs.Remove(removeitem);
                    }
                    else
                    {

                    }
                }
                // Digital-currency requests send an empty termInfo, which the filter then removes.
                dw_2["termInfo"] = PayMent == "数币" ? "" : xjson.to_string(termjs);
                #endregion
                // Commas around the lower-cased list make matches whole-name only: ",mchtno," is
                // found in ",mchtno,txnamt,", but a key "txn" would not be.
                ls_input = "," + ls_input.ToLower() + ",";
                // Header fields are merged into the body, so the request is a single flat JSON
                // object.
                foreach (KeyValuePair<string, object> item in dw_1 )
                {
                    dw_2[item.Key] = item.Value;
                }
                // A key is kept only if its value is non-empty and it is a header key or in the
                // whitelist. An empty header value such as reqReserved is still removed, and
                // removing an absent key is harmless.
                foreach(string removeitem in dw_2.Keys.ToArray())
                {
                    if (dw_2[removeitem] == null || dw_2[removeitem].ToString() == string.Empty) ((Dictionary<string, object>)dw_2).Remove(removeitem);
                    if (!((Dictionary<string, object>)dw_1).ContainsKey(removeitem) && ls_input.IndexOf("," + removeitem.ToLower() + ",") < 0) ((Dictionary<string, object>)dw_2).Remove(removeitem);
                }
                if (PayMent == "数币")
                {
                    // The signed fields differ by payment method; listed keys that are not in dw_2
                    // are skipped by GenerateSign.
                    ls_sign = GenerateSign(dw_2, "txnCode,reqTraceID,reqDate,txnAmt,mchtNo,termID,creditorWalletId,debtorWalletId,termInfo", js.GetString("private_key"));
                }
                else
                {
                    ls_sign = GenerateSign(dw_2, "txnCode,platformID,reqTraceID,reqDate,txnAMT,mchtNo,respCd", js.GetString("private_key"));
                }
                dw_2["signature"] = ls_sign;

                // Log path: ApplicationPath\ResultFiles\<today>\<sanitized order_sn>_<ticks>.txt,
                // one file per request.
                ls_orgid = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";

                if (!Directory.Exists(ls_orgid)) Directory.CreateDirectory(ls_orgid);
                // dw_1 is cleared so that after the call it is non-null only when a DNS-type
                // failure was turned into a synthetic reply.
                dw_1 = null;
                try
                {
                    ls_orgid = ls_orgid + ToFileNamePart(order_sn) + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                    ls_method = "POST";
                    odParam = xjson.to_string(dw_2);
                    ld_input = DateTime.Now;

                    Console.WriteLine(ld_input.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    // Sends the signed body as a JSON POST; the raw reply text becomes ls_result.
                    ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, odParam, null, "application/json");
                }
                catch (Exception e)
                {
                    ls_result = e.Message + "\r\n" + e.StackTrace;
                    // Only payment calls that fail with a name-resolution or closed-connection
                    // message become a FAIL result. Every other exception is rethrown after the
                    // log file is written.
                    if (Func =="createandpay" && (e.Message.StartsWith("未能解析此远程名称:") || e.Message.StartsWith("The remote name could not be resolve") || e.Message.IndexOf("基础连接已经关闭")>=0))
                    {
                        dw_1 = new xdic();
                        dw_1["respCd"] = "DNS Error!";
                        dw_1["err_msg"] = e.Message.Replace("'", "");
                    }
                    else
                    {
                        throw e;
                    }
                }
                finally
                {
                    // The log holds the URL, js without private_key, the signature, the request,
                    // start and end times and the result or error text. Write failures are ignored
                    // so logging never changes the outcome.
                    try
                    {
                        xdic logjs = new xdic();
                        foreach (KeyValuePair<string, object> logitem in js)
                        {
                            if (logitem.Key != "private_key") logjs[logitem.Key] = logitem.Value;
                        }
                        File.WriteAllText(ls_orgid, ls_url + "\r\n\r\n" + xjson.to_string(logjs) + "\r\n\r\n" + "signature:\r\n" + ls_sign + "\r\n\r\n" + "req:\r\n" + xjson.to_string(dw_2) + "\r\n\r\nstart:\r\n" + ld_input.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nResult:\r\n" + ls_result + "\r\n\r\n" + "end:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                    }
                    catch
                    {

                    }

                }
                // SaleMoney is restored in js, and a reply shorter than 10 characters raises a
                // warning asking for a retry instead of being parsed.
                if (dw_1 == null)
                {
                    ForestJson.SetItem(js, "SaleMoney", ls_total);
                    if (ls_result == null || ls_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                    dw_1 = xjson.to_object(ls_result) as xdic;
                }

                // A reply that does not parse to an xdic becomes an empty one; its respCd is
                // empty, so it maps to WAIT.
                if (dw_1 == null) dw_1 = new xdic();
                // Status starts as "01"; neither mapping sets it back once it has been raised to
                // "00".
                dw_1["Status"] = "01";
                ls_temp = dw_1.GetString("respCd");
                // First mapping, on respCd: listed failure codes set FAIL and txnSta "04", "0000"
                // sets OK, listed waiting codes and anything unknown set WAIT. ls_temp is only
                // provisional; the txnSta mapping below sets the final retcode.
                switch (ls_temp)
                {
                    case "8001":
                    case "8003":
                    case "8012":
                    case "9001":
                    case "9002":
                    case "9003":
                    case "9009":
                    case "9021":
                    case "9041":
                    case "9402":
                    case "9069":
                    case "9033":
                    case "9011":
                    case "9029":
                    case "9040":
                    case "9036":
                    case "9024":
                    case "9012":
                    case "9014":
                    case "9035":
                    case "9042":
                    case "9016":
                    case "9999":
                    case "9015":
                    case "DNS Error!":
                        ls_temp = "FAIL";
                        dw_1["code"] = "FAIL";
                        dw_1["order_status"] = "FAIL";
                        dw_1["order_status"] = "ORDER_FAIL";
                        dw_1["trade_status"] = "TRADE_CLOSED";
                        dw_1["result_message"] = "订单已撤销";

                        dw_1["txnSta"] = "04";
                        break;
                    case "4444":
                    case "9222":
                    case "9067":
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "0000":
                        ls_temp = "OK";
                        dw_1["Status"] = "00";
                        dw_1["order_status"] = "SUCCESS";
                        dw_1["trade_status"] = "TRADE_SUCCESS";
                        dw_1["total_amount"] = ls_total;
                        // A successful payment forces the paid txnSta (01 for digital currency, 03
                        // otherwise), so the second mapping below also reports OK.
                        dw_1["txnSta"] = Func == "createandpay" ? (PayMent == "数币" ? "01" : "03") : dw_1.GetString("txnSta");
                        dw_1["SaleMoney"] = ls_total;
                        break;
                    case "9997":
                        ls_temp = "FAIL";
                        dw_1["code"] = "FAIL";
                        dw_1["order_status"] = "FAIL";
                        dw_1["order_status"] = "ORDER_FAIL";
                        dw_1["trade_status"] = "TRADE_CLOSED";
                        dw_1["result_message"] = "订单已撤销";
                        break;
                    case "9607":
                    case "9030":
                    case "9022":
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "9006":
                        {
                            // When the reply says the terminal is not registered, the loop repeats
                            // as a registration, only on the first try. That pass ends with Func =
                            // RegisterDevice, so the call reports FAIL and the payment is not
                            // resent.
                            if (dw_1.GetString("respDesc").IndexOf("当前商户终端未向邮储银行报备") >= 0 && li_reg == 0)
                            {
                                li_reg++;
                                Func = "RegisterDevice";
                                continue;
                            }
                            else
                            {
                                ls_temp = "FAIL";
                                dw_1["code"] = "FAIL";
                                dw_1["order_status"] = "FAIL";
                                dw_1["order_status"] = "ORDER_FAIL";
                                dw_1["trade_status"] = "TRADE_CLOSED";
                                dw_1["result_message"] = "订单已撤销";

                                dw_1["txnSta"] = "04";
                                
                            }
                            break;
                        }
                    default:
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
                // Every case except the registration retry leaves the loop here.
                break;
            }
            // Second mapping, on txnSta, which comes from the reply or was set above; it decides
            // the final retcode.
            ls_out = dw_1.GetString("txnSta");

            // A registration call always reports "04", which both mappings treat as FAIL.
            if (Func == "RegisterDevice") ls_out = "04";

            // Digital currency treats "01" as paid, "03" as waiting and "02", "04", "05", "06" as
            // failed. Other payment methods treat "03" as paid and "04" as failed, and anything
            // else waits.
            if (PayMent == "数币")
            {
                switch (ls_out)
                {
                    case "01":
                        ls_temp = "OK";
                        dw_1["Status"] = "00";
                        dw_1["order_status"] = "SUCCESS";
                        dw_1["trade_status"] = "TRADE_SUCCESS";
                        dw_1["total_amount"] = ls_total;
                        dw_1["SaleMoney"] = ls_total;
                        break;
                    case "02": //终端付款已过期
                    case "04": //交易已关闭
                    case "05": //余额不足
                    case "06": //额度不足
                        ls_temp = "FAIL";
                        dw_1["code"] = "FAIL";
                        dw_1["order_status"] = "FAIL";
                        dw_1["order_status"] = "ORDER_FAIL";
                        dw_1["trade_status"] = "TRADE_CLOSED";
                        dw_1["result_message"] = "订单已撤销";
                        break;
                    case "03":
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "07": //待授权
                    case "08": //授权过期
                    case "99": //交易异常
                    default:
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
            }
            else
            {
                switch (ls_out)
                {
                    case "03":
                        ls_temp = "OK";
                        dw_1["Status"] = "00";
                        dw_1["order_status"] = "SUCCESS";
                        dw_1["trade_status"] = "TRADE_SUCCESS";
                        dw_1["total_amount"] = ls_total;
                        dw_1["SaleMoney"] = ls_total;
                        break;
                    case "04": //交易已取消
                        ls_temp = "FAIL";
                        dw_1["code"] = "FAIL";
                        dw_1["order_status"] = "FAIL";
                        dw_1["order_status"] = "ORDER_FAIL";
                        dw_1["trade_status"] = "TRADE_CLOSED";
                        dw_1["result_message"] = "订单已撤销";
                        break;
                    case "01": //交易未发送
                    case "02": //交易发送中
                    case "99": //交易异常
                    default:
                        ls_temp = "WAIT";
                        dw_1["order_status"] = "TRADE_SUCCESS";
                        dw_1["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
            }
            dw_1["retcode"] = ls_temp;
            dw_1["SaleMoney"] = ls_total;
            dw_1["total_amount"] = ls_total;

            // respMsg from the reply becomes Message and sub_msg.
            ls_body = dw_1.GetString("respMsg");
            dw_1["Message"] = ls_body;
            dw_1["sub_msg"] = ls_body;
            dw_1["PayMent"] = PayMent;
            // A successful cancel is reported with Status "09".
            if (Func == "cancel")
            {
                if (ls_temp == "OK")
                {
                    dw_1["Status"] = "09";
                    dw_1["Message"] = "订单已取消!";
                }
            }
            return dw_1;
        }

        /// <summary>
        /// Builds the signing text from the values of the keys in objs, in that order, each trimmed
        /// and separated by single spaces, and signs it with pri_key. Example: with only txnCode
        /// "8003" and mchtNo "M1" present, the text is "8003 M1". If no listed key is present,
        /// shortening the empty builder throws.
        /// </summary>
        public override string GenerateSign(xdic p, string objs, string pri_key)
        {
            string ls_return = string.Empty;
            StringBuilder ls_sign = new StringBuilder();
            string temp = string.Empty;
            // The DLL is loaded from the application folder only on the first call; a missing file
            // or missing SM2Sign(string, string) method throws.
            if (__make == null)
            {
                temp = NoName.ApplicationPath + "\\SMx.dll";
                if (!File.Exists(temp)) throw new Exception("系统运行库文件不存在!");
                if (__make == null)
                {
                    System.Reflection.Assembly sm2 = System.Reflection.Assembly.LoadFile(temp);
                    Type obj1 = sm2.GetType("SMx.SMx");
                    sobj = Activator.CreateInstance(obj1);
                    // SM2Sign is fetched as a public static method, so the instance passed to
                    // Invoke below is ignored.
                    __make = obj1.GetMethod("SM2Sign", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod, null, new Type[] { typeof(string), typeof(string) }, null);
                }
                if (__make == null) throw new Exception("系统运行库加载失败!");

            }

            // The added commas create empty entries, which the length check below skips.
            objs = "," + objs + ",";
            string[] strs = objs.Split(',');
            foreach (string cs in strs)
            {
                if (cs.Length < 2)
                {
                    continue;
                }
                if (!p.ContainsKey(cs))
                {
                    continue;
                }
                ls_sign.Append(p.GetString(cs).Trim()).Append(" ");
            }
            // Drops the trailing space after the last value.
            ls_sign.Length--;
            ls_return = __make.Invoke(sobj, new object[] { ls_sign.ToString().Trim(), pri_key.Trim() }) as string;

            return ls_return;
        }

        /// <summary>
        /// Turns the call into a query (or keeps return_query) for the order in billid, then runs
        /// OnlinePay, whose reply mapping decides the status.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object sr = OnlinePay(js);

            return sr;
        }

        /// <summary>
        /// Turns the call into a cancel for the order in billid; a successful cancel comes back
        /// with Status "09".
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object sr = OnlinePay(js);

            return sr;
        }

        /// <summary>
        /// Replaces each character that cannot appear in a file name with '_', e.g. "A/B" becomes
        /// "A_B"; null or empty is returned as is.
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Error text format: "FAIL" on the first line, then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += "Status:01,Message:" + ex.Message;

            return ls_return;
        }

        /// <summary>
        /// Passes the input to DllExecuteOnlinePay and returns its text unchanged.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            string ls_return = string.Empty;

            ls_return = DllExecuteOnlinePay(ls_input);
            return ls_return;
        }
    }

    /// <summary>
    /// This class and the three below add nothing; each runs the base constructor and behaves
    /// exactly like n_onlinepay_ycyh.
    /// </summary>
    public class n_onlinepay_ycyh1 : n_onlinepay_ycyh
    {
        public n_onlinepay_ycyh1()
        {

        }
    }
    public class n_onlinepay_ycyh2 : n_onlinepay_ycyh
    {
        public n_onlinepay_ycyh2()
        {

        }
    }
    public class n_onlinepay_ycyh3 : n_onlinepay_ycyh
    {
        public n_onlinepay_ycyh3()
        {

        }
    }
    public class n_onlinepay_ycyh4 : n_onlinepay_ycyh
    {
        public n_onlinepay_ycyh4()
        {

        }
    }
}
