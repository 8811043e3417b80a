/*
 * Sends a scan-to-pay request (pay, query, void or refund) to a payment gateway over JSON and
 * turns the gateway's answer into the status dictionary that callers of n_onlinepay expect.
 * OnlinePay reads a request dictionary and fills in its missing amount, order number and store. It
 * then picks an endpoint from Func (falling back to PayType) and builds the request body. It signs
 * the body with GenerateSign, posts it, logs the exchange to a dated text file, and maps the
 * gateway's result code to OK, WAIT or FAIL. GetOnlinePayResult and OnlinePayCancel only preset
 * Func and order_sn before calling OnlinePay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Net;
using Jalmevik.Forest;
using g;
using System.Security.Cryptography;

namespace Jalmevik.OnlinePay
{
    // 银联商务支付
    public class n_onlinepay_ylsw : n_onlinepay
    {
        /// <summary>
        /// AppID and AppSecret are reloaded from sys_config ("AppID", "SecretKey") on every
        /// OnlinePay call, and OnlinePay throws before sending if either is null or empty.
        /// </summary>
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        /// <summary>
        /// MerchantCode and TerminalCode are copied straight into the request body as merchantCode
        /// and terminalCode.
        /// </summary>
        internal string MerchantCode { get; set; }
        internal string TerminalCode { get; set; }

        /// <summary>
        /// Subject is the first choice for the subject written into the request dictionary;
        /// merchantRemark in the body takes this property as it stands, not the resolved fallback.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_ylsw()
            : base()
        {
            InterFaceType = "银联商务";
        }

        public override object OnlinePay(xdic js)
        {
            string result = string.Empty;
            string reqMethod = string.Empty;
            string url = string.Empty;
            string Action = string.Empty;
            string PayMent = "POST";
            string Message = string.Empty;
            string out_trade_no = string.Empty;
            string user_code = string.Empty;
            string href = string.Empty;
            string auth_code = string.Empty;
            string auth_type = string.Empty;
            string upPay_Action = string.Empty;
            string downPay_Action = string.Empty;
            string desc = string.Empty;
            string FZIF_Code = string.Empty;
            string total_amount = string.Empty;
            string original_amount = string.Empty;
            string discountable_amount = string.Empty;
            double check_sum_total = 0;
            string buyer_id = string.Empty;
            string body = string.Empty;
            string organ = string.Empty;
            string trans_no = string.Empty;
            string method = ForestJson.GetItem(js, "payment");
            string ls_barcode = string.Empty;
            string returncode = string.Empty;
            string log_path2 = string.Empty;
            xdic j = new xdic();
            string xstr = string.Empty; //要发的字符串
            string prey = string.Empty;
            // This yyyyMMddHHmmss value is passed to GenerateSign and ends up as both the
            // Timestamp and the Nonce of the Authorization header.
            string nonce = DateTime.Now.ToString("yyyyMMddHHmmss");
            string signstr = string.Empty;
            bool requestFailed = false;
            DateTime dt1 = System.DateTime.Now;
            // Subject falls back to the "WeiXin"/"subject" option and then to a fixed text, so the
            // subject written into js is never empty.
            string subject = this.Subject == null ? string.Empty : this.Subject;
            if (subject == string.Empty && this.Options != null) subject = this.Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            if (sys_config != null)
            {
                this.AppID = ForestJson.GetItem(sys_config, "AppID");
                this.AppSecret = ForestJson.GetItem(sys_config, "SecretKey");
            }
            ForestJson.SetItem(js, "subject", subject);
            // nonce_str is a dash-free GUID followed by the current ticks, cut to its first 32
            // characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", String.Empty) + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            #region
            // cur_pay keeps the caller's SaleMoney (or sum_pay when SaleMoney is missing or not
            // numeric), and it is written back into js and the result after the response.
            string cur_pay = ForestJson.GetItem(js, "SaleMoney");
            if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay)) cur_pay = ForestJson.GetItem(js, "sum_pay");

            out_trade_no = ForestJson.GetItem(js, "order_sn");
            // The length limit is checked on the caller's order_sn before any billid fallback is
            // applied.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            desc = ForestJson.GetItem(js, "Func");
            if (desc == string.Empty) desc = ForestJson.GetItem(js, "PayType");
            // The amount the body uses is the first non-empty of cur_pay, total_fee, SaleMoney,
            // pay_total and Total.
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
            // When paying, an order number shorter than 10 characters is replaced with a
            // 20-character one. It is built from a date-time prefix plus DateTime.Ticks. With
            // 18-digit ticks the prefix is cut to 2 characters, for example "20" + 18 tick digits.
            if (out_trade_no.Length < 10 && desc == "createandpay")
            {
                out_trade_no = System.DateTime.Now.Ticks.ToString();
                href = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = href + out_trade_no;
                // The generated order number is written back so the log and the caller see the
                // same merchantOrderId that was sent.
                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }

            organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty)
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            // Only js gets "0000" here while the local organ stays empty; storeId in the body is
            // read from js, so it receives "0000".
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            //尝试判断付款方式
            upPay_Action = ForestJson.GetItem(js, "ScanPayNo");
            if (upPay_Action != string.Empty)
            {
                // The first two characters of the scanned code choose the label returned as
                // PayMent, and some prefixes also set pay_type. Any other prefix keeps the
                // "payment" value read at entry.
                switch (upPay_Action.Substring(0, 2))
                {
                    case "28":
                        method = "支付宝"; js["pay_type"] = "2";
                        break;
                    case "13":
                        method = "微信"; js["pay_type"] = "1";
                        break;
                    case "51":
                        method = "翼支付";
                        break;
                    case "01":
                        method = "数币";
                        break;
                    case "xx":
                        method = "百度"; js["pay_type"] = "3";
                        break;
                }
            }
            if (AppID == null || AppID.Equals(string.Empty)) throw new ServerWarningException("未能获取AppID，不能完成支付！");
            if (AppSecret == null || AppSecret.Equals(string.Empty)) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");

            // desc only chooses the endpoint here; the same body fields are built below for every
            // desc. An unknown desc leaves url empty.
            switch (desc)
            {
                case "createandpay":
                    total_amount = ForestJson.GetItem(js, "cur_pay");
                    // A missing, non-numeric, zero or negative amount stops a payment before
                    // anything is sent.
                    if (total_amount == string.Empty || !base_function.IsNumber(total_amount)) throw new Exception("微支付不允许空刷！");
                    check_sum_total = double.Parse(total_amount);
                    if (check_sum_total <= 0) throw new Exception("收银金额错误！");
                    total_amount = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(total_amount)) js["Total"] = total_amount;
                    Action = "merchantCode,terminalCode,transactionAmount,transactionCurrencyCode,merchantOrderId,merchantRemark,payMode,payCode,goods,srcReserved,storeId,limitCreditCard,operatorId,bizIdentifier";
                    url = "https://api-mop.chinaums.com/v2/poslink/transaction/pay";
                    break;
                case "query":
                case "refresh":
                    Action = "merchantCode,terminalCode,merchantOrderId,originalOrderId";
                    url = "https://api-mop.chinaums.com/v2/poslink/transaction/query";
                    break;
                case "close":
                case "cancel":
                    Action = "merchantCode,terminalCode,merchantOrderId,originalOrderId,limitCrossDevice";
                    url = "https://api-mop.chinaums.com/v2/poslink/transaction/voidpayment";
                    break;
                case "return":
                    Action = "merchantCode,terminalCode,merchantOrderId,originalOrderId,refundRequestId,transactionAmount,limitCrossDevice,srcReserved,goods,storeId,operatorId";
                    url = "https://api-mop.chinaums.com/v2/poslink/transaction/refund";
                    break;

                default:
                    break;
            }
            #endregion
            try
            {
                // Each sales item is reshaped in place into the goods format. For example,
                // sum_sell 10 and amount 3 give quantity 3 and price 3.33. Any exception, such as
                // a zero amount or an item that is not an xdic, is swallowed here, which leaves
                // that item and every later item only partly converted.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    foreach (object salesitem in js["salesitems"] as object[])
                    {
                        xdic ser = salesitem as xdic;
                        ser["goodsId"] = ser["code"];
                        // Double quotes in item names become "#", and "&" and "=" are dropped.
                        ser["goodsName"] = ser.GetString("name") == string.Empty ? "无名" : ser.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        ser["quantity"] = ser["amount"];
                        ser["price"] = Math.Round(ser.GetDecimal("sum_sell") / ser.GetDecimal("amount"), 2);
                        ser.Remove("barcode");
                        ser.Remove("name");
                        ser.Remove("amount");
                        ser.Remove("sum_sell");
                        ser.Remove("code");
                    }
                }
            }
            catch { }
            xdic par = new xdic();
            if (sys_config != null)
            {
                par["MerchantCode"] = this.MerchantCode;
                par["TerminalCode"] = this.TerminalCode;
                par["AppSecret"] = this.AppSecret;
            }

            #region
            // These first values come from par. The block starting at merchantCode further down
            // assigns the same keys again, and those later values are what is sent.
            j["merchantCode"] = par["MerchantCode"];
            j["terminalCode"] = par["TerminalCode"];
            // The amount is sent in cents and truncated rather than rounded, so 12.345 becomes
            // 1234.
            j["transactionAmount"] = System.Math.Truncate(js.GetDecimal("cur_pay") * 100); //交易总金额，以分为单位
            j["transactionCurrencyCode"] = "156";
            j["merchantOrderId"] = out_trade_no;
            j["merchantRemark"] = Subject;
            j["payMode"] = "CODE_SCAN";
            j["payCode"] = js["ScanPayNo"];
            j["deviceType"] = "02";
            j["systemTraceNum"] = "";
            j["goods"] = js["salesitems"];
            j["srcReserved"] = "";
            j["storeId"] = js["organ"];
            j["limitCreditCard"] = false;
            j["operatorId"] = js["receid"];
            j["bizIdentifier"] = "";
            j["goodsTag"] = "";
            j["installmentFlag"] = "";
            j["installmentNumber"] = "";
            j["transChnl"] = "";
            j["thirdPartyInstalSubsFlag"] = "";
            j["feeRatio"] = "";
            j["costSubsidy"] = "";
            j["subAppId"] = "";
            j["serialNum"] = "";
            j["encryptRandNum"] = "";
            j["secretText"] = "";
            j["appVersion"] = "";
            j["longitude"] = "";
            j["latitude"] = "";
            j["networkLicense"] = "";
            j["ip"] = "";
            j["name"] = "";
            j["mobile"] = "";
            j["certType"] = "";
            j["certNo"] = "";
            j["fixBuyer"] = "";
            j["targetChnl"] = "";
            j["invocationMode"] = "";
            j["orderDesc"] = "";
            j["pwdEnc"] = "";
            j["pwdTransKeyEnc"] = "";
            j["creditFeeRatio"] = "";
            j["acctAmt"] = "";
            j["location"] = "";
            j["discountCode"] = "";
            j["promoParams"] = "";
            j["presetPayTool"] = "";
            j["transparentFields"] = "";
            j["encryptData"] = "";
            j["pnrInsIdCd"] = "";
            j["pidInfo"] = "";

            // Merchant and terminal codes are re-read from the properties, so they are set even
            // when sys_config is null and par stayed empty.
            j["merchantCode"] = MerchantCode;
            j["terminalCode"] = TerminalCode;
            j["transactionAmount"] = System.Math.Truncate(js.GetDecimal("cur_pay") * 100);
            j["transactionCurrencyCode"] = "156";
            j["merchantOrderId"] = out_trade_no;
            j["merchantRemark"] = Subject;
            j["payMode"] = "CODE_SCAN";
            j["payCode"] = js["ScanPayNo"];
            j["goods"] = js["salesitems"];
            j["srcReserved"] = "";
            j["storeId"] = js["organ"];
            j["limitCreditCard"] = false;
            j["operatorId"] = js["receid"];
            j["deviceType"] = "02";
            #endregion
            xstr = g.xjson.to_string(j);
            // The signature covers the exact serialized string sent as the body, so j must not
            // change after this line.
            signstr = GenerateSign(xstr, AppSecret, AppID, nonce);
            xdic head = new xdic();
            head.Add("Authorization", signstr);

            try
            {
                // Each call logs to ResultFiles\yyyy-MM-dd\<order>_<ticks>.txt under the
                // application path; the ticks suffix keeps repeated calls for one order from
                // overwriting each other.
                log_path2 = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!System.IO.Directory.Exists(log_path2))
                    System.IO.Directory.CreateDirectory(log_path2);
                log_path2 = log_path2 + out_trade_no + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                dt1 = System.DateTime.Now;

                result = n_httpobject.GetWebMethodResult(url, PayMent, null, xstr, head, "application/json");
            }
            catch (Exception ex)
            {
                result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a name-resolution failure during payment is turned into a failure
                // dictionary. Every other exception, and any failure during query, cancel or
                // refund, is rethrown after the finally block writes the log.
                if (desc == "createandpay"
                    && (
                    ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")
                    ))
                {
                    head = new xdic();

                    head["code"] = "DNS Error!";
                    head["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    head["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    requestFailed = true;
                }
                else
                    throw ex;
            }
            finally
            {
                try
                {
                    // The log records the endpoint, the request dictionary, the body, the
                    // Authorization header and the raw result or exception text. Errors while
                    // writing it are ignored, so logging can never change the outcome.
                    File.WriteAllText(log_path2, url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n"
                        + "Start:" + dt1.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + "\r\n\r\n"
                        + "body:\r\n" + xstr
                        + "\r\n\r\n"
                        + "Authorization:\r\n" + signstr
                        + "\r\n\r\n"
                        + "Result:\r\n" + result + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }
            if (!requestFailed)
            {
                //恢复原值
                ForestJson.SetItem(js, "SaleMoney", cur_pay);

                #region
                // A result shorter than 10 characters is treated as no answer and raised as a
                // warning so the caller can retry.
                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                head = xjson.to_object(result) as xdic;
                #endregion
            }
            // Status stays "01" unless the success branch below sets "00", or a successful cancel
            // sets "09".
            head["Status"] = "01";
            string ls_state = head.GetString("errCode").ToUpper();
            // A queryFlag of "Y" in the request body forces the waiting state whatever errCode
            // says.
            if (j.GetString("queryFlag") == "Y")
            {
                ls_state = "USERPAYING";
            }
            else if ((desc == "query" || desc == "refresh") && ls_state == "00")
            {
                // For query and refresh, an errCode of "00" only means the query itself worked.
                // The order's state then comes from orderStatus, or from queryResCode when
                // orderStatus is empty; for example, orderStatus TRADE_SUCCESS leads to OK.
                ls_state = head.GetString("orderStatus") == string.Empty ? head.GetString("queryResCode") : head.GetString("orderStatus");
            }

            // Every code that is not listed as success or waiting falls to FAIL, including the
            // synthetic DNS failure dictionary, which has no errCode.
            switch (ls_state)
            {
                case "00"://成功
                case "0"://成功
                case "TRADE_SUCCESS"://成功
                    #region
                    ls_state = "OK";
                    head["code"] = "SUCCESS";//方便升级调用，忽略大小写
                    head["Status"] = "00";
                    head["order_status"] = "SUCCESS";//方便升级调用，忽略大小写
                    head["trade_status"] = "TRADE_SUCCESS";
                    #endregion
                    break;
                case "USERPAYING"://用户输入密码
                case "WAIT_BUYER_PAY"://正在等待用户输入密码
                case "UNKNOWN":
                case "FF":
                    #region
                    ls_state = "WAIT";
                    head["result_message"] = "正在等待用户输入密码！";
                    head["rspMsg"] = "正在等待用户输入密码！";
                    head["code"] = "WAIT_BUYER_PAY";
                    head["order_status"] = "TRADE_SUCCESS";//方便升级调用，忽略大小写
                    head["trade_status"] = "WAIT_BUYER_PAY";//锁定处理过程，等待人工支付
                    #endregion
                    break;
                case "05":
                case "ER":
                case "TRADE_CLOSED":
                case "TRADE_REFUND":
                case "NEW_ORDER":
                case "1":
                case "2":
                case "3":
                case "4":
                case "5":
                default:
                    #region
                    ls_state = "FAIL";
                    head["code"] = "FAIL";//方便升级调用，忽略大小写
                    head["order_status"] = "FAIL";//方便升级调用，忽略大小写
                    // This overwrites the previous line, so order_status is ORDER_FAIL for every
                    // desc.
                    head["order_status"] = desc == "createandpay" ? "ORDER_FAIL" : "ORDER_FAIL";
                    head["trade_status"] = "ORDER_FAIL";
                    #endregion
                    break;
            }
            // retcode carries the normalized OK, WAIT or FAIL, while Status carries the numeric
            // code.
            head["retcode"] = ls_state;
            head["SaleMoney"] = cur_pay;
            head["total_amount"] = cur_pay;
            
            // subMsg from the gateway replaces any sub_msg set earlier, including the one built in
            // the DNS failure path.
            Message = head.GetString("subMsg");
            head["Message"] = Message;
            head["sub_msg"] = Message;
            head["PayMent"] = method;
            // Only a cancel that the gateway confirms gets Status "09".
            if (desc == "cancel")
            {
                if (ls_state == "OK")
                {
                    head["Status"] = "09";
                    head["Message"] = "订单已取消!";
                }

            }
            return head;
        }

        /// <summary>
        /// In OnlinePay this is called with (body, AppSecret, AppID, nonce), so the HMAC key is
        /// AppSecret and the signed text is AppID, then the nonce twice, then the SHA-256 hex of
        /// the body. The result is returned as an OPEN-BODY-SIG Authorization value.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_signstr = string.Empty;
            string nonce = as_keepword;
            // appid and nonce both take as_keepword, and timestamp takes as_apb_nonce, which
            // becomes the HMAC key below.
            string appid = as_keepword; string timestamp = as_apb_nonce;
            string type = as_type;

            //获取对象
            SHA256 sha256 = new SHA256CryptoServiceProvider();
            //计算指定字符串的哈希值
            byte[] buffsign = sha256.ComputeHash(Encoding.UTF8.GetBytes(ls_str));//获取计算的对象
            //转换为16进制
            StringBuilder strb = new StringBuilder();
            for (int i = 0; i < buffsign.Length; i++)
            {
                // Each hash byte becomes two lowercase hex digits, giving a 64-character digest of
                // the body.
                strb.Append(buffsign[i].ToString("x2"));
            }
            ASCIIEncoding ascii = new ASCIIEncoding();
            //不可为null; 长度大于0;
            byte[] signKey = ascii.GetBytes(timestamp);
            //不可为null; 长度大于0 
            byte[] msgString = ascii.GetBytes(type + appid + nonce + strb.ToString());

            using (var hmac = new HMACSHA256(signKey))
            {
                var hashMessage = hmac.ComputeHash(msgString);
                var resultValue = Convert.ToBase64String(hashMessage);
                // The Base64 signature is also written to the console.
                Console.WriteLine("HMACSHA256:" + resultValue);
                // AppId is filled from as_type, while Timestamp and Nonce both carry as_keepword.
                ls_signstr = "OPEN-BODY-SIG AppId=\"" + type + "\", Timestamp=\"" + appid + "\", Nonce=\"" + nonce + "\", Signature=\"" + resultValue + "\"";
            }
            return ls_signstr;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // OnlinePay reads Func before PayType, so Func decides the branch; PayType "query" is
            // only the fallback.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            // A caller's "return_query" is kept as it is; any other Func becomes "query".
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // order_sn is always replaced by billid, so a caller must supply billid for the
            // lookup.
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));//其他地方调用时，bill_id可能为空还记得要传callid
            //页面下单请求
            object result = OnlinePay(js);

            return result;
        }
        public override object OnlinePayCancel(xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            // Func "cancel" makes OnlinePay call the void endpoint and report Status "09" on
            // success.
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));//其他地方调用时，bill_id可能为空还记得要传callid

            //页面下单请求
            object result = this.OnlinePay(js);

            return result;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string Errstr = string.Empty;

            // For example, an exception with message "timeout" gives
            // "FAIL\nStatus:01,Message:timeout".
            Errstr = "FAIL\n";
            Errstr += "Status:01,Message:" + ex.Message;

            return Errstr;
        }

        public override string ExecFunction(object ls_input)
        {
            string result = string.Empty;

            //调用dll方法
            result = this.DllExecuteOnlinePay(ls_input);


            return result;
        }

        /// <summary>
        /// Standalone JSON POST helper: it sends pars encoded with encode, using the given
        /// Authorization header, and reads the reply with the same encoding.
        /// </summary>
        public static string Post(string url, string pars, string authorization, Encoding encode)
        {
            string result = "";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            //POST请求
            request.Method = "POST";
            //内容类型:JSON
            request.ContentType = "application/json";
            //Authorization赋值
            request.Headers.Add("Authorization", authorization);
            // The Authorization value is echoed to the console before sending.
            Console.WriteLine("authorization:" + authorization);
            byte[] data = encode.GetBytes(pars);
            // ContentLength must be the encoded byte count, not the character count, for
            // multi-byte text.
            request.ContentLength = data.Length;
            //写入body
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();
            }
            //获取响应
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                Stream stream = response.GetResponseStream();
            }
            catch (WebException e)
            {
                // An HTTP error status raises WebException; its response is read instead, so the
                // gateway's error body is returned rather than an exception.
                response = (HttpWebResponse)e.Response;
            }
            using (StreamReader sr = new StreamReader(response.GetResponseStream(), encode))
            {
                result = sr.ReadToEnd();
                // The raw response is also echoed to the console.
                Console.WriteLine("result:" + result);
            }
            return result;
        }
    }
}
