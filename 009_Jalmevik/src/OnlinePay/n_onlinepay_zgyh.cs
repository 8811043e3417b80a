/*
 * Connects the POS online-pay framework to a remote payment gateway. OnlinePay turns the incoming
 * xdic into a signed request for one gateway endpoint, posts it, writes the exchange to a daily
 * log file, and maps the reply onto the framework's Status, order_status, trade_status and retcode
 * values. GetOnlinePayResult and OnlinePayCancel only set Func, PayType and order_sn, then reuse
 * OnlinePay. Authen fills the static mchntNo, apiKey, keyIdx and publicKey, which every instance
 * shares. OnlinePay calls Authen on first use while apiKey is empty, and GenerateSign and the
 * authCode encryption then depend on those values.
 */
using g;
using Velvovio;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zgyh : Jalmevik.OnlinePay.n_onlinepay
    {
        //测试
        static string Url = "http://test2.zgbank.com.cn:18909";
        private static string __key = null;
        private static RSACryptoServiceProvider privateKey1 = null;
        internal static string mchntNo { get; set; }//商户编号
        internal static string keyIdx { get; set; }//服务器密钥
        internal static string apiKey { get; set; }//商户密钥
        /// <summary>
        /// Filled by Authen from the gateway's reply and passed to RSAEncrypt when building
        /// authCode.
        /// </summary>
        internal static string publicKey { get; set; }
        public static string Subject { get; set; }

        public override object OnlinePay(xdic js)
        {
            string ls_url = string.Empty;
            string ls_fields = string.Empty;
            string ls_signa = string.Empty;
            string ls_path = string.Empty;
            string ls_sign = string.Empty;
            string ls_method = "POST";
            string ls_gettype = string.Empty;
            string ls_subject = string.Empty;
            string ls_code = string.Empty;
            string ls_signadata = string.Empty;
            string ls_orderno = string.Empty;
            string ls_data = string.Empty;
            string ls_re = string.Empty;
            string ls_message = string.Empty;
            string ls_cur = string.Empty;
            string ls_str = string.Empty;
            string ls_p12 = string.Empty;
            string ls_pfxpwd = string.Empty;
            string ls_signtype = string.Empty;
            string ls_formatXml = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_out_refund_no = string.Empty;
            string ls_err_code = string.Empty;
            string ls_err_msg = string.Empty;
            string ls_time_end = string.Empty;
            string ls_org = string.Empty;
            string ls_scanpayno = string.Empty;
            string ls_paytype = string.Empty;
            string ls_bankcardType = string.Empty;
            string ls_pubfunc_name = string.Empty;
            string ls_pubfunc_method = string.Empty;
            string ls_DownLoadFlag = string.Empty;
            double ldbl_total = 0;
            string ls_fee_type = string.Empty;
            string ls_buyer_logon_id = string.Empty;
            string ls_buyer_id = string.Empty;
            string ls_mch_id = string.Empty;
            string ls_total_fee = string.Empty;
            string ls_auth_code = string.Empty;
            string ls_cancel_flag = string.Empty;

            // A null or empty Subject falls back to the fixed default text, so subject is never
            // empty.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";

            // apiKey is static, so only the first call in the process (or a call after a failed
            // fetch) goes to Authen; a false result stops the payment with a warning before
            // anything is sent.
            if (apiKey == null || apiKey == string.Empty)
            {
                if (!Authen()) throw new ServerWarningException("支付密钥获取失败");
            }
            js.SetItem("subject", ls_subject);
            // Joins the hyphen-free GUID with the current tick count and cuts the result to 32
            // characters. When the GUID part is already 32 characters long, the tick suffix is cut
            // away entirely.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            #region  进行必要的数据转换处理
            //为总收银数赋值
            ls_cur = ForestJson.GetItem(js, "SaleMoney");
            // ls_cur keeps the sale amount so it can be written back to SaleMoney and copied into
            // total_amount after a successful reply.
            if (ls_cur == string.Empty || !base_function.IsNumber(ls_cur))
                ls_cur = ForestJson.GetItem(js, "sum_pay");

            //获取外部订单号
            ls_orderno = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked only on order_sn; a billid used as the fallback
            // below is not length-checked.
            if (ls_orderno.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_orderno == string.Empty)
            {
                //获取zpay用于统计的订单号
                ls_orderno = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_orderno;
            }

            //为操作类型付初值
            ls_signtype = ForestJson.GetItem(js, "Func");
            if (ls_signtype == string.Empty) ls_signtype = ForestJson.GetItem(js, "PayType");
            // The amount to charge comes from the first non-empty of cur_pay, total_fee,
            // SaleMoney, pay_total and Total, in that order.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];//当前应收
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];//当前应收
                }
            }

            //生成外部订单号
            if (ls_orderno.Length < 10 && ls_signtype == "createandpay")
            {
                ls_out_trade_no = System.DateTime.Now.Ticks.ToString();
                // Builds a 20-character order number by prefixing the tick string with just enough
                // leading timestamp characters. For example, an 18-digit tick count keeps 2
                // timestamp characters, giving 2 + 18 = 20.
                ls_orderno = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length) + ls_out_trade_no;
                ForestJson.SetItem(js, "order_sn", ls_orderno);
            }

            //初始化单位代码
            ls_org = ForestJson.GetItem(js, "organ");
            // Organ resolution order is the request, then the Main/Organ option, then "0000". The
            // last check tests the local variable, so an empty option value also ends in "0000".
            if (ls_org == string.Empty && Options != null)
            {
                ls_org = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_org);
            }
            if (ls_org == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            //确定支付类型
            ls_scanpayno = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_scanpayno != string.Empty)
            {
                // The first two characters of the scanned code choose the display name and, for
                // some prefixes, bankType. A code shorter than two characters makes Substring
                // throw. An unlisted prefix leaves both unset.
                switch (ls_scanpayno.Substring(0, 2))
                {
                    case "28":
                        ls_paytype = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_paytype = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        ls_paytype = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        ls_paytype = "银联云闪付";
                        break;
                    case "01":
                        ls_paytype = "数币";
                        break;
                    case "JD":
                        ls_paytype = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        ls_paytype = "百度";
                        js["bankType"] = "3";
                        break;
                }
            }
            #endregion

            #region 判断调用对应接口

            // Func (or PayType) picks the whitelist of fields to send and the endpoint path. With
            // any other value both stay empty and the signing step below ends up with no fields.
            switch (ls_signtype)
            {
                case "createandpay"://条码扫描下单并支付
                    ls_paytype = ForestJson.GetItem(js, "cur_pay");
                    if (ls_paytype == string.Empty || !base_function.IsNumber(ls_paytype))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    // Only createandpay rejects a missing, non-numeric or non-positive amount;
                    // cancel and return leave ldbl_total at 0 when cur_pay is not numeric.
                    ldbl_total = double.Parse(ls_paytype);
                    if (ldbl_total <= 0)
                        throw new Exception("收银金额错误！");

                    // Total is overwritten with the amount actually charged.
                    ls_paytype = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_paytype))
                        js["Total"] = ls_paytype;

                    ls_fields = "mchntNo,authCode,transAmt,orderSrc,outOrderNo,businessNo,terminalId,keyIdx,sign";
                    ls_pubfunc_method = "/zpayapsp/api/encrypt/trans/unified";
                    break;

                case "query":
                case "return_query":
                    //orderNo	系统流水号	String(20)	O
                    //outOrderNo	商户订单号	String(20)	M
                    ls_fields = "mchntNo,orderNo,outOrderNo,keyIdx,sign";
                    ls_pubfunc_method = "/zpayapsp/api/rans/query";
                    break;

                case "cancel"://取消
                    if (base_function.IsNumber(ForestJson.GetItem(js, "cur_pay")))
                        ldbl_total = double.Parse(ForestJson.GetItem(js, "cur_pay"));
                    ls_fields = "mchntNo,orderNo,refundAmt,keyIdx,sign";
                    ls_pubfunc_method = "/zpayapsp/api/trans/refund";
                    break;

                case "return":
                    if (base_function.IsNumber(ForestJson.GetItem(js, "cur_pay")))
                        ldbl_total = double.Parse(ForestJson.GetItem(js, "cur_pay"));
                    ls_fields = "mchntNo,orderNo,refundAmt,keyIdx,sign";
                    ls_pubfunc_method = "/zpayapsp/api/trans/refund";
                    break;
            }

            #endregion

            #region 生成带签名的请求

            // js_new is filled with every field any endpoint might need. The loop below then drops
            // each key that is empty or not in ls_fields, so each request carries only its own
            // whitelist.
            xdic js_new = new xdic();
            js_new["mchntNo"] = mchntNo;
            js_new["authCode"] = RSAEncrypt(js.GetString("ScanPayNo"), publicKey, false);
            // Amounts go out as integer cents. Math.Round is needed because 4.35 * 100 is
            // 434.99999999999994 as a double; a plain int cast would send 434 instead of 435.
            js_new["transAmt"] = (int)Math.Round(ldbl_total * 100);
            js_new["orderSrc"] = 7;
            js_new["outOrderNo"] = ls_orderno;
            // A refund names the paid order by the bank's number, which the POS passes as ScanPayNo.
            js_new["orderNo"] = ls_signtype == "return" ? js["ScanPayNo"] : null;
            js_new["businessNo"] = "";
            js_new["terminalId"] = js["posid"];
            js_new["keyIdx"] = keyIdx;
            js_new["refundAmt"] = (int)Math.Round(ldbl_total * 100);

            // The keys are copied into a list first so entries can be removed from the dictionary
            // inside the loop. Sorting fixes the field order of the signed string, e.g. authCode,
            // keyIdx, mchntNo, orderSrc, outOrderNo, terminalId, transAmt for createandpay.
            var keys = new List<string>(((Dictionary<string, object>)js_new).Keys);
            keys.Sort();

            ls_data = string.Empty;
            ls_str = string.Empty;
            foreach (string i in keys)
            {
                // Wrapping both sides in commas and lowercasing makes this a whole-name match, so
                // "orderNo" is not found inside "outOrderNo". businessNo, being empty, is always
                // dropped here.
                if (js_new[i] == null || js_new[i].ToString() == string.Empty || ("," + ls_fields + ",").ToLower().IndexOf("," + i.ToLower() + ",") < 0)
                {
                    ((Dictionary<string, object>)js_new).Remove(i);
                }
                else
                {
                    // sign is kept in the dictionary but left out of the string it is computed
                    // from.
                    if (i == "sign")
                        continue;
                    if (i == "goods_detail")
                    {
                        // A goods_detail value is written as JSON rather than through ToString.
                        ls_data += i + "=" + xjson.to_string(js_new[i]) + "&";
                    }
                    else
                    {
                        ls_data += i + "=" + js_new[i].ToString() + "&";
                    }
                }
            }
            // Drops the trailing '&'. If every key was removed, ls_data is empty and this
            // Substring throws.
            ls_data = ls_data.Substring(0, ls_data.Length - 1);
            // apiKey serves as the HMAC key; GenerateSign also appends it to the data as "&key=".
            ls_sign = GenerateSign(ls_data, apiKey, "", "");
            js_new["sign"] = ls_sign;
            
            //为记录建立路径
            ls_path = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            if (!Directory.Exists(ls_path))
                Directory.CreateDirectory(ls_path);
            //以上完成了生成签名的数据封包
            ls_data = "params=" + n_httpobject.urlencode(xjson.to_string(js_new));

            #endregion

            #region 处理提交并返回结果
            //进行提交并返回结果
            xdic js_ex = null;
            try
            {
                ls_url = Url + ls_pubfunc_method;
                // Each exchange gets its own file in the day's folder, named by order number and
                // tick count, so repeated calls for one order do not overwrite each other.
                ls_path = ls_path + ls_orderno + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                ls_re = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_data);
                try
                {
                    // Failures while writing the log are swallowed so they cannot hide a reply
                    // that was already received.
                    File.WriteAllText(ls_path, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_data + "\r\n\r\n" + ls_re, Encoding.Default);
                }
                catch { }
            }
            catch (Exception ex)
            {
                try
                {
                    File.WriteAllText(ls_path, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_data + "\r\n\r\n" + ls_re + "\r\n\r\n\r\n" + ex.Message + "\r\n\r\n\r\n" + ex.StackTrace, Encoding.Default);
                }
                catch { }
                // Only a DNS failure on createandpay is turned into a synthetic reply. Its code is
                // not "0", so it ends as FAIL instead of throwing. Every other error is logged
                // with its stack trace and rethrown.
                if (ls_signtype == "createandpay" && (ex.Message.IndexOf("未能解析此远程名称") >= 0 || ex.Message.IndexOf("The remote name could not be resolve") >= 0))
                {
                    js_ex = new xdic();
                    js_ex["code"] = "DNS Error!";
                    js_ex["status"] = "DNSERROR";
                    js_ex["err_msg"] = ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            // SaleMoney is written back only when the gateway actually replied.
            if (js_ex == null)
                js.SetItem("SaleMoney", ls_cur);
            
            if (js_ex != null)
                js_new = js_ex as xdic;
            else
                js_new = xjson.to_object(ls_re) as xdic;
            #region 以下处理输出
            // Two levels are checked. A top-level code of "0" means the call succeeded, and
            // data.status then gives the order state. Any other code is a failure, and data is not
            // read at all.
            var code = js_new.GetString("code"); ;
            // "01" is the default failure status; only success paths change it to "00" (or to "09"
            // for a cancel, below).
            js_new["Status"] = "01";

            switch (code)
            {
                case "0":	
                    code = "OK";
                    js_new["Status"] = "00";
                    js_new["order_status"] = "SUCCESS";
                    js_new["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    code = "FAIL";
                    js_new["order_status"] = ls_signtype == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    js_new["trade_status"] = "ORDER_FAIL";
                    break;
            }

            if (code == "OK")
            {
                // A reply with code "0" but no data object makes js_data null, and the next line
                // throws.
                xdic js_data = js_new["data"] as xdic;
                code = js_data.GetString("status");
                switch (code)
                {
                    case "":
                        // An empty status on createandpay counts as paid when the reply carries a
                        // positive transAmt; otherwise the order is treated as still waiting for
                        // the buyer.
                        if (ls_signtype == "createandpay" && js_data.GetDecimal("transAmt") > 0)
                        {
                            code = "OK";
                            js_new["Status"] = "00";
                            js_new["order_status"] = "SUCCESS";
                            js_new["trade_status"] = "TRADE_SUCCESS";
                            js_new["total_amount"] = ls_cur;
                            js_new["SaleMoney"] = ls_cur;
                        }
                        else
                        {
                            code = "WAIT";
                            js_new["order_status"] = "TRADE_SUCCESS";
                            js_new["trade_status"] = "WAIT_BUYER_PAY";
                        }
                        break;
                    // Statuses 1 and 6 map to WAIT, 2 to paid, and 3, 4, 5 and 7 to a closed
                    // order. Any other value ends as FAIL, and sub_msg then repeats err_msg.
                    case "1":
                    case "6":
                        code = "WAIT";
                        js_new["code"] = "WAIT_BUYER_PAY";
                        js_new["order_status"] = "TRADE_SUCCESS";
                        js_new["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "2":
                        code = "OK";
                        js_new["Status"] = "00";
                        js_new["order_status"] = "SUCCESS";
                        js_new["trade_status"] = "TRADE_SUCCESS";
                        js_new["total_amount"] = ls_cur;
                        js_new["SaleMoney"] = ls_cur;
                        break;
                    case "3":
                    case "4":
                    case "5":
                    case "7":
                        code = "FAIL";
                        js_new["code"] = "FAIL";
                        js_new["order_status"] = "FAIL";
                        js_new["order_status"] = "ORDER_FAIL";
                        js_new["trade_status"] = "TRADE_CLOSED";
                        js_new["result_message"] = "订单已撤销";
                        break;
                    default:
                        code = "FAIL";
                        js_new["order_status"] = ls_signtype == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        js_new["trade_status"] = "ORDER_FAIL";
                        js_new["sub_msg"] = js_new["err_msg"];
                        break;
                }
            }
            #endregion
            // retcode ends as one of OK, WAIT or FAIL and is the value callers compare.
            js_new["retcode"] = code;

            // Message carries the gateway's err_msg, which is empty on success unless the cancel
            // branch below replaces it.
            ls_message = js_new.GetString("err_msg");
            js_new["Message"] = ls_message;

            // A successful cancel reports Status "09" instead of "00"; every other successful
            // operation gets SaleMoney from ls_cur.
            if (ls_signtype == "cancel")
            {
                if (code == "OK")
                {
                    js_new["Status"] = "09";
                    js_new["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (code == "OK")
                    js_new["SaleMoney"] = ls_cur;
            }

            #endregion
            return js_new;
        }
        public override object GetOnlinePayResult(xdic js)
        {
            // OnlinePay reads Func before PayType, so Func decides the endpoint. return_query is
            // kept, and every other value becomes query.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // The query and cancel paths use billid as the order number; OnlinePay still rejects
            // one longer than 20 characters.
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var re = OnlinePay(js);
            return re;
        }
        public override object OnlinePayCancel(xdic js)
        {
            // Routes through the refund endpoint with refundAmt taken from cur_pay.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var re = OnlinePay(js);
            return re;
        }
        //--End

        public override string GetErrorReturnMessage(Exception ex)
        {
            // Produces a "FAIL" line followed by "Status:01,Message:" and the exception text,
            // matching the failure Status that OnlinePay uses.
            string ls_return = string.Empty;
            ls_return = "FAIL\n";
            ls_return += "Status:01,Message:" + ex.Message;
            return ls_return;
        }

        //签名
        public override string GenerateSign(string ls_data, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string signStr = string.Empty;
            // The second argument is used twice: appended to the data as "&key=<value>" and, as
            // UTF-8 bytes, as the HMAC-SHA256 key. The 32-byte hash is returned as Base64, which
            // is always 44 characters.
            ls_data = ls_data + "&key=" + pfxFile;
            var encoding = new UTF8Encoding();
            byte[] key = encoding.GetBytes(pfxFile);
            byte[] bytes = encoding.GetBytes(ls_data);
            using (var hmacsha256 = new HMACSHA256(key))
            {
                byte[] hash = hmacsha256.ComputeHash(bytes);
                signStr = Convert.ToBase64String(hash);
            }
            return signStr;
        }
        public override bool Authen()
        {
            string ls_url = string.Empty;
            string ls_re = string.Empty;
            string ls_data = string.Empty;

            // A missing or empty PartnerID setting falls back to the literal "MERCHANT_NO".
            mchntNo = sys_config?.GetString("PartnerID") is string no && no != string.Empty ? no : "MERCHANT_NO";
            //使用商户和密钥获得当前商户的apikey密钥等信息
            ls_url = Url + "/zpayapsp/api/apikey/get";
            // The key request is unsigned and sends only mchntNo, since no apiKey exists yet to
            // sign with.
            xdic prm = new xdic(new object[] { "mchntNo", mchntNo });
            ls_data = "params=" + n_httpobject.urlencode(xjson.to_string(prm));
            ls_re = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_data);
            xdic js = xjson.to_object(ls_re) as xdic;
            // Any nonzero code returns false and leaves the static keys unchanged. OnlinePay then
            // throws its key-fetch warning.
            if (js.GetInt32("code") != 0)
                return false;
            xdic js_data = js["data"] as xdic;
            // These static values are shared by every instance and stay in place for later calls
            // until apiKey is empty again.
            apiKey = js_data.GetString("apiKey");
            keyIdx = js_data.GetString("keyIdx");
            publicKey = js_data.GetString("publicKey");
            return true;
        }
    }
}
