/*
 * Builds, signs, encrypts and posts payment-gateway requests for one bank channel, then maps the
 * decrypted reply onto the status fields the rest of the payment layer reads. Init must succeed
 * first: it fetches an SM2-encrypted SM4 key, decrypts it and stores it in the static sm4Key,
 * which every later EncryptData and DecryptData call uses. OnlinePay is the single entry point,
 * and GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before
 * delegating to it. Each request fills one body dictionary with the fields of all operations,
 * trims it to the list chosen by Func, encrypts and SM3-signs it, and writes a log file for the
 * exchange.
 */
using System;

using System.Collections.Generic;
using System.Text;
using g;
using System.Web;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Cryptography;
using System.Data;
using Jalmevik.Forest;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using static Jalmevik.Forest.base_function;
using System.Linq;
using Org.BouncyCastle.Crypto.Digests;
using System.Security.Policy;
namespace Jalmevik.OnlinePay;
public class n_onlinepay_lzyh : n_onlinepay
{
    /// <summary>
    /// Instance of the external crypto type, shared by all three crypto helpers; each helper
    /// replaces it when it loads the assembly, although the target methods are looked up with the
    /// static binding flag.
    /// </summary>
    private static object sobj;
    /// <summary>
    /// __Encrypt and __Decrypt are resolved on first use and then reused by every instance for the
    /// life of the process.
    /// </summary>
    private static MethodInfo __make, __post, __Encrypt,__Decrypt;
    /// <summary>
    /// Static, so one key serves every instance in the process; it is assigned only in Init, after
    /// a reply with code 00000200.
    /// </summary>
    public static string sm4Key { get;set; }
    internal string longitude { get; set; }
    internal string latitude { get; set; }
    private string __AddressInfo { get; set; }
    /// <summary>
    /// Setting a "longitude,latitude" string also splits it into the two coordinate properties,
    /// e.g. "105.44,28.87" gives longitude "105.44" and latitude "28.87". The comma must be past
    /// position 0, so a value starting with a comma or with no comma leaves both coordinates
    /// unchanged; parts after a second comma are ignored.
    /// </summary>
    internal string AddressInfo
    {
        get { return __AddressInfo; }
        set 
        {
            if(value?.IndexOf(",")>0)
            {
                var ls_val = value.Split(',');
                this.longitude = ls_val[0];
                this.latitude = ls_val[1];
            }
            __AddressInfo = value;
        }
    }
    public string Subject { get; set; }
    public string url = String.Empty;
    public n_onlinepay_lzyh()
    {
        this.InterFaceType = "泸州银行";
        // Base address; each request appends the path chosen in OnlinePay or Init.
        this.url = "https://lzshhglpttet.lzccb.cn";
    }
    /// <summary>
    /// Func, or PayType when Func is empty, picks the operation: createandpay, query or refresh,
    /// return, and RegisterDevice each set an endpoint and a list of allowed body keys, while
    /// cancel and close throw. The returned dictionary always carries retcode OK, ORDER_FAIL or
    /// WAIT, plus the amount and payment fields.
    /// </summary>
    public override object OnlinePay(xdic js)
    {
        string ls_method = String.Empty;
        string ls_sign = String.Empty;
        string ls_url = String.Empty;
        string ls_url2 = String.Empty;
        string ls_result = String.Empty;
        string ls_json_method = "POST";
        string ls_input = String.Empty;
        string ls_return_code = String.Empty;
        string ls_return_message = String.Empty;
        string ls_org_sn = String.Empty;
        string ls_payment = js.GetItem("payment");
        string ls_corpid = String.Empty;
        string ls_sign_no = String.Empty, ls_auth_code = String.Empty, ls_func = String.Empty, ls_organ = String.Empty;
        double ld_cur_pay = 0;
        string ls_cur_pay = String.Empty;
        string ls_platform = String.Empty;
        string ls_retcode = String.Empty, ls_order_sn = String.Empty, ls_total = String.Empty, ls_sum_pay = String.Empty;
        var sm = new xdic();
        xdic lds_rtn_body = null;
        xdic lds_return_result = new xdic();
        string ls_satus_msg = string.Empty, ls_order_status = string.Empty, ls_client_sn = string.Empty;
        string ls_salesitem_1 = string.Empty, ls_salesitem_2 = string.Empty,ls_salesitem_goodsLists = string.Empty;
        string ls_reResponseInfo_responseCode = string.Empty, ls_reResponseInfo_responseMsg = string.Empty;
        int li_fenqi = 0;
        DateTime ldt_saleTime = DateTime.Now;
        int li_needpart = 0;
        // Subject falls back to the WeiXin/subject option and then to a fixed text; it is stored
        // in js, which is logged, but it is not copied into the request body.
        var subject = Subject == null ? string.Empty : Subject;
        if (subject == string.Empty && Options != null) subject = this.Options.GetString("WeiXin", "subject");

        if (subject == string.Empty) subject = "微信支付付款";
        js.SetItem("subject", subject);
        js.SetItem("nonce_str", (GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
        ls_sum_pay = js.GetItem("SaleMoney");
        // SaleMoney wins when it is numeric; otherwise sum_pay is taken unchecked. This value only
        // feeds SaleMoney and total_amount in the result.
        if (ls_sum_pay == string.Empty || !IsNumber(ls_sum_pay)) ls_sum_pay = js.GetItem("sum_pay");
        ls_order_sn = js.GetItem("order_sn");
        // A caller-supplied order_sn may have at most 20 characters, the same length the
        // createandpay generator below produces.
        if (ls_order_sn.Length > 20)  throw new Exception("订单号长度超长!");
        if (ls_order_sn == string.Empty)
        {
            ls_order_sn = js.GetItem("billid");
            js.SetItem("order_sn", ls_order_sn);
        }
            ls_func = js.GetItem("Func");
        if (ls_func == string.Empty) ls_func = js.GetItem("PayType");
        // cur_pay takes the first non-empty of total_fee, SaleMoney, pay_total and Total; it later
        // becomes both totalAmount and refundAmount in the body.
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
        // For createandpay an order number shorter than 10 characters is replaced by a
        // 20-character one: e.g. an 18-digit tick count gets the first 20 − 18 = 2 characters of
        // the yyyyMMddHHmmssfff timestamp in front.
        if (ls_order_sn.Length < 10 && ls_func == "createandpay")
        {
            ls_order_sn = DateTime.Now.Ticks.ToString();
            ls_order_sn = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length) + ls_order_sn;
            js.SetItem("order_sn", ls_order_sn);
        }

        // organ falls back to the Main/Organ option and then to "0000"; it becomes part of
        // deviceSn and serialNum.
        ls_organ = js.GetItem("organ");
        if (ls_organ == string.Empty) js.SetItem("organ", ls_organ = Options.GetString("Main", "Organ"));
        if (ls_organ == string.Empty) js.SetItem("organ", ls_organ = "0000");
        ls_auth_code = js.GetItem("ScanPayNo");
        // The first two characters of the scanned code choose the payment label returned in
        // PayMent; only three prefixes also set pay_type, which stays in js and is not sent. An
        // unmatched prefix keeps the payment value passed in, and a one-character code makes
        // Substring throw.
        if (ls_auth_code != string.Empty)
            switch (ls_auth_code.Substring(0, 2))
            {
                case "28":
                    ls_payment = "支付宝";
                    js["pay_type"] = "2";
                    break;
                case "13":
                    ls_payment = "微信";
                    js["pay_type"]="1";
                    break;
                case "51":
                    ls_payment = "翼支付";
                    break;
                case "62":
                    ls_payment = "银联云闪付";
                    break;
                case "01":
                    ls_payment = "数币";
                    break;
                case "xx":
                    ls_payment = "百度";
                    js["pay_type"]="3";
                    break;
            }
        // Each case sets the endpoint path and the comma list of body keys that survive the filter
        // further down; an unmatched Func leaves both empty, and the filter then removes every
        // body key.
        switch (ls_func)
        {
            case "createandpay":
                ls_cur_pay = js.GetItem("cur_pay");
                // Empty, non-numeric, zero and negative amounts are rejected before any request is
                // built.
                if (ls_cur_pay == string.Empty || !IsNumber(ls_cur_pay))
                {
                    throw new Exception("微支付不允许空刷！");

                }
                ld_cur_pay = double.Parse(ls_cur_pay);
                if (ld_cur_pay <= 0) throw new Exception("收银金额错误！");
                ls_total = js.GetItem("cur_pay");
                if (IsNumber(ls_total))
                    js["Total"] = ls_total;

                // reqSsn is written to js only; it is not among the body keys of any operation.
                js["reqSsn"] = ls_order_sn;
                // Empty entries such as ",," in these lists do no harm, because the filter below
                // matches whole comma-delimited names only.
                ls_input = "method,authCode,businessParams,discountableAmount,goodsExpandInstruction,goodsInstruction,goodsName,merchantNo,merchantNoticeUrl,merchantFrontNoticeUrl,operatorId,outTradeNo,reqIp,storeId,terminalId,totalAmount,userAgent,terminalInfo,,deadline,remark,";
                ls_method = "/payGateway/zlxt/trade/pay";
                break;
            case "query":
            case "refresh":
                js["reqSsn"] = GenerateGUID().ToLower().Replace("-", "");
                ls_input = "merchantNo,outTradeNo,tradeNo,orderDate,";
                ls_method = "/payGateway/payApi/merchant/trade/queryOrder";
                break;
            case "cancel":
            case "close":
                throw new Exception("泸州银行不支持关闭订单!");
            case "return":
                js["reqSsn"] = GenerateGUID().ToLower().Replace("-", "");
                ls_input = "merchantNo,merchantNoticeUrl,outRequestNo,outTradeNo,refundAmount,refundReason,storeId,terminalId,tradeNo,reqIp,userAgent,orderDate,";
                ls_method = "/payGateway/zlxt/trade/refund";
                break;
            case "RegisterDevice":
                ls_input = "deviceSn,deviceType,,merchantNo,storeNo,channelNo,";
                ls_method = "/payGateway/channel/DeviceRegite";
                break;
        }
        try
        {
            // Reshapes each sales line in place: barcode to goodsNo, cleaned name to goodsName,
            // amount to goodsNum, and unit price as sum_sell / amount rounded to 2 places (e.g.
            // 10.00 / 3 gives 3.33). An exception, such as from an item that is not an xdic, is
            // swallowed and leaves the remaining items unconverted. These lines stay in js, and no
            // body key carries them.
            if(js["salesitems"] != null && js["salesitems"] is object[])
            {
                var salesitems = js["salesitems"] as object[];
                foreach(var itm in salesitems)
                {
                    var item = itm as xdic;
                    item["goodsNo"] = item["barcode"];
                    item["goodsName"] = item.GetString("name") == string.Empty ? "无名" : item.GetString("name").Replace("\"","#").Replace("&","").Replace("=","");
                    item["goodsNum"] = item["amount"];
                    item["goodsPrice"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                    item.Remove("barcode");
                    item.Remove("name");
                    item.Remove("amount");
                    item.Remove("sum_sell");
                    item.Remove("code");
                }
            }
        }
        catch
        { }
        // Merchant settings come from sys_config: PartnerID is the merchant number, SecretKey the
        // signing key, LogID the terminal and OpenID the store, while logPass is parsed through
        // AddressInfo as the longitude,latitude pair.
        xdic header = new xdic();
        header["merchantNo"] = sys_config["PartnerID"];
        header["SecretKey"] = sys_config["SecretKey"];
        header["key"] = sys_config["SecretKey"];
        header["terminalId"] = sys_config["LogID"];
        header["storeId"] = sys_config["OpenID"];
        AddressInfo = sys_config.GetString("logPass");

        // headerParam holds what is sent as HTTP headers; its key entry is removed after signing,
        // before the request goes out.
        xdic headerParam = new xdic();
        headerParam["Mer-Id"] = header["merchantNo"];
        headerParam["Key-Sn"] = "1";
        headerParam["Alg-Sn"] = "1";
        headerParam["Time-Stamp"] = DateTime.Now.ToString("yyyyMMddHHmmss");
        headerParam["key"] = header["SecretKey"];

        // sm receives the fields of every operation, and several names are assigned more than
        // once, so the later assignment wins: merchantNo, outTradeNo, storeId and terminalId end
        // up with the header and order values for every Func, and terminalInfo ends up as the
        // location JSON.
        sm["merchantNo"] = "";
        sm["outTradeNo"] = "";
        sm["tradeNo"] = "";
        // orderDate comes from busdate, or today when busdate is null, as yyyyMMdd, but it is
        // blanked for return, so the filter drops it from refund bodies.
        sm["orderDate"] = js["busdate"] is null ? DateTime.Today.ToString("yyyyMMdd") : js.GetDateTime("busdate").ToString("yyyyMMdd");
        sm["merchantNo"] = "";
        sm["merchantNoticeUrl"] = "";
        sm["outRequestNo"] = ls_order_sn;
        sm["outTradeNo"] = "";
        sm["refundAmount"] = js["cur_pay"];
        sm["refundReason"] = "";
        sm["storeId"] = "";
        sm["terminalId"] = "";
        // For a refund the scanned code is sent as tradeNo; other functions leave it empty, so the
        // filter removes it.
        sm["tradeNo"] = ls_func == "return" ? js["ScanPayNo"] : "";
        sm["reqIp"] = "";
        sm["userAgent"] = "";
        sm["orderDate"] = ls_func == "return" ? "" : sm["orderDate"];


        sm["method"] = "MZS";
        sm["authCode"] = js["ScanPayNo"];
        sm["businessParams"] = "";
        sm["discountableAmount"] = "";
        sm["goodsExpandInstruction"] = "";
        sm["goodsInstruction"] = "";
        sm["goodsName"] = "";
        sm["merchantNo"] = header["merchantNo"];
        sm["merchantNoticeUrl"] = "127.0.0.1";
        sm["merchantFrontNoticeUrl"] = "";
        sm["operatorId"] = "";
        sm["outTradeNo"] = ls_order_sn;
        sm["reqIp"] = "255.255.255.0";
        sm["storeId"] = header["storeId"];
        sm["terminalId"] = header["terminalId"];
        sm["totalAmount"] = js["cur_pay"];
        sm["userAgent"] = "";
        sm["terminalInfo"] = "13";
        sm["deadline"] = "2";
        sm["remark"] = "";

        if (js.GetString("corpid") == string.Empty)
           js["corpid"]= this.corpid;
        // corpid falls back to this instance's corpid, so deviceSn and serialNum take the form
        // corpid_organ, e.g. corpid "1001" with an empty organ gives "1001_0000".
        sm["deviceSn"] = js.GetString("corpid") + "_" + (js.GetString("organ") == string.Empty ? "0000" : js.GetString("organ"));
        sm["deviceType"] = "11";
        sm["merchantNo"] = header["merchantNo"];
        sm["storeNo"] = header["storeId"];
        sm["channelNo"] = header["channelNo"];
        // This location JSON replaces the "13" set earlier as terminalInfo; the longitude is sent
        // under the key "location".
        var location = new xdic();
        location["location"] = this.longitude;
        location["latitude"] = this.latitude;
        location["deviceType"] = "11";
        location["serialNum"] = js.GetString("corpid") + "_" + (js.GetString("organ") == string.Empty ? "0000" : js.GetString("organ"));
        sm["terminalInfo"] = xjson.to_string(location);


        // Wrapping the list and each key in commas makes the match exact and case-insensitive, so
        // ",merchantno," cannot match inside ",submerchantno,". Keys missing from the list, and
        // keys with null or empty values, are removed; ToList copies the keys so that entries can
        // be removed during the loop.
        ls_input = "," + ls_input.ToLower() + ",";
        foreach (string key in sm.Keys.ToList())
        {
            if (!ls_input.Contains("," + key.ToLower() + ","))
            {
                sm.Remove(key);
                continue;
            }
            if (sm[key] == null || sm.GetString(key) == string.Empty)
            {
                sm.Remove(key);
                continue;
            }
        }
        // The filtered body is serialized once, and that JSON is encrypted with sm4Key; the
        // ciphertext, not the JSON, is both signed and posted.
        ls_input = xjson.to_string(sm);
        var data = this.EncryptData(ls_input, sm4Key);
        header["url"] = ls_method;
        // GenerateSign reads url, merchantNo, timeStamp and key from header, so these must be set
        // first; timeStamp reuses the Time-Stamp header value so that the signature and the header
        // agree.
        header["timeStamp"] = headerParam["Time-Stamp"];
        ls_sign = GenerateSign(sm, header, data);
        headerParam["Sign"] = ls_sign;
        headerParam.Remove("key");
        // Logs go to ResultFiles under the application path, in a folder per day and a file per
        // request named after the order number and the tick count.
        String log_file_name = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
        if (!System.IO.Directory.Exists(log_file_name)) System.IO.Directory.CreateDirectory(log_file_name);
        xdic rtn_body = null;
        try
        {
            log_file_name = log_file_name + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

            ls_url = this.url + ls_method;
            // The raw reply is decrypted with the same key; if decryption throws, the reply text
            // is parsed as it is.
            ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, data, headerParam, "application/json");
            try
            {
                ls_url2 = this.DecryptData(ls_result,sm4Key);
            }
            catch
            {
                ls_url2 = ls_result;
            }

            rtn_body = xjson.to_object(ls_url2) as xdic;
        }
        catch (Exception ex)
        {
           ls_url2 = ex.Message + "\r\n" + ex.StackTrace;
           // Only a DNS resolution failure during createandpay becomes a reply. Its code matches
           // no case below, so it ends as WAIT or ORDER_FAIL depending on busdate; every other
           // exception is rethrown after the finally block writes the log.
           if(ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
            {
               rtn_body = new xdic();
               rtn_body["code"] ="DNS Error!";
                rtn_body["err_msg"]=ex.Message.Replace("'","");
            }
            else
            throw ex;
        }
        finally
        {
            // Failures to write the log are ignored, so they cannot change the payment outcome.
            try
            {
                System.IO.File.WriteAllText(log_file_name, ls_url + "\r\n\r\nRequestTime:\r\n" + ldt_saleTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nRequest:\r\n" + xjson.to_string(js) + "\r\n\r\nbody:\r\n" + xjson.to_string(sm) + "\r\n\r\nheader:\r\n" + xjson.to_string(headerParam) + "\r\n\r\ndata:\r\n" + data + "\r\n\r\n银行返回Result:\r\n" + ls_url2 + "\r\n\r\nReturnTime:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);

            }
            catch
            { }
        }
        ls_return_code = rtn_body.GetString("code");
        ls_return_message = rtn_body.GetString("msg");
        // Code 00000200 with a non-empty data array uses the first element as the result and
        // prefers its statusMsg as the message; 00000300 forces status FAIL; any other code passes
        // the whole reply through.
        switch (ls_return_code)
        {
            case "00000200":

                if (rtn_body["data"] is object[] && ((object[])rtn_body["data"]).Length > 0)
                {
                    lds_return_result = ((object[])rtn_body["data"]).FirstOrDefault() as xdic;
                    ls_return_message = lds_return_result.GetString("statusMsg") == string.Empty ? ls_return_message : lds_return_result.GetString("statusMsg");
                }
                else
                    lds_return_result = rtn_body;

                
                break;
            case "00000300":
                lds_return_result = rtn_body;
                lds_return_result["status"] = "FAIL";
                break;
            default:
                lds_return_result = rtn_body;
                break;
        }
        // orderStatus is preferred, with status as the fallback. SUCCESS and both refund states
        // map to OK, FAIL and CLOASE map to ORDER_FAIL, and anything else, including an empty
        // value, is treated as pending.
        ls_retcode = lds_return_result.GetString("orderStatus") == string.Empty ? lds_return_result.GetString("status") : lds_return_result.GetString("orderStatus");
        switch (ls_retcode)
        {
            case "SUCCESS":
            case "ALLREFUND":
            case "PARTREFUND":
                ls_retcode = "OK";
                lds_return_result["code"] = "SUCCESS";
                lds_return_result["Status"] = "00";
                lds_return_result["order_status"] = "SUCCESS";
                lds_return_result["trade_status"] = "TRADE_SUCCESS";
                break;
            case "FAIL":
            case "CLOASE":
                ls_retcode = "ORDER_FAIL";
                lds_return_result["code"] = "ORDER_FAIL";
                lds_return_result["order_status"] = "ORDER_FAIL";
                lds_return_result["trade_status"] = "ORDER_FAIL";
                break;
            case "PAYING":
            case "UNPAID":
            case "UNREFUN":
            case "REFUNDING":
            default:
                // A pending order is reported as ORDER_FAIL once busdate is more than two minutes
                // in the past, e.g. busdate 10:00 checked at 10:03, and trade_status ends as
                // TRADE_CLOSED because that later assignment wins. Without a parseable busdate, a
                // pending order is always reported as WAIT.
                if (IsDateTime(js.GetString("busdate")) && js.GetDateTime("busdate") < System.DateTime.Now.AddMinutes(-2))
                {
                    ls_retcode = "ORDER_FAIL";
                    lds_return_result["code"] = "ORDER_FAIL";
                    lds_return_result["order_status"] = "ORDER_FAIL";
                    lds_return_result["trade_status"] = "ORDER_FAIL";
                    lds_return_result["trade_status"] = "TRADE_CLOSED";
                    lds_return_result["result_message"] = lds_return_result["respMsg"] == null ? "订单已撤销" : lds_return_result["respMsg"];
                }
                else
                {
                    ls_retcode = "WAIT";
                    lds_return_result["code"] = "WAIT_BUYER_PAY";
                    lds_return_result["order_status"] = "TRADE_SUCCESS";
                    lds_return_result["trade_status"] = "WAIT_BUYER_PAY";
                }
                break;
        }
        // These fields are added for every outcome; refund_sn copies serviceNo from the reply.
        lds_return_result["retcode"] = ls_retcode;
        lds_return_result["SaleMoney"] = ls_sum_pay;
        lds_return_result["total_amount"] = ls_sum_pay;
        lds_return_result["Message"] = ls_return_message;
        lds_return_result["sub_msg"] = ls_return_message;
        lds_return_result["PayMent"] = ls_payment;
        lds_return_result["refund_sn"] = lds_return_result["serviceNo"];
        if (ls_func == "cancel")
        {
            if (ls_retcode == "OK")
            {
                lds_return_result["Status"] = "09";
                lds_return_result["Message"] = "订单已取消!";
            }
        }
        return lds_return_result;
    }

    /// <summary>
    /// Forces a query: PayType becomes query, Func becomes query unless it is already return_query,
    /// and the order number is taken from billid before OnlinePay is called.
    /// </summary>
    public override object GetOnlinePayResult(xdic js)
    {
        Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
        js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
        Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
        var res = this.OnlinePay(js);
        return res;
    }
    /// <summary>
    /// Sets Func to cancel and calls OnlinePay, whose switch throws for cancel before any request
    /// is built.
    /// </summary>
    public override object OnlinePayCancel(xdic js)
    {
        Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
        Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
        Jalmevik.Forest.ForestJson.SetItem(js, "order_sn",
        Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
        var res = this.OnlinePay(js);
        return res;
    }
    /// <summary>
    /// Returns two lines: FAIL, then Status:01 with the exception message.
    /// </summary>
    public override string GetErrorReturnMessage(Exception ex)
    {
        string ls_return = String.Empty;
        ls_return = @"FAIL" + "\n";
        ls_return += ("Status:01,Message:" + ex.Message);
        return ls_return;
    }
    public override string ExecFunction(object ls_input)
    {
        return DllExecuteOnlinePay(ls_input);
    }
    /// <summary>
    /// Runs at most until a key is obtained: it returns at once when ji is null or sm4Key is
    /// already set. It signs {"isRefresh":"0"} with the merchant SecretKey and posts it, and on
    /// code 00000200 it decrypts data.sm4Key with the SM2 private_key from ji. Any request failure
    /// is only logged, which leaves sm4Key empty, so a later Init call tries again.
    /// </summary>
    public override void Init(xdic ji)
    {
        string url = string.Empty;
        string sign = string.Empty;
        string param = string.Empty;
        string retPara = string.Empty;
        xdic headerParam = new xdic();
        xdic headerParam2 = new xdic();
        xdic paramJson = new xdic();
        string log_file_name = string.Empty;
        if (ji == null) return ;
        if (!string.IsNullOrEmpty(sm4Key)) return;
        paramJson["isRefresh"] = "0";
        param = xjson.to_string(paramJson);
        headerParam["Mer-Id"] = ji["PartnerID"];
        headerParam["Key-Sn"] = "1";
        headerParam["Alg-Sn"] = "1";
        headerParam["Time-Stamp"] = DateTime.Now.ToString("yyyyMMddHHmmss");
        headerParam2["url"]= "/payGateway/payApi/merchant/getSm4Key";
        headerParam2["merchantNo"] = ji["PartnerID"];
        headerParam2["timestamp"] = headerParam["Time-Stamp"];
        headerParam2["body"] = param;
        headerParam2["key"] = ji["SecretKey"];
        // No paramStr is passed, so the signature covers the serialized paramJson, which is the
        // same text as param.
        sign = GenerateSign(paramJson, headerParam2);
        headerParam["Sign"] = sign;
        url = this.url + "/payGateway/payApi/merchant/getSm4Key";
        try
        {

            retPara = n_httpobject.GetWebMethodResult(url, "POST", null, param, headerParam, "application/json");
            paramJson = xjson.to_object(retPara) as xdic;
            if (paramJson.GetString("code") == "00000200")
            {
                var sm4 = paramJson.query("data.sm4Key") as string;
                sm4Key = this.DecryptSm2(sm4, ji.GetString("private_key"));
            }

        }
        catch (Exception ex)
        {
            retPara = ex.Message + vsCharAdd.vbCrLf + ex.StackTrace;
        }
        finally
        {
            log_file_name = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!System.IO.Directory.Exists(log_file_name)) System.IO.Directory.CreateDirectory(log_file_name);
            log_file_name = log_file_name + this.GetType().Name+ "_init_"  + DateTime.Now.Ticks.ToString() + ".txt";
            // Unlike the log in OnlinePay, a failure to write this file is not caught and
            // propagates out of Init.
            System.IO.File.WriteAllText(log_file_name, "url:" + vsCharAdd.vbCrLf + url + vsCharAdd.vbCrLf + vsCharAdd.vbCrLf + "req:" + vsCharAdd.vbCrLf +  param + vsCharAdd.vbCrLf + vsCharAdd.vbCrLf + "header:" + vsCharAdd.vbCrLf + xjson.to_string(headerParam)+ vsCharAdd.vbCrLf + vsCharAdd.vbCrLf + "Result:" + vsCharAdd.vbCrLf + retPara);
        }
        return ;
    }
    /// <summary>
    /// 生成签名
    /// </summary>
    /// <returns></returns>
    public string GenerateSign(xdic p, xdic c,string paramStr = "")
    {
        // Hashes url&body&merchantNo&timeStamp with the key appended directly and no separator,
        // using SM3 into 32 bytes that are returned as 44 Base64 characters. The body is paramStr
        // when it is given, otherwise the JSON of p; e.g. url "/a", body "X", merchant "M", stamp
        // "T" and key "K" hash the text "/a&X&M&TK".
        StringBuilder sb = new StringBuilder();
        string data = string.Empty;
        string signStr = string.Empty;

        sb.Append(c.GetString("url")).Append("&");
        sb.Append(string.IsNullOrEmpty(paramStr) ? xjson.to_string(p) : paramStr).Append("&");
        sb.Append(c.GetString("merchantNo")).Append("&");
        sb.Append(c.GetString("timeStamp"));
        data = sb.ToString();
        signStr = data + c.GetString("key");


        byte[] b = System.Text.Encoding.UTF8.GetBytes(signStr);

        byte[] result = new byte[32];

        SM3Digest sm3 = new SM3Digest();

        sm3.BlockUpdate(b, 0, b.Length);

        sm3.DoFinal(result, 0);

        string sign = Convert.ToBase64String(result);

        return sign;

    }

    /// <summary>
    /// Loads the external crypto assembly from the application folder and caches its static Encrypt
    /// method on the first call, while the file-existence check still runs on every call. It is
    /// invoked with (data, key), and a result that is not a string comes back as null.
    /// </summary>
    public string EncryptData(string data, string key)
    {
        var ls_dll = string.Empty;
        ls_dll = NoName.ApplicationPath + @"\SMx2.0.dll";
        if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");

        if (__Encrypt == null)
        {
            var asy = Assembly.LoadFile(ls_dll);
            var t = asy.GetType("SMx.lzbank");
            sobj = Activator.CreateInstance(t);
            __Encrypt = t.GetMethod("Encrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
        }
        if (__Encrypt == null) throw new Exception("系统运行库加载失败!");
        return __Encrypt.Invoke(sobj, new object[] { data, key }) as string;
    }
    /// <summary>
    /// Follows the EncryptData pattern with its own cache, invoking the external method named
    /// DecryptData.
    /// </summary>
    public string DecryptData(string data, string key)
    {
        var ls_dll = string.Empty;
        ls_dll = NoName.ApplicationPath + @"\SMx2.0.dll";
        if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");

        if (__Decrypt == null)
        {
            var asy = Assembly.LoadFile(ls_dll);
            var t = asy.GetType("SMx.lzbank");
            sobj = Activator.CreateInstance(t);
            __Decrypt = t.GetMethod("DecryptData", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
        }
        if (__Decrypt == null) throw new Exception("系统运行库加载失败!");
        return __Decrypt.Invoke(sobj, new object[] { data, key }) as string;
    }

    /// <summary>
    /// The MethodInfo here is a local, so the assembly load, the type instantiation and the method
    /// lookup repeat on every call; in this class only Init calls it.
    /// </summary>
    public string DecryptSm2(string data, string key)
    {
        var ls_dll = string.Empty;
        var __DecryptSm2 = default(MethodInfo);
        ls_dll = NoName.ApplicationPath + @"\SMx2.0.dll";
        if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");


        if (__DecryptSm2 == null)
        {
            var asy = Assembly.LoadFile(ls_dll);
            var t = asy.GetType("SMx.lzbank");
            sobj = Activator.CreateInstance(t);
            __DecryptSm2 = t.GetMethod("DecryptSm2", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
        }
        if (__DecryptSm2 == null) throw new Exception("系统运行库加载失败!");
        return __DecryptSm2.Invoke(sobj, new object[] { data, key }) as string;

    }

}
