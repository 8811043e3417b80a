//yszf--银盛支付
using System;
using g;
using Jalmevik.Forest;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Jalmevik.OnlinePay
{

    /// <summary>
    /// Sends barcode payment, order query, refund, refund query and close requests to a payment
    /// gateway over HTTP POST, and turns the JSON reply into the status dictionary the caller
    /// polls. OnlinePay does all the work: it fills defaults into the incoming dictionary, picks
    /// the gateway method, URL and allowed business fields from Func, builds and filters
    /// biz_content, signs through GenerateSign, posts, writes a trace file and maps the returned
    /// trade_status to retcode and Status. GetOnlinePayResult and OnlinePayCancel only set Func and
    /// order_sn before calling OnlinePay. GenerateSign caches the loaded RSA key in privateKey1, so
    /// key material is read once per instance.
    /// </summary>
    public class n_onlinepay_yszf : Jalmevik.OnlinePay.n_onlinepay
    {
        public n_onlinepay_yszf()
        {
            base.InterFaceType = "银盛支付";
        }

        /// <summary>
        /// Credentials used only when sys_config is null; otherwise OnlinePay reads the same values
        /// from sys_config under different key names.
        /// </summary>
        internal string partner_id { set; get; }
        internal string seller_id { set; get; }
        internal string business_code { set; get; }
        internal string public_key { set; get; }
        internal string private_key { set; get; }
        /// <summary>
        /// Certificate file name, relative to the Certificate folder, used for signing when
        /// private_key is shorter than 50 characters; LogPass is its password.
        /// </summary>
        internal string pfxFile { set; get; }
        internal string LogPass { set; get; }

        /// <summary>
        /// Loaded on the first GenerateSign call and reused afterwards, so the key arguments of
        /// later calls on this instance are not read again.
        /// </summary>
        private RSACryptoServiceProvider privateKey1 = null;

        /// <summary>
        /// Static, so one subject is shared by every instance; null or empty falls back to the
        /// WeiXin subject option and then to a fixed text.
        /// </summary>
        static public string Subject { set; get; }

        public override object OnlinePay(xdic js)
        {
            #region 系统参数初始化
            string mustfields = "";
            string mustcheckfields = "";
            string add_fields = "";
            string remove_fields = "";
            string ls_Params = "";
            string ls_err = "";
            string Method = "POST";
            string url = "";
            string contentType = "";
            string subject = "";
            string TokenXML = "";
            string Keys = "";
            string ServerTime = "";
            string err_msg = "";
            string TempFileName = "";
            string BodyText = "";
            double Total_Fee = 0;
            string qrCodeUrl = "";
            string callbackUrl = "";
            string notifyUrl = "";
            string charset = "";
            // Starts from the caller's payment value, may be replaced below from the scanned code
            // prefix, and is returned as PayMent in the result.
            string PayMent = ForestJson.GetItem(js, "payment");
            string status = "01";
            string TheRequest = "";
            string TheResponse = "";
            //创建扫码支付订单返回结果
            string ls_response = "";
            string ls_url = "";
            //查询订单返回结果
            string aliErrorCode = "";
            string transactionid = "";
            string ls_sign_data = "";
            string ls_Sign = "";
            string TradeStatus = "";
            string input_charset = "";
            xdic CreateCreateAndPayResult = null;
            xdic pays = new xdic();
            xdic biz_content = new xdic();
            string MethodResultName = "";
            xdic MethodResult = null;
            DateTime StartTime = DateTime.Now;
            string ResultFile = "";
            bool DnsError = false;
            #endregion

            subject = Subject == null ? "" : Subject;
            if (subject == string.Empty && Options != null)
                subject = Options.GetString("WeiXin", "subject");
            if (subject == string.Empty)
                subject = "微信支付付款";

            //这里是0312新增内容        
            ForestJson.SetItem(js, "subject", subject);


            // Dashes are stripped from the GUID, the tick count is appended, and the first 32
            // characters of the combined string are kept.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // DoMoney is the caller's SaleMoney, or sum_pay when that is empty or not numeric; it
            // is written back to SaleMoney after the call and reported as the paid amount on
            // success.
            var DoMoney = ForestJson.GetItem(js, "SaleMoney");
            if (DoMoney == string.Empty || base_function.IsNumber(DoMoney) == false)
                DoMoney = ForestJson.GetItem(js, "sum_pay");

            // The order number becomes out_trade_no and out_request_no; more than 20 characters is
            // rejected, and an empty value is replaced by billid.
            ls_url = ForestJson.GetItem(js, "order_sn");
            if (ls_url.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_url == String.Empty)
            {
                ls_url = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_url;
            }

            var Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty)
                Func = ForestJson.GetItem(js, "PayType");

            // cur_pay takes the first non-empty of total_fee, SaleMoney, pay_total and Total; each
            // later test runs only while cur_pay is still empty.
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

            // For payment, an order number shorter than 10 characters is replaced by a
            // 20-character one. The tick count is prefixed with just enough timestamp characters
            // to reach 20; with an 18-digit tick count, the first 2 characters of the
            // yyyyMMddHHmmssfff stamp are used.
            if (ls_url.Length < 10 && Func == "createandpay")
            {
                ls_url = System.DateTime.Now.Ticks.ToString();
                TokenXML = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_url.Length);
                ls_url = TokenXML + ls_url;

                ForestJson.SetItem(js, "order_sn", ls_url);
            }

            // organ falls back to the Main/Organ option and then to "0000"; only js is updated.
            var ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if (ls_organ == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            // The first two characters of the scanned code choose the wallet label returned in
            // PayMent. Three of the case groups also set pay_type (2, 1 and 3), and an unknown
            // prefix leaves both unchanged.
            var ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        PayMent = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        PayMent = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        PayMent = "翼支付";
                        break;
                    case "62":
                        PayMent = "银联云闪付";
                        break;
                    case "01":
                        PayMent = "数币";
                        break;
                    case "xx":
                        PayMent = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }

            // Each Func sets the gateway method, the endpoint and the comma list of biz_content
            // fields that may be sent. An unknown Func leaves the list empty, so the filter below
            // drops every business field and method becomes empty.
            switch (Func)
            {
                #region 创建订单并支付
                case "createandpay":
                    // Payment needs a numeric cur_pay above zero; for example "0" or "abc" is
                    // rejected before any request is made.
                    var curPay = ForestJson.GetItem(js, "cur_pay");
                    if (curPay == string.Empty || base_function.IsNumber(curPay) == false)
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    Total_Fee = double.Parse(curPay);
                    if (Total_Fee <= 0)
                        throw new Exception("收银金额错误！");

                    // Total is overwritten with cur_pay, so the goods detail below takes
                    // cost_price from the same amount.
                    curPay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(curPay))
                        js["Total"] = curPay;

                    mustfields = "out_trade_no,shopdate,subject,total_amount,currency,seller_id,seller_name,timeout_express,extend_params,extra_common_param,business_code,bank_type,scene,auth_code,device_info,sub_merchant,consignee_info,appid,limit_credit_pay,hb_fq_num,fq_type,allow_repeat_pay,fail_notify_url,detail,aliGoodsDetails,submer_ip,store_id,alipay_store_id,operator_id,union_qrcode_259_params,terminal_params,business_params,extend_params_channel,corp_src_superieor,unionPayGoodsDetails";
                    pays["method"] = "ysepay.online.barcodepay";
                    url = "https://qrcode.ysepay.com/gateway.do";
                    break;
                #endregion

                #region 查询
                case "query":
                case "refresh":
                    mustfields = "out_trade_no,shopdate,trade_no,seller_id";
                    pays["method"] = "ysepay.online.trade.order.query";
                    url = "https://search.ysepay.com/gateway.do";
                    break;
                #endregion

                #region 退款
                case "return":
                    mustfields = "out_trade_no,shopdate,trade_no,refund_amount,refund_reason,out_request_no";
                    pays["method"] = "ysepay.online.trade.refund";
                    url = "https://openapi.ysepay.com/gateway.do";
                    break;
                #endregion

                #region 退款查询
                case "return_query":
                    mustfields = "out_trade_no,trade_no,out_request_no";
                    pays["method"] = "ysepay.online.trade.refund.query";
                    url = "https://openapi.ysepay.com/gateway.do";
                    break;
                #endregion

                #region 关闭
                case "close":
                case "cancel":
                    mustfields = "out_trade_no,shopDate";
                    pays["method"] = "ysepay.online.trade.close";
                    url = "https://openapi.ysepay.com/gateway.do";
                    break;
                        #endregion
            }


            // Goods detail is attached only when there are fewer than 50 items. Each item
            // dictionary is rewritten in place into the gateway's field names, and its source keys
            // are removed.
            if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
            {
                object[] array = (object[])js["salesitems"];
                foreach (xdic m in array)
                {
                    if (m == null)
                        continue;

                    m["goods_id"] = m.GetString("barcode");
                    m["goods_name"] = m.GetString("name");
                    // Quantity is the amount truncated to an integer and raised to 1 when not
                    // positive; for example 0.5 becomes 0 and then 1.
                    m["quantity"] = (int)m.GetDecimal("amount");
                    // Unit price in cents, floored: sum_sell 25.50 over amount 3 gives 8.5, so
                    // 850.
                    m["price"] = Math.Floor(m.GetDecimal("sum_sell") / m.GetDecimal("amount") * 100);
                    if (m.GetDecimal("quantity") <= 0)
                        m["quantity"] = 1;

                    m.Remove("barcode");
                    m.Remove("code");
                    m.Remove("name");
                    m.Remove("amount");
                    m.Remove("sum_sell");
                }
                // cost_price is Total in cents, floored; Total 12.345 gives 1234.
                js["detail"] = new xdic(new object[] { "cost_price", Math.Floor(js.GetDecimal("Total") * 100), "receipt_id", js["receipt"], "goods_detail", (object)array });
            }


            // Credentials come from the instance properties when sys_config is null. Otherwise
            // they come from sys_config: appid as partner_id, PartnerID as seller_id, agentid as
            // business_code and LogID as the certificate file.
            xdic pay = new xdic();
            if (sys_config == null)
            {
                pay["partner_id"] = partner_id;
                pay["seller_id"] = seller_id;
                pay["business_code"] = business_code;
                pay["public_key"] = public_key;
                pay["private_key"] = private_key;
                pay["pfxFile"] = pfxFile;
                pay["LogPass"] = LogPass;
            }
            else
            {
                pay["partner_id"] = sys_config["appid"];
                pay["seller_id"] = sys_config["PartnerID"];
                pay["business_code"] = sys_config["agentid"];
                pay["public_key"] = sys_config["public_key"];
                pay["private_key"] = sys_config["private_key"];
                pay["pfxFile"] = sys_config["LogID"];
                pay["LogPass"] = sys_config["LogPass"];
            }


            // Common request parameters. sign stays empty until GenerateSign fills it, and signing
            // skips empty values such as tran_type.
            pays["method"] = pays["method"] ?? "";
            pays["partner_id"] = pay["partner_id"];
            pays["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//"2018-07-25 05:15:00"
            pays["charset"] = "UTF-8";
            pays["sign_type"] = "RSA";
            pays["sign"] = "";
            pays["notify_url"] = "http://127.0.0.1";
            pays["version"] = "3.8";
            pays["tran_type"] = "";


            // Every candidate business field is set here for every function; the filter below
            // keeps only those named in mustfields that have a non-empty value.
            biz_content["out_trade_no"] = ls_url;
            biz_content["shopdate"] = DateTime.Now.ToString("yyyyMMdd");
            biz_content["subject"] = subject;
            // Both the payment amount and the refund amount come from sum_pay, not from cur_pay.
            biz_content["total_amount"] = js.GetDecimal("sum_pay");
            biz_content["currency"] = "CNY";
            biz_content["seller_id"] = pay["seller_id"];
            biz_content["seller_name"] = "";
            biz_content["timeout_express"] = "2m";
            biz_content["extend_params"] = "";
            biz_content["extra_common_param"] = "";
            biz_content["business_code"] = pay["business_code"];
            biz_content["bank_type"] = "";
            biz_content["scene"] = "bar_code";
            biz_content["auth_code"] = js["ScanPayNo"];
            biz_content["device_info"] = "00000001";
            biz_content["sub_merchant"] = "";
            biz_content["consignee_info"] = "";
            biz_content["appid"] = "";
            biz_content["limit_credit_pay"] = "";
            biz_content["hb_fq_num"] = "";
            biz_content["fq_type"] = "";
            biz_content["allow_repeat_pay"] = "N";
            biz_content["fail_notify_url"] = "";
            biz_content["detail"] = js["detail"];
            biz_content["aliGoodsDetails"] = js["aliGoodsDetails"];
            biz_content["submer_ip"] = "";
            biz_content["store_id"] = "";
            biz_content["alipay_store_id"] = "";
            biz_content["operator_id"] = "";
            biz_content["union_qrcode_259_params"] = "";
            biz_content["terminal_params"] = "";
            biz_content["business_params"] = "";
            biz_content["extend_params_channel"] = "";
            biz_content["corp_src_superieor"] = "";
            biz_content["unionPayGoodsDetails"] = "";
            biz_content["trade_no"] = "";
            biz_content["trade_no"] = Func == "query" ? "" : js["ScanPayNo"];
            biz_content["refund_amount"] = js.GetDecimal("sum_pay");
            biz_content["refund_reason"] = "退款";
            biz_content["out_request_no"] = ls_url;

            // A refund query drops the order and trade numbers and identifies the refund by
            // out_request_no alone.
            if (Func == "return_query")
            {
                biz_content.Remove("out_trade_no");
                biz_content.Remove("trade_no");
                biz_content["out_request_no"] = ls_url;
            }

            // These fallbacks apply only when the key was not already set; shopDate uses the
            // business date busdate.
            biz_content["orderId"] = biz_content["orderId"] ?? ls_url;
            biz_content["shopDate"] = biz_content["shopDate"] ?? js.GetDateTime("busdate").ToString("yyyyMMdd");

            // Matching is case-insensitive with commas on both sides, so only whole names match.
            // Any list holding shopdate therefore keeps both the shopdate and shopDate keys, and
            // orderId appears in no list, so it is always removed.
            mustfields = "," + mustfields.ToLower() + ",";

            // Keys are copied to a list first because entries are removed during the loop.
            var ls_keys = biz_content.Keys.ToList();
            foreach (var key in ls_keys)
            {
                if (mustfields.IndexOf("," + key.ToLower() + ",") < 0)
                {
                    biz_content.Remove(key);
                    continue;
                }

                if (biz_content[key] == null)
                {
                    biz_content.Remove(key);
                    continue;
                }

                if (biz_content[key].ToString() == string.Empty)
                {
                    biz_content.Remove(key);
                    continue;
                }
            }



            // Signing must come before the query string is built, because GenerateSign writes sign
            // and signData into pays; signData is then removed so it is not sent. The certificate
            // file is passed when private_key is shorter than 50 characters, the same test
            // GenerateSign applies.
            pays["biz_content"] = biz_content;
            ls_Sign = GenerateSign(pays, pay.GetString("private_key").Length<50 ? pay.GetString("pfxFile"): pay.GetString("private_key"), pay.GetString("LogPass"));
            pays["sign"] = ls_Sign;
            ls_sign_data = pays.GetString("signData");
            pays.Remove("signData");


            // Each value is URL-encoded, and, unlike in signing, empty values such as tran_type
            // are sent as well. biz_content is sent as its JSON text, produced by the same
            // serializer GenerateSign used.
            ls_Params = string.Empty;
            foreach (var p in pays)
            {
                switch (p.Key)
                {
                    case "biz_content":
                        ls_Params += p.Key + "=" + n_httpobject.urlencode(g.xjson.to_string(biz_content)) + "&";
                        break; ;
                    default:
                        ls_Params += p.Key + "=" + n_httpobject.urlencode(p.Value.ToString()) + "&";
                        break;
                }
            }

            // Drops the trailing separator left by the loop.
            if (ls_Params.EndsWith("&"))
                ls_Params = ls_Params.Substring(0, ls_Params.Length - 1);



            try
            {
                // One trace file per request is kept under ResultFiles, in one folder per day,
                // named by order number and tick count.
                ResultFile = NoName.ApplicationPath + @"\ResultFiles\";
                ResultFile += DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(ResultFile))
                    Directory.CreateDirectory(ResultFile);

                ResultFile += ls_url + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                StartTime = DateTime.Now;
                ls_response = n_httpobject.GetWebMethodResult(url, Method, null, ls_Params);

                CreateCreateAndPayResult = g.xjson.to_object(ls_response) as xdic;

                // The reply is read from the member named after the method with dots turned into
                // underscores plus _response; a method a.b.c gives a_b_c_response.
                MethodResultName = pays.GetString("method").Replace(".", "_") + "_response";
                //先判断是否有返回值
                MethodResult = CreateCreateAndPayResult[MethodResultName] as xdic;
            }
            catch (Exception ex)
            {
                ls_response += "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during payment becomes a result, matched by the
                // start of the Chinese or English message; every other error is rethrown. With no
                // trade_status, that result falls through to the default mapping below, so retcode
                // becomes WAIT and Message carries the failure text.
                if (Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") ||
                    ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    MethodResult = new xdic();
                    MethodResult["code"] = "DNS Error!";
                    MethodResult["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    MethodResult["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");

                    CreateCreateAndPayResult = new xdic();
                    CreateCreateAndPayResult["result_code"] = "DNSERROR";
                    CreateCreateAndPayResult["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    DnsError = true;
                }
                else
                    throw ex;
            }
            finally
            {
                // Runs even when the request failed, so the trace keeps the URL, input,
                // parameters, response or error text, sign source and signature. An error before
                // the file name is complete makes this write fail, and write failures are ignored.
                try
                {
                    System.IO.File.WriteAllText(
                        ResultFile,
                       url
                        + "\r\n\r\n"
                        + g.xjson.to_string(js)
                        + "\r\n\r\n"
                        + "Start:"
                        + StartTime.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + "\r\n\r\n"
                        + ls_Params
                        + "\r\n\r\n"
                        + ls_response
                        + "\r\n\r\n"
                        + "End:"
                        + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + "\r\n\r\n"
                        + "签名数据:" + "\r\n"
                        + ls_sign_data
                        + "\r\n\r\n"
                        + "签名结果:" + "\r\n"
                        + ls_Sign,
                        Encoding.Default);
                }
                catch
                {
                }
            }

            // A DNS failure skips these checks because it already built its own result. Otherwise
            // a reply under 10 characters asks the operator to retry, and a missing response
            // member becomes an empty result.
            if (!DnsError)
            {
                ForestJson.SetItem(js, "SaleMoney", DoMoney);

                if (ls_response == null || ls_response.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                if (MethodResult == null) MethodResult = new xdic();
            }

            //2018-10-26 计算轮循结果
            MethodResult["Status"] = "01";

            // Gateway code 40004 becomes trade_status NOTFOUND, so the mapping below reports
            // ORDER_FAIL; other codes leave trade_status as returned.
            TempFileName = MethodResult.GetString("code").ToUpper();
            switch (TempFileName)
            {
                case "10000":
                    break;
                case "40004":
                    MethodResult["trade_status"] = "NOTFOUND";
                    break;
            }


            // Gateway trade states collapse into retcode WAIT, OK, FAIL or ORDER_FAIL. Refunded
            // trades count as OK, and an empty or unknown state is treated as still waiting for
            // the buyer.
            TokenXML = MethodResult.GetString("trade_status").ToUpper();
            switch (TokenXML)
            {
                case "TRADE_PROCESS":
                case "WAIT_BUYER_PAY":
                    TokenXML = "WAIT";
                    CreateCreateAndPayResult["result_message"] = "正在等待用户输入密码！";

                    MethodResult["code"] = "WAIT_BUYER_PAY";
                    MethodResult["order_status"] = "TRADE_SUCCESS";
                    MethodResult["trade_status"] = "WAIT_BUYER_PAY";

                    break;


                // Success sets Status 00 and reports DoMoney as the paid amount instead of the
                // gateway's figure.
                case "TRADE_SUCCESS":
                case "TRADE_PART_REFUND":
                case "TRADE_ALL_REFUND":
                    TokenXML = "OK";
                    MethodResult["code"] = "SUCCESS";
                    MethodResult["Status"] = "00";
                    MethodResult["order_status"] = "SUCCESS";
                    MethodResult["trade_status"] = "TRADE_SUCCESS";
                    MethodResult["total_amount"] = DoMoney;
                    MethodResult["SaleMoney"] = DoMoney;
                    break;

                case "TRADE_CLOSED":
                case "TRADE_FAILD":
                    TokenXML = "FAIL";
                    MethodResult["code"] = "FAIL";
                    MethodResult["order_status"] = "FAIL";
                    MethodResult["order_status"] = "ORDER_FAIL";
                    MethodResult["trade_status"] = "TRADE_CLOSED";
                    CreateCreateAndPayResult["result_message"] = "订单已撤销";
                    break;


                case "NOTFOUND":
                    TokenXML = "ORDER_FAIL";
                    MethodResult["code"] = "ORDER_FAIL";
                    MethodResult["order_status"] = "ORDER_FAIL";
                    MethodResult["trade_status"] = "ORDER_FAIL";
                    break;


                default:
                    TokenXML = "WAIT";
                    CreateCreateAndPayResult["result_message"] = "正在等待用户输入密码！";
                    MethodResult["code"] = "WAIT_BUYER_PAY";
                    MethodResult["order_status"] = "TRADE_SUCCESS";
                    MethodResult["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }

            // Message and sub_msg both carry the gateway's sub_msg, which is empty when the
            // gateway sent none.
            MethodResult["retcode"] = TokenXML;
            subject = MethodResult.GetString("sub_msg");
            MethodResult["Message"] = subject;
            MethodResult["sub_msg"] = subject;
            MethodResult["PayMent"] = PayMent;

            // A cancel that maps to retcode OK is returned with Status 09.
            if (Func == "cancel")
            {
                if (TokenXML == "OK")
                {
                    MethodResult["Status"] = "09";
                    MethodResult["Message"] = "订单已取消!";
                }
            }

            return MethodResult;
        }

        /// <summary>
        /// Builds the sign string by sorting keys with the default string comparer, skipping null
        /// or empty values, writing biz_content as JSON and other values as text, and joining them
        /// as key=value with &amp;. For example, method=x, charset=UTF-8 and an empty tran_type
        /// give charset=UTF-8&amp;method=x. The string is signed with RSA over SHA-1,
        /// Base64-encoded and stored in p as sign, with the source string kept in signData for the
        /// caller's trace.
        /// </summary>
        public override string GenerateSign(xdic p, string _private_key, string as_password)
        {
            string value = string.Empty;
            StringBuilder sb = new StringBuilder();
            string certFileName = string.Empty;
            // Any earlier sign is removed so it does not become part of its own source string.
            p.Remove("sign");

            var list = p.OrderBy(row => row.Key);
            foreach (var i in list)
            {
                if (i.Value == null)
                    continue;

                if (i.Value.ToString() == string.Empty)
                    continue;

                switch (i.Key)
                {
                    case "biz_content":
                        value = g.xjson.to_string(i.Value);
                        break;
                    default:
                        value = i.Value.ToString();
                        break;
                }

                sb.Append(i.Key + "=").Append(value).Append("&");
            }
            // Drops the last &.
            sb.Length--;
            value = sb.ToString();



            //一个APP只使用一份密钥，并用它生成 X509 对象。
            //基于 X509 对象使用私钥创建 RSA 加密服务提供程序。
            //使用私钥使用RSA签名算法对待签名字符串进行签名。将签名追加到 sign 参数里。

            if (privateKey1 == null)
            {
                try
                {
                    // A value shorter than 50 characters is taken as a certificate file name under
                    // the Certificate folder and opened with the password; longer values are
                    // decoded as PEM private key text.
                    if (string.IsNullOrEmpty(_private_key) || _private_key.Length < 50)
                    {
                        certFileName = NoName.ApplicationPath + "\\Certificate\\" + _private_key;
                        // Exportable is needed because the private parameters are exported below
                        // into a new provider.
                        X509Certificate2 cert = new X509Certificate2(certFileName, as_password, X509KeyStorageFlags.Exportable);
                        RSACryptoServiceProvider key = (RSACryptoServiceProvider)cert.PrivateKey;

                        privateKey1 = new RSACryptoServiceProvider();
                        privateKey1.ImportParameters(key.ExportParameters(true));
                    }
                    else
                    {

                        privateKey1 = DecodePemPrivateKey(_private_key);
                    }
                }
                catch
                {
                    privateKey1 = null;
                    throw;
                }
                // Covers a decoder that returns null; loading errors are rethrown after the field
                // is cleared, so the next call tries again.
                if (privateKey1 == null) throw new ServerWarningException("私钥加载失败!");
            }


            var data = System.Text.Encoding.UTF8.GetBytes(value);
            // PKCS#1 v1.5 signature with SHA-1 over the UTF-8 bytes of the sign string.
            var signature = privateKey1.SignData(data, "SHA1");

            string signResult = Convert.ToBase64String(signature);

            p["sign"] = signResult;
            p["signData"] = value;
            return signResult;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // Forces a query, or keeps return_query for refund status, and uses billid as the
            // order number so the lookup targets the original order.
            ForestJson.SetItem(js, "PayType", "query");

            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var R = OnlinePay(js);
            return R;
        }


        public override object OnlinePayCancel(xdic js)
        {
            // Same pattern for closing the order; a state mapped to OK comes back with Status 09.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var R = OnlinePay(js);
            return R;
        }

        /// <summary>
        /// Two lines: FAIL, then Status:01 with the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string mReturn = string.Empty;
            mReturn = "FAIL" + "\n";
            mReturn += "Status:01,Message:" + ex.Message;
            return mReturn;
        }

        /// <summary>
        /// Delegates to the base class with the raw input.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return base.DllExecuteOnlinePay(ls_input);
        }
    }
}
