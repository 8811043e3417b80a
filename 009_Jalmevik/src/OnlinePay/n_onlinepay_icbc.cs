/*
 * Runs scan-code payments against one payment gateway: it builds a request from the caller's
 * dictionary, signs it with an RSA key, posts it, logs the exchange to a file and maps the reply
 * into common status fields. OnlinePay does the whole round trip for every operation, and the Func
 * value picks both the endpoint path and the fields that go into biz_content. GetOnlinePayResult
 * and OnlinePayCancel only set Func and order_sn, then call OnlinePay. Credentials come from
 * sys_config when it is set and from the instance properties otherwise. GenerateSign parses the
 * private key once and keeps it in privateKey1 for later calls on the same instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using System.Security.Cryptography;
namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_icbc : n_onlinepay
    {
        internal string AppID { get; set; }
        internal string private_key { get; set; }
        internal string mer_id { get; set; }
        internal string AppSecret { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Filled by the first GenerateSign call and reused after that, so a different key string
        /// passed to later calls on this instance has no effect.
        /// </summary>
        System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;

        public n_onlinepay_icbc()
            : base()
        {
            InterFaceType = "工行支付";
        }

        /// <summary>
        /// 在线支付
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string ls_func = string.Empty;
            string as_prj_id = string.Empty;
            string ls_sign = string.Empty;
            string url1 = string.Empty;
            string ls_error = "POST";
            string ls_sign_str = string.Empty;
            string ls_msl_no = string.Empty;
            string total_fee = string.Empty;
            string key_word = string.Empty;
            string ls_sqlret = string.Empty;
            string ls_zone = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_retcode = string.Empty;
            string ls_pay_type = string.Empty;
            double ln_cur_pay = 0;
            string retcode = string.Empty;
            string add_security_encode = string.Empty;
            string subject = string.Empty;
            var post_datas = new g.xdic();
            var parameters = new g.xdic();
            g.xdic parameters_dic = null;
            g.xdic biz_content = null;
            g.xdic dic = null;
            // Starts as the caller's payment label; a recognised ScanPayNo prefix below replaces
            // it, and it is returned as PayMent.
            string playMent = js.GetItem("payment");
            DateTime gpid_time = DateTime.Now;
            // The subject comes from the Subject property, then from Options, then from a fixed
            // text, and each step is used only when the previous one is empty.
            subject = (this.Subject == null) ? string.Empty : this.Subject;
            if (subject == string.Empty)
                if (this.Options != null)
                    subject = this.Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            js.SetItem("subject", subject);

            // The nonce is a hyphen-free GUID string with the tick count appended, cut to 32
            // characters.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks).Substring(0, 32));

            // The amount is kept here so it can be written back into js and into the result as
            // SaleMoney and total_amount after the call; sum_pay is used when SaleMoney is empty
            // or not numeric.
            var total = js.GetItem("SaleMoney");
            if (total == string.Empty || !total.IsNumber())
                total = js.GetItem("sum_pay");
            ls_out_trade_no = js.GetItem("order_sn");
            // Only order_sn is length-checked; an order number taken from billid on the next lines
            // is not checked against the 20-character limit.
            if (ls_out_trade_no.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_out_trade_no == string.Empty)
            {
                ls_out_trade_no = js.GetItem("billid");
                js["order_sn"] = ls_out_trade_no;
            }

            ls_func = js.GetItem("Func");
            ls_pay_type = js.GetItem("PayType");
            if (ls_func == string.Empty)
                ls_func = ls_pay_type;
            // cur_pay is filled from the first non-empty value among total_fee, SaleMoney,
            // pay_total and Total, in that order.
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
            // When paying, short or empty order numbers are replaced by a 20-character number: a
            // 17-to-19-digit tick count prefixed with the start of the timestamp. For example, 18
            // tick digits get the first 2 characters ("20") in front.
            if (ls_out_trade_no.Length < 10 && ls_func == "createandpay")
            {
                gpid_time = DateTime.Now;
                ls_out_trade_no = gpid_time.Ticks.ToString();
                gpid_time = DateTime.Now;
                key_word = gpid_time.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = key_word + ls_out_trade_no;
                js.SetItem("order_sn", ls_out_trade_no);
            }
            add_security_encode = js.GetItem("organ");
            // organ falls back to the configured Main/Organ value and then to "0000"; it is only
            // sent to the log written below.
            if (add_security_encode == string.Empty && this.Options != null)
            {
                js.SetItem("organ", this.Options.GetString("Main", "Organ"));
            }
            if (js.GetItem("organ") == string.Empty)
                js.SetItem("organ", "0000");
            key_word = js.GetItem("ScanPayNo");
            if (key_word != string.Empty)
            {
                // The first two digits of the scanned code choose the payment label, and for some
                // prefixes also pay_type; other prefixes keep the label from payment. A
                // one-character code makes Substring throw.
                switch (key_word.Substring(0, 2))
                {
                    case "28":
                        playMent = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "13":
                        playMent = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        playMent = "翼支付";
                        break;
                    case "62":
                        playMent = "银联云闪付";
                        break;
                    case "01":
                        playMent = "数币";
                        break;
                    case "xx":
                        playMent = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Each function selects an endpoint path and a comma list of the parameter names
            // allowed into biz_content. A Func not listed here, such as return_query, leaves both
            // empty.
            switch (ls_func)
            {
                case "createandpay":
                    total_fee = js.GetItem("cur_pay");
                    // Only a new payment checks the amount: a value of "abc" or "0" stops the
                    // payment before any request is sent.
                    if (total_fee == string.Empty || !total_fee.IsNumber())
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ln_cur_pay = double.Parse(total_fee);
                    if (ln_cur_pay <= 0)
                        throw new Exception("收银金额错误！");
                    total_fee = js.GetItem("cur_pay");
                    if (total_fee.IsNumber())
                        js["Total"] = total_fee;
                    ls_sqlret = "qr_code,mer_id,out_trade_no,order_amt,trade_date,trade_time";
                    ls_zone = "/api/qrcode/V2/pay";
                    break;
                case "close":
                case "cancel":
                    ls_sqlret = "mer_id,cust_id,out_trade_no,order_id,reject_no,reject_amt,oper_id";
                    ls_zone = "/api/qrcode/V2/reverse";
                    break;
                case "return":
                    ls_sqlret = "mer_id,cust_id,out_trade_no,order_id,reject_no,reject_amt,oper_id";
                    ls_zone = "/api/qrcode/V3/reject";
                    break;
                case "query":
                case "refresh":
                    ls_sqlret = "mer_id,cust_id,out_trade_no,order_id";
                    ls_zone = "/api/qrcode/query/V5";
                    break;
            }
            parameters_dic = new g.xdic();
            // With sys_config, the merchant id is read from PartnerID and the secret from
            // SecretKey; without it, the instance properties are used.
            if (this.sys_config == null)
            {
                parameters_dic["app_id"] = this.AppID;
                parameters_dic["mer_id"] = this.mer_id;
                parameters_dic["private_key"] = this.private_key;
                parameters_dic["AppSecret"] = this.AppSecret;
            }
            else
            {
                parameters_dic["app_id"] = this.sys_config.GetString("AppID");
                parameters_dic["mer_id"] = this.sys_config.GetString("PartnerID");
                parameters_dic["private_key"] = this.sys_config.GetString("private_key");
                parameters_dic["AppSecret"] = this.sys_config.GetString("SecretKey");

            }
            if (parameters_dic.GetString("app_id") == string.Empty)
                throw new ServerWarningException("未能获取AppID，不能完成支付！");
            if (parameters_dic.GetString("private_key") == string.Empty)
                throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (parameters_dic.GetString("mer_id") == string.Empty)
                throw new ServerWarningException("未正确配置mer_id，不能完成支付！");



            // A non-empty AppSecret switches the request to the alternative path set from
            // GetRequestUrl; an empty result keeps the path chosen above.
            string zoneUrl = this.GetRequestUrl(ls_func, parameters_dic.GetString("AppSecret"));
            if (zoneUrl != string.Empty) ls_zone = zoneUrl;


            post_datas["app_id"] = parameters_dic["app_id"];
            // The message id joins the merchant id, the current tick count and the milliseconds
            // with underscores, e.g. "M1_638..._123".
            post_datas["msg_id"] = parameters_dic.GetString("mer_id") + "_" + DateTime.Now.Ticks.ToString() + "_" + DateTime.Now.ToString("fff");
            post_datas["format"] = "json";
            post_datas["charset"] = "UTF-8";
            post_datas["encrypt_type"] = "";

            post_datas["sign_type"] = "RSA2";

            post_datas["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            post_datas["ca"] = "";
            post_datas["biz_content"] = "";
            // These two keys are removed before signing, so they are neither signed nor sent.
            post_datas.Remove("encrypt_type");
            post_datas.Remove("ca");

            parameters["qr_code"] = js["ScanPayNo"];
            parameters["mer_id"] = parameters_dic["mer_id"];
            parameters["out_trade_no"] = ls_out_trade_no;
            // The amount is sent in whole cents and truncated, not rounded: 12.34 becomes 1234,
            // and 12.345 also becomes 1234.
            parameters["order_amt"] = ((int)(js.GetDecimal("cur_pay") * 100)).ToString();
            parameters["trade_date"] = js.GetDateTime("busdate").ToString("yyyyMMdd");
            parameters["trade_time"] = js.GetDateTime("busdate").ToString("HHmmss");
            parameters["cust_id"] = "";
            parameters["order_id"] = "";
            parameters["reject_no"] = "";
            parameters["reject_amt"] = "";
            parameters["oper_id"] = "";
            biz_content = new g.xdic();
            // The test is a substring search in ls_sqlret. For createandpay it keeps the six
            // payment fields and drops cust_id, order_id, reject_no, reject_amt and oper_id.
            foreach (var kp in parameters)
            {
                if (ls_sqlret.IndexOf(kp.Key.ToLower()) >= 0)
                    biz_content[kp.Key] = kp.Value;
            }

            post_datas["biz_content"] = biz_content;

            // The gateway signature covers the parameters in ascending key order, so this sort
            // sets both the signed text and the order of the body.
            var dicSortAsc = post_datas.OrderBy(s => s.Key);

            ls_sign = string.Empty;
            ls_sign_str = string.Empty;
            foreach (var item in dicSortAsc)
            {
                // Parameters with a null or empty value are left out of both the signed text and
                // the body.
                if (item.Value == null) continue;
                if (item.Value.ToString() == string.Empty)
                    continue;
                switch (item.Key)
                {
                    case "biz_content":
                        // The biz_content entry is written by serialising the parameters
                        // dictionary with to_string. It is URL-encoded in the body copy but left
                        // raw in the signed copy.
                        ls_sign = ls_sign + item.Key + "=" + parameters.to_string() + "&";
                        ls_sign_str = ls_sign_str + item.Key + "=" + parameters.to_string().urlencode() + "&";
                        break;
                    default:
                        ls_sign = ls_sign + item.Key + "=" + item.Value.ToString() + "&";
                        ls_sign_str = ls_sign_str + item.Key + "=" + item.Value.ToString() + "&";
                        break;
                }
            }
            if (ls_sign.EndsWith("&"))
                ls_sign = ls_sign.Substring(0, ls_sign.Length - 1);
            if (ls_sign_str.EndsWith("&"))
                ls_sign_str = ls_sign_str.Substring(0, ls_sign_str.Length - 1);
            // The signed text is the endpoint path, then "?", then the sorted pairs, e.g.
            // "/api/...?app_id=...&biz_content=...". The path itself is never sent in the body.
            ls_sign = ls_zone + "?" + ls_sign;
            string url2 = GenerateSign(ls_sign, parameters_dic.GetString("private_key"));

            // ls_sign now holds the form body: the URL-encoded pairs plus the Base64 signature,
            // itself URL-encoded.
            ls_sign = ls_sign_str + "&sign=" + url2.urlencode();
            g.xdic data = null;
            try
            {
                gpid_time = DateTime.Now;
                url1 = n_onlinepay_icbc.url + ls_zone;
                // ls_error holds the HTTP method "POST"; the raw reply text goes into as_prj_id.
                as_prj_id = n_httpobject.GetWebMethodResult(url1, ls_error, null, ls_sign);
            }
            catch (Exception ex)
            {
                as_prj_id = ex.Message + "\r\n" + ex.StackTrace;
                // Only a failed name lookup on a new payment is turned into a result. Its data has
                // no return_code or pay_status, so both switches below fall to WAIT, with the
                // exception text as the message. Any other failure is rethrown after logging.
                if ((ls_func == "createandpay") && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    data = new g.xdic();
                    data["code"] = "DNS Error!";
                    data["err_msg"] = ex.Message.Replace("\'","");
                }
                else
                    throw ex;
            }
            finally
            {
                try
                {
                    // The log is written whether the call succeeds or throws. It goes into a
                    // folder per day and a file per request, named from the cleaned order number
                    // plus ticks, and any error while writing it is ignored.
                    ls_msl_no = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!System.IO.Directory.Exists(ls_msl_no))
                        System.IO.Directory.CreateDirectory(ls_msl_no);
                    ls_msl_no = ls_msl_no + LogFileName(ls_out_trade_no) + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    System.IO.File.WriteAllText(ls_msl_no, url1 + "\r\n\r\n" + js.to_string() + "\r\n\r\n" +
                        "Start:" + gpid_time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" +
                        ls_sign + "\r\n\r\n" +
                        as_prj_id + "\r\n\r\n" +
                        "End:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {

                }
            }
            if (data == null)
            {
                js.SetItem("SaleMoney", total);
                // A reply under 10 characters is treated as no result; the caller gets a warning
                // asking to fetch the result again.
                if (as_prj_id == null || as_prj_id.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                dic = as_prj_id.to_object() as g.xdic;
                data = dic["response_biz_content"] as g.xdic;
            }
            ls_retcode = data.GetString("return_code");
            // Status starts as "01" and is changed to "00" only when the gateway reports success.
            data["Status"] = "01";
            switch (ls_retcode)
            {
                case "0":
                    retcode = "OK";
                    data["Status"] = "00";
                    data["order_status"] = "SUCCESS";
                    data["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    retcode = "WAIT";
                    data["order_status"] = "TRADE_SUCCESS";
                    data["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            data["SaleMoney"] = total;
            js["SaleMoney"] = total;
            data["total_amount"] = total;
            //order_status SUCCESS 交易成功  FAIL 交易失败        
            ls_retcode = data.GetString("pay_status");
            // pay_status overrides the outcome set from return_code. For example, return_code "0"
            // with pay_status "2" ends as ORDER_FAIL with trade_status TRADE_CLOSED.
            switch (ls_retcode)
            {
                case "-1":
                    retcode = "FAIL";
                    data["code"] = "FAIL";
                    data["order_status"] = "FAIL";
                    data["order_status"] = "ORDER_FAIL";
                    data["trade_status"] = "ORDER_FAIL";
                    data["result_message"] = "订单支付失败";
                    break;
                case "":
                    // Cancel and return replies may carry no pay_status; these keep the outcome
                    // from return_code, while any other function treats an empty value as WAIT.
                    if (ls_func == "cancel" || ls_func == "return") break;
                    goto default;
                case "0":
                    retcode = "WAIT";
                    data["order_status"] = "TRADE_SUCCESS";
                    data["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "1":
                    retcode = "OK";
                    data["code"] = "SUCCESS";
                    data["Status"] = "00";
                    data["order_status"] = "SUCCESS";
                    data["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "2":
                    retcode = "ORDER_FAIL";
                    data["code"] = "ORDER_FAIL";
                    data["order_status"] = "ORDER_FAIL";
                    data["trade_status"] = "TRADE_CLOSED";
                    break;
                default:
                    retcode = "WAIT";
                    data["order_status"] = "TRADE_SUCCESS";
                    data["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            data["retcode"] = retcode;
            // The message comes from the outer reply's return_msg when a reply was parsed, or from
            // err_msg on the lookup-failure path; quotes are stripped from it.
            key_word = (dic != null ? dic.GetString("return_msg") : data.GetString("err_msg")).Replace("\'", "").Replace("\"", "");
            data["Message"] = key_word;
            data["sub_msg"] = key_word;
            data["PayMent"] = playMent;
            // A cancel that ends as OK is reported with Status "09" and a cancelled-order message
            // instead of "00".
            if (ls_func == "cancel")
            {
                if (retcode == "OK")
                {
                    data["Status"] = "09";
                    data["Message"] = "订单已取消!";

                }
            }
            return data;
        }

        /// <summary>
        /// The base address that is put in front of every endpoint path.
        /// </summary>
        private static string url = "https://gw.open.icbc.com.cn";

        /// <summary>
        /// Replaces each character that is not allowed in a file name with "_", so "12/34" becomes
        /// "12_34"; null gives an empty string.
        /// </summary>
        private static string LogFileName(string as_name)
        {
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            return new string((as_name ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Returns the alternative endpoint path for a function, or empty when as_version is empty
        /// or the function is not listed; an empty result makes OnlinePay keep its default path.
        /// </summary>
        public virtual string GetRequestUrl(string ls_func, string as_version)
        {
            string as_zone = string.Empty;
            if (string.IsNullOrEmpty(as_version))
                return string.Empty;
            switch (ls_func)
            {
                case "createandpay":
                    as_zone = "/api/mybank/pay/qrcode/scanned/pay/V2";
                    break;
                case "close":
                case "cancel":
                    as_zone = "/api/mybank/pay/qrcode/scanned/reverse/V2";
                    break;
                case "return":
                    as_zone = "/api/mybank/pay/qrcode/scanned/return/V2";
                    break;
                case "query":
                case "refresh":
                    as_zone = "/api/mybank/pay/qrcode/scanned/paystatus/V2";
                    break;
            }
            return as_zone;
        }
        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="ls_data">需要签名的数据</param>
        /// <param name="as_apb_nonce">PEM格式私钥</param>
        /// <returns></returns>
        public override string GenerateSign(string ls_data, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string ls_sign = string.Empty;
            string signedStr = string.Empty;
            if (privateKey1 == null)
            {
                privateKey1 = DecodePemPrivateKey(as_apb_nonce);
            }

            byte[] dataBuffer = Encoding.UTF8.GetBytes(ls_data);
            byte[] signBuffer = privateKey1.SignData(dataBuffer, "SHA256");

            signedStr = Convert.ToBase64String(signBuffer);
            return signedStr;
        }

        /// <summary>
        /// Sends a status query. A Func of return_query is kept as it is; any other value becomes
        /// query.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // Lookups use billid unless an order_sn is already set.
            if (js.GetItem("order_sn") == string.Empty)
                js.SetItem("order_sn", js.GetItem("billid"));
            var data = this.OnlinePay(js);
            return data;
        }

        /// <summary>
        /// Forces the cancel path, so the result gets Status "09" when the gateway confirms the
        /// cancel.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            if (js.GetItem("order_sn") == string.Empty)
                js.SetItem("order_sn", js.GetItem("billid"));
            var data = this.OnlinePay(js);
            return data;
        }

        /// <summary>
        /// Gives the error text in the form "FAIL\nStatus:01,Message:&lt;exception message&gt;".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string strRes = string.Empty;
            strRes = "FAIL\n";
            strRes += "Status:01,Message:" + ex.Message;
            return strRes;
        }

        /// <summary>
        /// Passes the input to DllExecuteOnlinePay unchanged and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
