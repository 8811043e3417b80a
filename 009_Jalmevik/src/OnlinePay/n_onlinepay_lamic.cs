/*
 * Sends barcode payment, cancel, query and coupon requests to a remote payment gateway and turns
 * the reply into a status dictionary for the caller. OnlinePay does all the work: it fills
 * defaults into the caller's xdic, picks the field list and endpoint from Func, builds a
 * URL-encoded form and a raw copy of it, signs the raw copy with GenerateSign using AppSecret,
 * posts the form, logs the exchange and maps the gateway's numeric trade status onto common codes.
 * GetOnlinePayResult and OnlinePayCancel only set Func and the order number on the input before
 * calling OnlinePay. LogID must be set before any call, because it is sent as the uid field.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using g;
using Jalmevik.OnlinePay;
using Jalmevik;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Payment handler whose AppSecret is the key text passed to GenerateSign and whose LogID is
    /// sent as uid; Subject, when set, becomes both the subject and out_trade_desc of each request.
    /// </summary>
    public class n_onlinepay_lamic : n_onlinepay
    {
        /// <summary>
        /// 商户秘钥
        /// </summary>
        internal string AppSecret { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        internal string LogID { get; set; }

        /// <summary>
        /// 大标题
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// 基础接口类型构造函数
        /// </summary>
        public n_onlinepay_lamic()
        {
            // Labels this handler through the inherited InterFaceType field.
            InterFaceType = "莱米支付";
        }

        /// <summary>
        /// 在线支付接口处理器调用入口
        /// </summary>
        /// <param name="js">客户端提交的js支付数据参数,用于向调用的支付平台提交数据</param>
        /// <returns>服务器处理完毕并返回给调用您的主过程相应,您必须返回出一个包含支付状态等信息的xdic型对象,否则客户端会认为你调用失败，将导致自动冲正和重试！</returns>
        public override object OnlinePay(xdic js)
        {
            #region 初始化参数
            // Working strings for the request; ls_arg first holds the field-name list for the
            // chosen Func, then the URL-encoded form, while ls_str holds the same form unencoded
            // for signing.
            string ls_arg = string.Empty;
            string ls_str = string.Empty;
            string ls_sign = string.Empty;
            string ls_server = string.Empty;
            string ls_method = "POST";
            string ls_out_trade_no = string.Empty;
            string ls_retcode = string.Empty;
            string ls_subject = string.Empty;
            string ls_buyer_id = string.Empty;
            string payment = ForestJson.GetItem(js, "payment");
            string uid = string.Empty;
            string out_trade_no = string.Empty;
            string trade_no = string.Empty;
            string auth_code = string.Empty;
            string order_desc = string.Empty;
            string infos = string.Empty;
            string pay_type = string.Empty;
            string validity_period = string.Empty;
            string Func = string.Empty;
            string total_amount = string.Empty;
            string VipUser = string.Empty;
            string coupon_no = string.Empty;
            string Organ = string.Empty;
            string scanpayno = string.Empty;
            string OneNo = string.Empty;
            string trade_status = string.Empty;
            string result = string.Empty;
            string result_pack = string.Empty;
            string BarcodeType = string.Empty;
            string LogFile = string.Empty;
            xdic StatusPack = null;
            #endregion
            #region 初始化body数据
            // Subject falls back from this.Subject to the "WeiXin"/"subject" option and then to a
            // fixed text, and the result is written back into js.
            ls_subject = this.Subject == null ? string.Empty : this.Subject;
            if (ls_subject == string.Empty) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "扫码支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            total_amount = ForestJson.GetItem(js, "SaleMoney");
            // SaleMoney is used when it is a number; otherwise sum_pay is taken.
            if (total_amount == string.Empty || !base_function.IsNumber(total_amount)) total_amount = ForestJson.GetItem(js, "sum_pay");
            out_trade_no = ForestJson.GetItem(js, "order_sn");
            // Order numbers longer than 20 characters are rejected before the billid fallback
            // runs.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty) Func = ForestJson.GetItem(js, "PayType");
            // A payment with an order number shorter than 10 characters gets a new 20-character
            // number: the tick count is kept whole and padded on the left with the start of a
            // millisecond timestamp; with an 18-digit tick count, 20 - 18 = 2 timestamp characters
            // are taken.
            if (out_trade_no.Length < 10 && Func == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                result = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = result + out_trade_no;
                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }
            Organ = ForestJson.GetItem(js, "organ");
            if (Organ == string.Empty)
            {
                Organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", Organ);
            }
            // Only an organ that is still empty after the options lookup is replaced by "0000".
            if (Organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            {
                #region 扫描回来的自动判断
                // The first two characters of the scanned code choose the payment label returned
                // in PayMent; a code starting "00" also clears ScanPayNo and turns a createandpay
                // call into the "卡券核销" call.
                scanpayno = ForestJson.GetItem(js, "ScanPayNo");
                if (scanpayno != string.Empty)
                {
                    //10~15微信支付
                    switch (scanpayno.Substring(0, 2))
                    {
                        case "10":
                        case "11":
                        case "12":
                        case "13":
                        case "14":
                        case "15":
                            payment = "微支付";
                            break;
                        case "28":
                            payment = "支付宝";
                            break;
                        case "51":
                            payment = "翼支付";
                            break;
                        case "91":
                            payment = "QQ";
                            break;
                        case "01":
                            payment = "数币";
                            break;
                        case "00":
                            payment = "微卡券";
                            js["ScanPayNo"] = "";
                            Func = Func == "createandpay" ? "卡券核销" : Func;
                            break;
                    }
                }
                #endregion
            }
            // LogID is checked only after js has been updated, so an input that fails here may
            // already hold a new order_sn, subject and organ.
            if (this.LogID == null || LogID == string.Empty) throw new ServerWarningException("未能获取LogID，不能完成支付！");
            #endregion
            // Func chooses which js fields are sent, in which order they are joined, and the
            // endpoint; the request fields set further down are filled for every call, but only
            // the names listed here reach the form.
            switch (Func)
            {
                case "createandpay":
                    //1.必选参数：uid, signType, out_trade_no, auth_code,goods_detail, pay_type, total_amount, discountable_amount
                    //2.可选参数：coupon_code, out_trade_desc, vip_card_no, make_invoice, invoice_title, tax_no,email, cell_no
                    if (total_amount == string.Empty || !base_function.IsNumber(total_amount))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    else
                    {
                        if (double.Parse(total_amount) <= 0) throw new Exception("收银金额错误！");
                    }
                    ls_arg = "uid,signType,out_trade_no,auth_code,goods_detail,pay_type,total_amount,discountable_amount,coupon_code,out_trade_desc,vip_card_no,make_invoice,invoice_title,tax_no,email,cell_no";
                    ls_server = "http://gateway.lamic.cn/port/pay/sdkPay";
                    break;
                case "cancel":
                    ls_arg = "signType,uid,out_trade_no,auth_pwd,user_credit";
                    ls_server = "http://gateway.lamic.cn/port/pay/sdkCloseOrder";
                    break;
                case "query":
                    ls_arg = "signType,uid,out_trade_no";
                    ls_server = "http://gateway.lamic.cn/port/pay/sdkQueryPay";
                    break;
                case "卡券核销":
                    ls_arg = "signType,callback,couponCode,couponId,money,uid,uniqueid";
                    ls_server = "http://gateway.lamic.cn/port/pay/createorder";
                    break;
            }
            try
            {
                // With no salesitems a single line item is built from the subject and sum_pay, so
                // goods_detail is never empty.
                if (js.ContainsKey("salesitems") == false || js["salesitems"] == null)
                {
                    js["salesitems"] = new object[] { new xdic("goods_id","1234567890123","goods_name",ls_subject,"quantity",1,"price",js.GetDecimal("sum_pay")) };
                }
                else if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    // Existing items are renamed in place to the gateway's goods fields; price is
                    // the line total over quantity rounded to two places, e.g. sum_sell 10 and
                    // amount 3 give 3.33, and quotes, "&" and "=" are changed or removed from
                    // names.
                    object[] items = js["salesitems"] as object[];
                    foreach (object item in items)
                    {
                        xdic salesitem = item as xdic;
                        salesitem["goods_id"] = salesitem["barcode"];
                        salesitem["goods_name"] = salesitem.GetString("name") == string.Empty ? "无名": salesitem.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=","");
                        salesitem["quantity"] = salesitem["amount"];
                        salesitem["price"] = Math.Round(salesitem.GetDecimal("sum_sell") / salesitem.GetDecimal("amount"), 2);
                        salesitem.Remove("barcode");
                        salesitem.Remove("name");
                        salesitem.Remove("amount");
                        salesitem.Remove("sum_sell");
                        salesitem.Remove("code");
                    }
                }
            }
            catch
            {
            }
            // The request fields are written straight into the caller's js, so after the call it
            // holds the values that were sent; fields not set here, such as the coupon ones, are
            // read from js as the caller gave them.
            js["uid"] = LogID;
            js["signType"] = "RSA";
            js["out_trade_no"] = out_trade_no;//订单号在同一天内不能重复要保证其唯一性.
            js["auth_code"] = js["ScanPayNo"];
            js["goods_detail"] = js["salesitems"];
            js["pay_type"] = "17";
            js["total_amount"] = total_amount;
            js["discountable_amount"] = total_amount;
            js["coupon_code"] = js["coupon"];
            js["out_trade_desc"] = Subject;
            js["notify_url"] = "";
            js["vip_card_no"] = "";
            js["make_invoice"] = false;
            js["invoice_title"] = "";
            js["tax_no"] = "";
            js["email"] = "";
            js["cell_no"] = "";
            js["user_credit"] = 0;
            //方法参数拼接
            string[] ls_strarr = ls_arg.Split(new char[] { ',' });
            ls_arg = string.Empty;
            ls_str = string.Empty;
            foreach (string item in ls_strarr)
            {
                // Empty names are skipped, and "&" is added only once something has been appended,
                // so neither string starts with a separator.
                if (item == string.Empty) continue;
                if (ls_arg != string.Empty)
                {
                    ls_arg += "&";
                    ls_str += "&";
                }
                // goods_detail is serialised to JSON; the sent copy has "&" and "=" stripped
                // before encoding, while the signed copy keeps the JSON unchanged.
                if (item == "goods_detail" && js[item] != null)
                {
                    ls_arg += item + "=" + n_httpobject.urlencode(g.xjson.to_string(js[item]).Replace("&","").Replace("=",""));
                    ls_str += item + "=" + g.xjson.to_string(js[item]);
                }
                else
                {
                    ls_arg += item + "=" + n_httpobject.urlencode(js.GetString(item));
                    ls_str += item + "=" + js.GetString(item);
                }
            }
            //生成sign的方法
            ls_str = base_function.QueryStringSort(ls_str, "WithOutNullItem");
            ls_sign = GenerateSign(ls_str, this.AppSecret, "", "");
            ls_arg = base_function.QueryStringSort(ls_arg, "WithOutNullItem");
            // The base64 signature is URL-encoded because it can contain "+", "/" and "=".
            ls_arg += "&sign=" + n_httpobject.urlencode(ls_sign);
            xdic Json = null;
            try
            {
                try
                {
                    LogFile = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                    // The form is posted as the body of a POST to the endpoint chosen above.
                    result = n_httpobject.GetWebMethodResult(ls_server, ls_method, null, ls_arg);
                }
                catch (Exception ex)
                {
                    // On a failed request, result becomes diagnostic text made of the form, the
                    // exception message and the stack trace, and that text is written to the log.
                    result = ls_arg + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + result;
                    // Only a payment call whose exception message reports a name-resolution,
                    // aborted or closed-connection failure gets a reply built locally; it has no
                    // isResultTrue, so it later falls to the default branches and comes back as
                    // FAIL.
                    if (Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve") || ex.Message.StartsWith("请求被中止") || ex.Message.IndexOf("underlying connection was close") > 0))
                    {
                        Json = new xdic();
                        Json["code"] = "DNS Error!";
                        Json["err_msg"] = ex.Message.Replace("'", "");
                    }
                }
            }
            finally
            {
                try
                {
                    // Each exchange is written to its own file named after the order number and
                    // the tick count, under a folder for the current day; a failure while logging
                    // is ignored, so it never changes the payment result.
                    if (!Directory.Exists(LogFile)) Directory.CreateDirectory(LogFile);
                    LogFile = LogFile + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    File.WriteAllText(LogFile, "js:" + "\r\n" + g.xjson.to_string(js) + "\r\n\r\ndata:\r\n" + ls_str + "\r\n\r\nqs:\r\n" + ls_arg + "\r\n\r\nresult:" + "\r\n" + result, Encoding.Default);
                }
                catch { }
            }
            if (Json == null)
            {
                ForestJson.SetItem(js, "SaleMoney", total_amount);
                // A reply shorter than 10 characters is treated as no reply and raises a warning
                // that asks the user to retry.
                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                result = result.Replace("\r\n", "");
                //枚举解析报文
                Json = g.xjson.to_object(result) as xdic;
            }
            Json["Status"] = "FAIL";
            // isResultTrue is compared in lower case; when it is true, resultMsg carries a second
            // JSON text whose object replaces the outer reply.
            trade_status = ForestJson.GetItem(Json, "isResultTrue").ToLower();
            switch (trade_status)
            {
                case "true":
                    result = Json.GetString("resultMsg");
                    Json = g.xjson.to_object(result) as xdic;
                    if (Func == "cancel")
                    {
                        // A cancel the gateway accepts is given status "2", so it takes the
                        // success branch below.
                        Json["trade_status"] = "2";
                    }
                    break;
                case "false":
                default:
                    Json["trade_state"] = "ORDER_FAIL";
                    Json["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // The gateway's trade_status is compared in upper case, so the ORDER_FAIL set above
            // matches its own case.
            trade_status = Json.GetString("trade_status").ToUpper();
            switch (trade_status)
            {
                // Status "1" or none at all means the buyer has not paid yet; a query whose
                // busdate is three or more minutes old is closed as FAIL instead, e.g. busdate
                // 10:00 queried at 10:03 fails, while a query at 10:02 returns WAIT_BUYER_PAY.
                case "1":
                case "":
                    //小票没输入密码支付前支付状态。
                    trade_status = "WAIT";
                    if (Func == "query")
                    {
                        result = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(result))
                        {
                            if (DateTime.Now >= DateTime.Parse(result).AddMinutes(3))
                            {
                                trade_status = "FAIL";
                                Json["code"] = "FAIL";
                                Json["order_status"] = "FAIL";
                                Json["trade_status"] = "TRADE_CLOSED";
                                // This break leaves the switch, so the waiting values below do not
                                // overwrite the closed state.
                                break;
                            }
                        }
                    }
                    Json["code"] = "WAIT_BUYER_PAY";
                    Json["order_status"] = "TRADE_SUCCESS";
                    Json["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                // Status "2" is the only path that sets retcode "OK" and Status "00".
                case "2":
                    trade_status = "OK";
                    Json["code"] = "SUCCESS";
                    Json["Status"] = "00";
                    Json["order_status"] = "SUCCESS";
                    Json["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "3":
                case "4":
                case "5":
                case "999":
                case "ORDER_FAIL":
                    trade_status = "FAIL";
                    Json["code"] = "FAIL";
                    Json["order_status"] = "FAIL";
                    Json["order_status"] = "ORDER_FAIL";
                    Json["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    trade_status = "FAIL";
                    Json["code"] = "FAIL";
                    Json["order_status"] = "FAIL";
                    Json["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    Json["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // Message and sub_msg both take resultMsg from whichever reply object is current, and
            // retcode carries the mapped WAIT, OK or FAIL.
            ls_retcode = Json.GetString("resultMsg");
            Json["retcode"] = trade_status;
            Json["Message"] = ls_retcode;
            Json["sub_msg"] = ls_retcode;
            Json["PayMent"] = payment;
            Json["total_amount"] = total_amount;
            if (Func == "cancel")
            {
                // A successful cancel reports Status "09"; for other calls only success copies the
                // amount back as SaleMoney.
                if (trade_status == "OK")
                {
                    Json["Status"] = "09";
                    Json["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (trade_status == "OK") Json["SaleMoney"] = total_amount;
            }
            return Json;
        }

        /// <summary>
        /// 查询支付结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(g.xdic js)
        {
            // A query is sent with the order number taken from billid; Func stays "return_query"
            // when it is already set to that value, and otherwise becomes "query".
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// 撤单订单
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePayCancel(g.xdic js)
        {
            // A cancel sets both PayType and Func to "cancel" and sends billid as the order
            // number.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// 系统支付异常需要进一步重写的方法(如不需要,可直接返回ex.Message)
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public override string GetErrorReturnMessage(Exception ex)
        {
            // The text starts with a FAIL line, followed by Status 01 and the exception message.
            string ls_str = string.Empty;
            ls_str = "FAIL\n";
            ls_str += "Status:01,Message:" + ex.Message;
            return ls_str;
        }

        /// <summary>
        /// 对外部提供的执法管机统一调用接口函数
        /// </summary>
        /// <param name="ls_input"></param>
        /// <returns></returns>
        public override string ExecFunction(object ls_input)
        {
            // Hands the raw input to the inherited DllExecuteOnlinePay.
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// 生成sign校验字符串的一个函数(根据需要重构内部实现生成方式如"RSA" 和 "MD5")
        /// </summary>
        /// <param name="ls_str">待加密的原始秘钥字符串</param>
        /// <param name="as_apb_nonce"/>
        /// <param name="as_type"/>
        /// <param name="as_keepword"/>
        /// <returns></returns>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            #region  先将参与验签字符串进行md5处理,再进行非对称RSA加密,结果为base64字符串返回.
            //非对称RSA验证算法先将参与验签字符串进行md5处理,再进行算法
            byte[] array = Encoding.UTF8.GetBytes(ls_str);
            // The signed text is first reduced to the lowercase hex of its MD5 digest, e.g. 32
            // characters such as "9e107d9d...", and the UTF-8 bytes of that hex string are what
            // RSA signs.
            MD5 Md5 = new MD5CryptoServiceProvider();
            array = Md5.ComputeHash(array);
            string ret = BitConverter.ToString(array).Replace("-", "").ToLower();
            byte[] berret = Encoding.UTF8.GetBytes(ret);
            // The RSA key is built from as_apb_nonce, which OnlinePay fills with AppSecret;
            // as_type and as_keepword are not used.
            RSACryptoServiceProvider rsag = DecodePemPrivateKey(as_apb_nonce);
            SHA1 sha = new SHA1CryptoServiceProvider();
            // SignData hashes the hex bytes with SHA-1 and signs that hash with the private key,
            // and the signature bytes are returned as base64.
            byte[] databyt = rsag.SignData(berret, sha);
            // 转换为base64字符串
            string strret = Convert.ToBase64String(databyt);
            return strret;
            #endregion
        }
    }
}
