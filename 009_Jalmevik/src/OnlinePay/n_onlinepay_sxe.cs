/*
 * Processes one payment request of several kinds against a remote gateway that needs a client
 * certificate: a purchase, a status query, or a cancel or refund. OnlinePay fills in missing
 * fields of the request dictionary and checks the merchant number, secret, client id and
 * certificate file. It then builds a request whose key/value string is sorted by key, signs it
 * with the certificate's RSA key, posts it and writes a log file. A purchase whose reply has no
 * order state is followed by one status query. The gateway's order state is mapped onto the status
 * fields callers read, and GetOnlinePayResult and OnlinePayCancel reuse this same path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Threading;
using g;
using g.http;
using g.web;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_sxe : n_onlinepay
    {
        /// <summary>
        /// Replaced by the sys_config "AppID" entry whenever sys_config is set, so a value assigned
        /// here only counts when there is no sys_config.
        /// </summary>
        internal string MchtNo { get; set; }
        /// <summary>
        /// Sent as the "secret" field. It is also replaced from sys_config ("SecretKey") and masked
        /// in the log file.
        /// </summary>
        internal string AppSecret { get; set; }
        internal string ClientId { get; set; }
        /// <summary>
        /// File name only; it is resolved under the application's certificate folder.
        /// </summary>
        internal string PfxFile { get; set; }
        /// <summary>
        /// Password used to open the PFX file when signing.
        /// </summary>
        internal string Password { get; set; }
        public string Subject { get; set; }
     
        public n_onlinepay_sxe()
        {
            this.InterFaceType = "蜀信e";
        }
        public override object OnlinePay(xdic js)
        {
            string as_password = string.Empty;
            string ls_keystr = string.Empty;
            string ls_guid = string.Empty;
            string url = string.Empty;
            string ls_Str = string.Empty;
            string _method = "POST";
            string ls_encodestr = string.Empty;
            string ls_createandpay = string.Empty;
            string ls_trans_type = string.Empty;
            string ls_bill_id = string.Empty;
            string ls_sale_money = string.Empty;
            string ls_query = string.Empty;
            string ls_prefixString = string.Empty;
            string ls_paymentName = ForestJson.GetItem(js, "payment");
            double ld_pay_money = 0;
            string ls_yn_group = string.Empty;
            string ls_to_account = string.Empty;
            string ls_to_account_name = string.Empty;
            string ls_jyxx = string.Empty;
            string chall_type = string.Empty;
            string _input = string.Empty;
            string _subject = string.Empty;
            string ls = string.Empty;
            string ls_cur_pay = string.Empty;
            string ls_ls = string.Empty;
            string ls_sc = string.Empty;
            string x = string.Empty;
            xdic sm = new xdic();
            xdic v = new xdic();
            xdic _para = new xdic();
            string __pri = "";
            string ___url = "";
            string _pfxpath = "";
            int __login_num = 0;
            // Subject falls back in order: this property, the "WeiXin/subject" option, then a
            // fixed text.
            _subject = Subject == null ? string.Empty : Subject;
            if (_subject == string.Empty && this.Options != null) _subject = this.Options.GetString("WeiXin", "subject");
            if (_subject == string.Empty) _subject = "微信支付付款";
            if (this.sys_config != null)
            {
                this.MchtNo = ForestJson.GetItem(this.sys_config, "AppID");
                this.AppSecret = ForestJson.GetItem(this.sys_config, "SecretKey");
            }
            _pfxpath = NoName.ApplicationPath + "\\" + "\\certificate\\" + this.PfxFile;

            ForestJson.SetItem(js, "subject", _subject);

            // The nonce is a hyphen-free GUID followed by the tick count, cut to 32 characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_sale_money = ForestJson.GetItem(js, "SaleMoney");
            // Only a numeric SaleMoney is kept; otherwise sum_pay is used. This value is later
            // copied back into the request and into the result.
            if (ls_sale_money == string.Empty || !base_function.IsNumber(ls_sale_money)) ls_sale_money = ForestJson.GetItem(js, "sum_pay");
            ls_bill_id = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked on order_sn before the billid fallback, so an
            // over-long billid is not rejected here.
            if (ls_bill_id.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_bill_id == string.Empty)
            {
                ls_bill_id = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_bill_id;
            }
            ls_trans_type = ForestJson.GetItem(js, "Func");
            if (ls_trans_type == string.Empty) ls_trans_type = ForestJson.GetItem(js, "PayType");
            // cur_pay is taken from the first non-empty field among total_fee, SaleMoney,
            // pay_total and Total.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js,"cur_pay") == string.Empty)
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
            // A purchase with an order id shorter than 10 characters gets a generated 20-character
            // id. The tick count fills the tail and the timestamp prefix fills the rest. For
            // example, an 18-digit tick count takes the first 2 characters of the 17-character
            // timestamp.
            if (ls_bill_id.Length < 10 && ls_trans_type == "createandpay")
            {
                ls_bill_id = DateTime.Now.Ticks.ToString();
                ls = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_bill_id.Length);
                ls_bill_id = ls + ls_bill_id;
                ForestJson.SetItem(js, "order_sn", ls_bill_id);
            }
            //增加带上 organ(本次操作的机构号，如果不设置，取 fkcl.organ 外层组织机构，来自SYS_CONFIG.ini的[Main]的Organ),项目会后发现需要区域编号
            ls_ls = ForestJson.GetItem(js, "organ");
            // organ falls back to the Main/Organ option, and then to "0000" if that is empty too.
            if (ls_ls == string.Empty)
            {
                ls_ls = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_ls);
            }
            if (ls_ls == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            ls_sc = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_sc != string.Empty)
            {
                // The first two characters of the scanned code pick the payment name and, for some
                // prefixes, pay_type. A code shorter than 2 characters makes Substring throw, and
                // an unmatched prefix keeps the "payment" value from the request.
                switch (ls_sc.Substring(0, 2))
                {
                    case "28":
                        ls_paymentName = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "13":
                        ls_paymentName = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_paymentName = "翼支付";
                        break;
                    case "01":
                        ls_paymentName = "数币";
                        break;
                    case "xx":
                        ls_paymentName = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // These prerequisite checks run only after the request has been normalised, but before
            // any network call.
            if (MchtNo == null || MchtNo == string.Empty) throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
            if (AppSecret == null || AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (ClientId == null || ClientId == string.Empty) throw new ServerWarningException("未能获取ClientId，不能完成支付！");
            if (!File.Exists(_pfxpath)) throw new ServerWarningException("未能获取到证书文件,不能完成支付!");

            // The loop normally runs once. It runs a second time only when a purchase reply lacks
            // orderState, in which case the same order is queried.
            while (true)
            {
                switch (ls_trans_type)
                {
                    case "createandpay":
                        // The amount must be numeric and greater than zero. It also becomes
                        // orderAmt in the request; other kinds of transaction send 0.
                        ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                        if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay)) throw new Exception("微支付不允许空刷！");
                        ld_pay_money = double.Parse(ls_cur_pay);
                        if (ld_pay_money <= 0) throw new Exception("收银金额错误！");
                        ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                        if (base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
                        sm["service"] = "ebapOrdPay0007";
                        ls = "service,clientId,secret,signAlgorithm,signature,reqSsn,reqTime,mchtNo,token,mchtSecId,mchtSecName,mchtStaffId,mchtTermId,notifyUrl,validTime,orderAmt,orderDesc,goodsDetail,isDevice";
                        url = "https://open.welrarex.com/openapi/oper";
                        break;
                    case "query":
                    case "refresh":
                        sm["service"] = "ebapOrdQry0005";
                        ls = "service,clientId,secret,signAlgorithm,signature,reqSsn,reqTime,mchtNo,isDevice";
                        url = "https://open.welrarex.com/openapi/info";
                        break;
                    case "cancel":
                    case "return":
                        sm["service"] = "ebapOrdRefund0001";
                        ls = "service,clientId,secret,signAlgorithm,signature,reqSsn,reqTime,mchtNo,orderAmt,orderDesc,isDevice";
                        url = "https://open.welrarex.com/openapi/oper";
                        break;
                }

                try
                {
                    // Each sales item is renamed in place to the gateway's goods fields. The unit
                    // price is sum_sell divided by amount, rounded to 2 places, so 10 over 3 gives
                    // 3.33. Any exception leaves the remaining items unconverted and the request
                    // still goes out.
                    if (js["salesitems"] != null && js["salesitems"] is object[])
                    {
                        object[] _salesitems = (object[])js["salesitems"];
                        foreach (object ojb1 in _salesitems)
                        {
                            xdic _info = (xdic)ojb1;
                            _info["goodsNo"] =  _info["barcode"];
                            _info["goodsName"] = _info.GetString("name") == string.Empty ? "无名" : _info.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                            _info["goodsNum"] = _info["amount"];
                            _info["goodsPrice"] = Math.Round(_info.GetDecimal("sum_sell") / _info.GetDecimal("amount"), 2);
                            _info.Remove("barcode");
                            _info.Remove("name");
                            _info.Remove("amount");
                            _info.Remove("sum_sell");
                            _info.Remove("code");
                        }
                    }
                }
                catch
                {
                }
                // sm is kept across loop passes, so the query pass sends the same fields as the
                // purchase pass. Only service and reqTime change.
                sm["clientId"] = ClientId;
                sm["secret"] = AppSecret;
                sm["signAlgorithm"] = "SHA256WithRSA";
                // Left empty so that the empty-value skip below keeps it out of the signed string;
                // it is appended after signing.
                sm["signature"] = "";
                sm["reqSsn"] = ls_bill_id;
                sm["reqTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
                sm["mchtNo"] = MchtNo;
                sm["mchtTermId"] = "00000000";
                sm["token"] = ls_sc;
                sm["validTime"] = "120";
                sm["orderAmt"] = ld_pay_money;
                sm["orderDesc"] = _subject;
                sm["goodsDetail"] = js["salesitems"];
                sm["isDevice"] = "1";
                sm["origReqSsn"] = ls_bill_id;

                ls_Str = string.Empty;
                ls_encodestr = string.Empty;
                // Keys are sorted in ascending order, and null or empty values are dropped. The
                // same pairs are built twice: raw values for the signature and URL-encoded values
                // for the body. goodsDetail is serialised to JSON in both.
                var arrs = from s in sm orderby s.Key ascending select s;
                //加密
                ls_Str = string.Empty;
                ls_encodestr = string.Empty;
                foreach (var item in arrs)
                {
                    if (item.Value == null) continue;
                    if (item.Value.ToString() == string.Empty) continue;
                    switch (item.Key)
                    {
                        case "goodsDetail":
                            ls_Str += item.Key + "=" + xjson.to_string(sm["goodsDetail"]) + "&";
                            ls_encodestr += item.Key + "=" + n_httpobject.urlencode(xjson.to_string(sm["goodsDetail"])) + "&";
                            break;
                        default:
                            ls_Str += item.Key + "=" + item.Value.ToString() + "&";
                            ls_encodestr += item.Key + "=" + n_httpobject.urlencode(item.Value.ToString()) + "&";
                            break;
                    }
                }
                // Only the raw string loses its trailing "&". The encoded string keeps it because
                // more is appended to it.
                if (ls_Str.EndsWith("&")) ls_Str = ls_Str.Substring(0, ls_Str.Length - 1);
                // Signed with the PFX file under _pfxpath and the Password.
                ls_keystr = GenerateSign(ls_Str, _pfxpath, "", this.Password);
                ls_Str = ls_encodestr + "&signature=" + n_httpobject.urlencode(ls_keystr);
                // Log files go into a folder for each day, with one file per call named by order
                // id and tick count.
                ls = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls)) Directory.CreateDirectory(ls);
                _para = null;
                try
                {
                    ls = ls + ls_bill_id + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    ls_encodestr = n_httpobject.GetWebMethodResult(url, "POST", null, ls_Str);
                    ForestJson.SetItem(js, "SaleMoney", ls_sale_money);
                    // A missing reply or one shorter than 10 characters is raised as a warning.
                    // The catch below rethrows it, since that is not the DNS case.
                    if (ls_encodestr == null || ls_encodestr.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                    _para = xjson.to_object(ls_encodestr) as xdic;
                    //此方法不需要解密！
                    ls_guid = _para.GetString("encryptData")?.ToString();
                    if (ls_guid != string.Empty)
                    {
                        ls_guid = xapi.base64_decode(ls_guid);
                        _para = xjson.to_object(ls_guid) as xdic;
                    }
                    ls_Str = url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_Str + "\r\n\r\n" + ls_encodestr + "\r\n\r\nencryptData:\r\n" + ls_guid;
                }
                catch (Exception ex)
                {
                    ls_Str = url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_Str + "\r\n\r\n" + ls_encodestr + "\r\n\r\n\r\n" + ex.Message + "\r\n\r\n\r\n" + ex.StackTrace;
                    // For a purchase only, a failed host-name lookup becomes a result with code
                    // "DNS Error!" and ends the loop. With no orderState, that result ends up
                    // mapped to WAIT.
                    if (ls_trans_type == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                    {
                        _para = new xdic();
                        _para["code"] = "DNS Error!";
                        _para["err_msg"] = ex.Message.Replace("'", "");
                        break;
                    }
                    else
                        throw ex;
                }
                finally
                {
                    //debug信息
                    try
                    {
                        // Runs on success, on error and before the DNS break leaves the loop. Only
                        // the URL-encoded form of the secret is masked, and write errors are
                        // ignored.
                        File.WriteAllText(ls, ls_Str.Replace("secret=" + n_httpobject.urlencode(AppSecret), "secret=******"), Encoding.Default);
                    }
                    catch { }
                }
                // A purchase reply without orderState waits 500 ms and loops once as a query, with
                // Status preset to WAIT_BUYER_PAY. A query reply always ends the loop.
                if (ls_trans_type == "createandpay" && !_para.ContainsKey("orderState"))
                {
                    Thread.Sleep(500);
                    ls_trans_type = "query";
                    if (_para == null) _para = new xdic();
                    _para["Status"] = "WAIT_BUYER_PAY";
                    __login_num = 1;
                    continue;
                }
                break;
            }
            x = _para.GetString("respCode");
            // A failing respCode whose message reports no such transaction is treated as state
            // "09", which counts as a failure below.
            if (x != "0000000000" && _para.GetString("respMsg").IndexOf("交易受理失败，查无此交易") >= 0)
            {
                _para["orderState"] = "09";
            }
            x = _para.GetString("orderState");
            // Order states map as follows: "00" gives OK. "01", "02", "03" and "09" give
            // ORDER_FAIL with trade_status ending as TRADE_CLOSED, since the second assignment
            // wins. "13" gives ORDER_FAIL. Any other value, including none, gives WAIT.
            switch (x)
            {
                case "00":
                    x = "OK";
                    _para["code"] = "SUCCESS";
                    _para["Status"] = "00";
                    _para["order_status"] = "SUCCESS";
                    _para["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "01":
                case "02":
                case "03":
                case "09":
                    x = "ORDER_FAIL";
                    _para["code"] = "ORDER_FAIL";
                    _para["order_status"] = "ORDER_FAIL";
                    _para["trade_status"] = "ORDER_FAIL";
                    _para["trade_status"] = "TRADE_CLOSED";
                    _para["result_message"] = "订单已撤销";

                    break;
                case "13":
                    x = "ORDER_FAIL";
                    _para["code"] = "ORDER_FAIL";
                    _para["order_status"] = "ORDER_FAIL";
                    _para["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    x = "WAIT";
                    _para["code"] = "WAIT_BUYER_PAY";
                    _para["order_status"] = "TRADE_SUCCESS";
                    _para["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            _para["retcode"] = x;
         
            // The amount reported back is the one read from the request, not any amount from the
            // gateway.
            _para["SaleMoney"] = ls_sale_money;
            _para["total_amount"] = ls_sale_money;
            ls_ls = _para.GetString("respMsg");
            _para["Message"] = ls_ls;
            _para["sub_msg"] = ls_ls;
            _para["PayMent"] = ls_paymentName;
            // A successful cancel is reported with Status "09".
            if (ls_trans_type == "cancel")
            {
                if (x == "OK")
                {
                    _para["Status"] = "09";
                    _para["Message"] = "订单已取消!";
                }
            }


            return _para;
        }
        /// <summary>
        /// The second argument is the PFX file path and the fourth its password. The private key is
        /// exported into a new RSA provider, which signs the UTF-8 bytes with SHA-256, and the
        /// signature is returned as Base64. The cast requires the certificate's key to be exposed
        /// as an RSACryptoServiceProvider.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(as_apb_nonce, as_keepword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
            System.Security.Cryptography.RSACryptoServiceProvider privateKey = (System.Security.Cryptography.RSACryptoServiceProvider)cert.PrivateKey;
            System.Security.Cryptography.RSACryptoServiceProvider rsaProvider = new System.Security.Cryptography.RSACryptoServiceProvider();
            rsaProvider.ImportParameters(privateKey.ExportParameters(true));
            byte[] dataBytes = System.Text.Encoding.UTF8.GetBytes(ls_str);

            byte[] signatureBytes = rsaProvider.SignData(dataBytes, "SHA256");
            string sign = Convert.ToBase64String(signatureBytes);
            return sign;
        }
        /// <summary>
        /// Turns the request into a status query keyed by billid; a "return_query" Func is kept as
        /// it is. It then runs the same OnlinePay path.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rs = this.OnlinePay(js);
            return rs;
        }
        /// <summary>
        /// Sets both PayType and Func to "cancel", which selects the refund service in OnlinePay,
        /// and keys the request by billid.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rs = OnlinePay(js);
            return rs;
        }
        /// <summary>
        /// The first line is "FAIL" and the second holds the key:value pairs Status 01 and the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string rs = string.Empty;
            rs = "FAIL\n";
            rs += "Status:01,Message:" + ex.Message;
            return rs;
        }
        /// <summary>
        /// Hands the raw input to the inherited DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(Object ls_input)
        {

            return DllExecuteOnlinePay(ls_input);
        }

    }
}
