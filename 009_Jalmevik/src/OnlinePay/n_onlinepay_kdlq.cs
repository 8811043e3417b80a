/*
 * Sends scan-to-pay requests to a remote payment gateway and turns its reply into the status
 * fields that callers read. OnlinePay does all the work. It normalises the incoming xdic (order
 * number, amount, organ, goods rows) and picks an endpoint path and a list of allowed parameter
 * names from Func or PayType. It then fills one parameter dictionary, drops each key that is not
 * on the list or is empty, signs what is left, posts it as JSON and writes a log file of the
 * exchange. GetOnlinePayResult and OnlinePayCancel set Func, PayType and order_sn on the caller's
 * js and call OnlinePay, so js is changed in place.
 */
namespace Jalmevik.OnlinePay
{
    using g;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text;
    using Jalmevik.Forest;

    /// <summary>
    /// Gateway-specific subclass of n_onlinepay. The flow relies on the inherited Options,
    /// sys_config and NoName.ApplicationPath.
    /// </summary>
    public class n_onlinepay_kdlq : n_onlinepay
    {
        internal string url { get; set; } = "";

        internal string mer_no { get; set; }

        internal string mer_code { get; set; }

        internal string term_code { get; set; }

        internal string organiz_no { get; set; }

        internal string public_key { get; set; }

        internal string private_key { get; set; }

        internal string AppSecret { get; set; }

        internal string deviceKey { get; set; }

        internal string EncryptType { get; set; }

        /// <summary>
        /// Constructor for the Object
        /// </summary>
        public n_onlinepay_kdlq()
        {
            // The second assignment replaces this one, so the object is left holding the address
            // set on the next line.
            url = "https://stg3-qr.wpgjcs.com";
            url = "https://www.koudailingqian.com";
        }

        /// <summary>
        /// 创建订单支付、查询、撤销、退款、退款查询
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            String as_default_version = string.Empty;
            String ls_nonce_str = string.Empty;
            String ls_appid = string.Empty;
            String ls_mchid = string.Empty;
            String ls_terminal_id = string.Empty;
            String ls_m_method = "POST";
            String ldec_cur_pay = string.Empty;
            String as_method = string.Empty;
            String as_input = string.Empty;
            String ls_body = string.Empty;
            String ls_SaleMoney = string.Empty;
            String ls_billid = string.Empty;
            String ls_auth_code = string.Empty;
            String ls_notify_url = string.Empty;
            String ls_total_fee = string.Empty;
            String ls_payment_name = string.Empty;
            String ls_return = string.Empty;
            String ls_m_fun = string.Empty;
            String ldt_current = string.Empty;
            String ls_agentID = string.Empty;
            double ldec_total = 0;
            String ls_organ = string.Empty;
            String ls_url = string.Empty;
            String ls_OpenId = string.Empty;
            String ls_apb_extra = string.Empty;
            String ls_return_message = string.Empty;
            String func_name = string.Empty;
            String folder = string.Empty;
            object[] goods_list = null;
            DateTime ldt_start = DateTime.Now;
            string pay_result = "";

            xdic param = new xdic();
            if (ls_body == string.Empty)
                ls_body = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_body);
            // The generated GUID text with dashes removed is joined to the current tick count, and
            // the whole string is cut to its first 32 characters.
            ForestJson.SetItem(js, "nonce_str", ((base_function.GenerateGUID().Replace("-", "")) + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            // SaleMoney is used when it is numeric. Otherwise sum_pay is used. This value is only
            // echoed back in the result on success.
            ls_SaleMoney = ForestJson.GetItem(js, "SaleMoney");
            if (ls_SaleMoney == string.Empty || !base_function.IsNumber(ls_SaleMoney))
                ls_SaleMoney = ForestJson.GetItem(js, "sum_pay");

            ls_billid = ForestJson.GetItem(js, "order_sn");
            // Only the order_sn value is checked against the 20-character limit, before falling
            // back to billid.
            if (ls_billid.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_billid == string.Empty)
            {
                ls_billid = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_billid;
            }
            ls_nonce_str = js.GetString("nonce_str");

            // Func takes priority over PayType, which is why the wrapper methods below set both.
            ls_m_fun = ForestJson.GetItem(js, "Func");
            if (ls_m_fun == string.Empty)
                ls_m_fun = ForestJson.GetItem(js, "PayType");
            // If cur_pay is missing, it is taken from the first non-empty of total_fee, SaleMoney,
            // pay_total and Total, in that order.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)  //cur_pay
            {
                js["cur_pay"] = js["total_fee"];            //(微支付统一接口)t_fee
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];      //(会员充值)pay_total
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];    //(微支付park_sale)Total
                }
            }
            // When paying, an order number shorter than 10 characters, including an empty one, is
            // replaced by a generated one. The generated number is written back into js, so
            // outTradeNo and the log file name both use it.
            if (ls_billid.Length < 10 && ls_m_fun == "createandpay")
            {
                ls_billid = DateTime.Now.Ticks.ToString();
                // Prefixes the tick string with the start of a yyyyMMddHHmmssfff timestamp so the
                // total is exactly 20 characters. For example, an 18-digit tick string takes 2
                // timestamp characters.
                as_default_version = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_billid.Length);
                ls_billid = as_default_version + ls_billid;
                ForestJson.SetItem(js, "order_sn", ls_billid);
            }
            // Fallback order for organ is the value in js, then Main/Organ from Options, then
            // "0000".
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
            }
            if (ForestJson.GetItem(js, "organ") == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");
            xdic jso_urlparm = new xdic();
            ls_auth_code = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_auth_code != string.Empty)
            {
                // The first two characters of the scanned code choose the display name returned as
                // result["payment"]. Any other prefix leaves that name empty.
                switch (ls_auth_code.Substring(0, 2))
                {
                    case "28":
                        ls_payment_name = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment_name = "微支付";
                        break;
                    case "62":
                        ls_payment_name = "银联云闪付";
                        break;
                    case "01":
                        ls_payment_name = "数币";
                        break;
                    default:

                        break;
                }
            }

            goods_list = js["salesitems"] as object[];
            if (goods_list != null)
            {
                // Each element must be an xdic because of the cast in the foreach. The renamed
                // goods fields stay in js and appear in the log file.
                foreach (xdic row in goods_list)
                {
                    row["goods_id"] = row["barcode"];
                    row["goods_name"] = row["name"];
                    row["quantity"] = row.GetDecimal("amount");
                    // Unit price is the line total divided by quantity, rounded to 2 places. For
                    // example, sum_sell 10 and amount 3 give 3.33.
                    row["price"] = Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount"), 2);
                }
            }

            switch (ls_m_fun)
            {
                case "createandpay":
                    ldec_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    // A payment needs a numeric cur_pay greater than zero. Otherwise an exception
                    // is thrown before any request is built.
                    if (ldec_cur_pay == string.Empty || !base_function.IsNumber(ldec_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ldec_total = double.Parse(ldec_cur_pay);
                    if (ldec_total <= 0)
                        throw new Exception("收银金额错误！");
                    ldec_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ldec_cur_pay))
                        js["Total"] = ldec_cur_pay;
                    as_method = ",systemCode,version,reqtime,rancode,sign,payment,terminalType,authCode,merchantLoginNo,merchantNo,outTradeNo,amount,realAmount,notifyUrl,terminal_ip,attach,remark,";
                    ls_url = "/epay/order/unifiedOrder";
                    break;
                case "query":
                    as_method = ",systemCode,version,reqtime,rancode,sign,payment,merchantNo,outTradeNo,outChannelNo";
                    ls_url = "/epay/order/orderQuery";
                    break;
                case "cancel":
                case "close":
                    as_method = "organiz_no,mer_no,order_id,mer_order_id,trade_no,cancel_type,efund_amt,refund_notifyurl,r_mer_order_id";
                    ls_url = "/industrial/cancel/order";
                    break;
                case "return":
                    as_method = ",systemCode,version,reqtime,rancode,sign,payment,merchantNo,loginNo,outTradeNo,outChannelNo,refundNo,refundAmount,outRefundNo,";
                    ls_url = "/epay/order/refund";
                    break;
                case "return_query":
                    as_method = ",systemCode,version,reqtime,rancode,sign,payment,merchantNo,refundNo";
                    ls_url = "/epay/order/refundQuery";
                    break;
                default:
                    break;
            }

            xdic apb = new xdic();
            // Without sys_config, apb stays empty. The credential parameters then become null and
            // are dropped by the filter, and the signing secret is null.
            if (sys_config != null)
            {
                apb["systemCode"] = sys_config["OpenID"];
                apb["payment"] = sys_config["agentID"];
                apb["merchantLoginNo"] = sys_config["AppID"];
                apb["merchantNo"] = sys_config["PartnerID"];
                apb["AppSecret"] = sys_config["SecretKey"];
            }

            jso_urlparm["organiz_no"] = "";             //机构号
            jso_urlparm["mer_no"] = "";                 //商户号
            jso_urlparm["order_id"] = "";               //开单机构订单号
            jso_urlparm["mer_order_id"] = "";           //开单机构商户订单号(退款必须填)
            jso_urlparm["trade_no"] = "";               //开单机构商户交易码(退款必须填)
            jso_urlparm["refund_notifyurl"] = "";       //退款异步通知URL
            jso_urlparm["systemCode"] = "";             //渠道号
            jso_urlparm["version"] = "";                //版本号固定传1.0
            jso_urlparm["reqtime"] = "";                //请求时间格 yyyyMMddHHmmss
            jso_urlparm["rancode"] = "";                //随机字符串 小写或数字
            jso_urlparm["sign"] = "";                   //签名（RSA签名）
            jso_urlparm["payment"] = "";                //支付方式
            jso_urlparm["merchantNo"] = "";             //商户号
            jso_urlparm["outTradeNo"] = "";             //商户订单号
            jso_urlparm["outChannelNo"] = "";           //渠道订单号

            jso_urlparm["systemCode"] = "";          //渠道号
            jso_urlparm["version"] = "";            //版本号固定传1.0
            jso_urlparm["reqtime"] = "";             //请求时间格 yyyyMMddHHmmss
            jso_urlparm["rancode"] = "";             //随机字符串 小写或数字
            jso_urlparm["sign"] = "";            //签名（RSA签名）
            jso_urlparm["payment"] = "";             //支付方式
            jso_urlparm["merchantNo"] = "";          //商户号
            jso_urlparm["loginNo"] = apb["merchantLoginNo"];             //操作员
            jso_urlparm["outTradeNo"] = "";          //商户订单号
            jso_urlparm["outChannelNo"] = "";        //渠道订单号
            // For refunds, the scanned code from ScanPayNo is sent as refundNo, and cur_pay is
            // sent as the refund amount.
            jso_urlparm["refundNo"] = js["ScanPayNo"];             //渠道退款单号
            jso_urlparm["refundAmount"] = js["cur_pay"];        //退款金额
            jso_urlparm["outRefundNo"] = "";         //商户退款单号

            jso_urlparm["systemCode"] = "";         //渠道号
            jso_urlparm["version"] = "";           //版本号固定传1.0
            jso_urlparm["reqtime"] = "";            //请求时间格 yyyyMMddHHmmss
            jso_urlparm["rancode"] = "";            //随机字符串 小写或数字
            jso_urlparm["sign"] = "";           //签名（RSA签名）
            jso_urlparm["payment"] = "";            //支付方式
            jso_urlparm["merchantNo"] = "";         //商户号
            jso_urlparm["refundNo"] = js["ScanPayNo"];           //支付渠道退款单号
            jso_urlparm["outRefundNo"] = "";        //商户退款单号


            jso_urlparm["systemCode"] = apb["systemCode"];      //渠道号
            jso_urlparm["version"] = "1.0.0";                    //版本号固定传1.0.0
            jso_urlparm["reqtime"] = DateTime.Now.ToString("yyyyMMddHHmmss");                //请求时间格 yyyyMMddHHmmss
            jso_urlparm["rancode"] = xapi.nonce();                //随机字符串 小写或数字
            jso_urlparm["sign"] = "";                           //签名（RSA签名）
            jso_urlparm["payment"] = apb["payment"];            //支付方式
            jso_urlparm["terminalType"] = "PC";                 //终端类型
            jso_urlparm["authCode"] = js["ScanPayNo"];                  //支付码
            jso_urlparm["merchantLoginNo"] = apb["merchantLoginNo"];    //商户登录账号
            jso_urlparm["merchantNo"] = apb["merchantNo"];      //商户号
            // Uses order_sn after the normalisation above, so a generated 20-character number is
            // what the gateway sees.
            jso_urlparm["outTradeNo"] = js["order_sn"];                 //商户订单号
            jso_urlparm["amount"] = js["cur_pay"];                //交易金额
            jso_urlparm["realAmount"] = js["cur_pay"];          //实付金额
            jso_urlparm["notifyUrl"] = "";                      //通知URL
            jso_urlparm["terminal_ip"] = "255.255.255.0";       //终端IP
            jso_urlparm["attach"] = "";                         //附加数据
            jso_urlparm["remark"] = "";                       //备注

            // Wraps the list in commas so each key can be matched whole. For example, "a,b"
            // becomes ",a,b,", where ",a," is found but ",ab," is not.
            as_method = "," + as_method.ToLower() + ",";
            foreach (string key in jso_urlparm.Keys.ToList())
            {
                // A key survives only if its lower-cased name is in the list for this call and its
                // value is non-null and non-empty.
                if (!(as_method.IndexOf("," + key.ToLower() + ",") >= 0 && jso_urlparm[key] != null
                && !string.IsNullOrEmpty(jso_urlparm.GetString(key))))
                    jso_urlparm.Remove(key);
            }
            ls_url = url + ls_url;

            xdic result = new xdic();
            try
            {
                // Signs the filtered parameters with the SecretKey taken from sys_config.
                // GenerateSign also strips any existing sign key from the dictionary.
                string sign = this.GenerateSign(jso_urlparm, apb.GetString("AppSecret"));
                jso_urlparm["sign"] = sign;
                // Log files go into one folder per day under ResultFiles in the application path.
                folder = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                ldt_start = DateTime.Now;
                as_input = xjson.to_string(jso_urlparm);
                // The signed parameters are posted as a JSON body with a UTF-8 encoding. The reply
                // text is parsed back into an xdic.
                ls_return = n_httpobject.GetWebMethodResult(ls_url, ls_m_method, null, as_input, null, "application/json", 2, Encoding.UTF8);
                result = xjson.to_object(ls_return) as xdic;
            }
            catch (Exception ex)
            {
                ls_return = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // For a payment, a failed host-name lookup becomes a result with code "01" instead
                // of an exception. Every other error is thrown again after the log is written.
                if (ls_m_fun == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称")
                || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    result = new xdic();
                    result["code"] = "01";
                    result["message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // The log file name is the order number plus the current tick count, so repeated
                // calls for one order do not overwrite each other.
                folder = folder + ls_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    // Any failure while writing the log is swallowed, so logging never changes the
                    // payment result.
                    File.WriteAllText(folder, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:\r\n" + ldt_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\ndata:\r\n" + as_input + "\r\n\r\nparm:\r\n" + xjson.to_string(jso_urlparm) + "\r\n\r\nresult:\r\n" + ls_return + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }

            pay_result = result.GetString("code");

            // A reply without a data object gets an empty one, so the payStatus lookup below
            // always has somewhere to read from.
            xdic sa_array = result["data"] as xdic ?? new xdic();
            // For payment and refund, any code other than "00" forces payStatus "F", which the
            // switch maps to FAIL.
            if (pay_result != "00" && (ls_m_fun == "createandpay" || ls_m_fun == "return"))
            {
                sa_array["payStatus"] = "F";
                result["data"] = sa_array;
            }
            // A missing or non-string payStatus gives null here.
            pay_result = result.query("data.payStatus") as string;
            // A missing payStatus gives null here and falls to the default case, so it is treated
            // as WAIT rather than as a failure. "R" is counted as WAIT, since it is still processing.
            switch (pay_result)
            {
                case "P"://支付成功
                    pay_result = "OK";
                    // Status "00" marks success for callers. The cancel branch below replaces it
                    // with "09".
                    result["Status"] = "00";
                    result["order_status"] = "SUCCESS";
                    result["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "F":
                case "T":
                case "N":
                case "C":
                    //退款失败、未支付、超时、取消支付 当成失败
                    pay_result = "FAIL";
                    result["order_status"] = "ORDER_FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    // Copies transStatusDesc from the top level of the reply, not from data.
                    result["sub_msg"] = result["transStatusDesc"];
                    break;
                case "E":
                    //撤销
                    pay_result = "FAIL";
                    // Status "E" overwrites the gateway's own code with "FAIL" in the returned
                    // object.
                    result["code"] = "FAIL";
                    result["order_status"] = "FAIL";
                    result["order_status"] = ls_m_fun == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    result["trade_status"] = "TRADE_CLOSED";
                    result["result_message"] = "订单已撤销";
                    break;
                case "O"://退款中
                case "R"://处理中
                case "I"://支付中
                default:
                    // Pending states keep order_status as TRADE_SUCCESS and report WAIT_BUYER_PAY,
                    // so callers are expected to poll again.
                    pay_result = "WAIT";
                    result["order_status"] = "TRADE_SUCCESS";
                    result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            // retcode carries the simplified OK, FAIL or WAIT outcome derived above.
            result["retcode"] = pay_result;
            ls_return_message = result.GetString("message");

            // Copies the caller's register, receiver and receipt identifiers into the result so it
            // can be matched to the sale.
            result["posid"] = js["posid"];
            result["receid"] = js["receid"];
            result["receipt"] = js["receipt"];
            result["Message"] = ls_return_message;
            result["payment"] = ls_payment_name;

            if (ls_m_fun == "cancel")
            {
                if (pay_result == "OK")
                {
                    result["Status"] = "09";
                    result["Message"] = "订单已取消!";
                }
            }
            else
            {
                // On success, the amount read from the input (SaleMoney or sum_pay) is echoed as
                // both SaleMoney and total_amount.
                if (pay_result == "OK")
                    result["SaleMoney"] = result["total_amount"] = ls_SaleMoney;
            }
            return result;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            // Func is what OnlinePay reads first. PayType is also set to query, so a missing Func
            // would still give a query.
            ForestJson.SetItem(js, "PayType", "query");
            
            // A caller passing Func "return_query" gets a refund query. Any other Func value
            // becomes a payment query.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";/*查询的时候，用Func区分是否退款查询*/
            // The order number is always taken from billid, replacing any order_sn passed in.
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // Sets both keys to cancel, so OnlinePay uses the cancel endpoint and its parameter
            // list.
            ForestJson.SetItem(js,"PayType","cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Builds a two-line text reply: "FAIL", then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override String GetErrorReturnMessage(Exception ex)
        {
            String ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += string.Format("Status:01,Message:{0}", ex.Message);
            return ls_return;
        }

        /// <summary>
        /// Hands the raw input to the inherited DllExecuteOnlinePay and returns its string.
        /// </summary>
        public override String ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// GenerateSign
        /// </summary>
        /// <returns></returns>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            // Builds the string to sign from the parameters and hashes it. For example, a=1, b="",
            // c=3 with secret S give "a=1&c=3&key=S", which is passed to xapi.md5 and upper-cased.
            StringBuilder builder = new StringBuilder();
            String ls_return = string.Empty;
            String ls_code = string.Empty;
            p.Remove("sign");
            // Ordinal ordering sorts by character code, so upper-case names come before lower-case
            // ones. For example, "Z" sorts before "a".
            var sortpsra = ((Dictionary<string, object>)p).OrderBy(row => row.Key, StringComparer.Ordinal);
            foreach (KeyValuePair<string, object> kvp in sortpsra)
            {
                if (kvp.Value == null || kvp.Value.ToString() == string.Empty)
                    continue;
                switch (kvp.Key)
                {
                    case "biz_content":
                        // A biz_content value is written as JSON text. Every other value uses its
                        // ToString form.
                        ls_return = kvp.Key + "=" + xjson.to_string(kvp.Value) + "&";
                        break;
                    default:
                        ls_return = kvp.Key + "=" + kvp.Value.ToString() + "&";
                        break;
                }
                builder.Append(ls_return);
            }
            // The secret is appended last as key=, after the trailing ampersand of the final pair.
            ls_return = builder.ToString() + "key=" + as_apb_nonce;
            ls_code = xapi.md5(ls_return).ToUpper();
            return ls_code;
        }
    }
}
