/*
 * Connects the shared n_onlinepay flow to one online-payment gateway. OnlinePay normalises the
 * incoming xdic (subject, nonce, amount, order number, organ, and a payment label taken from the
 * scan code), then picks the endpoint and field list by Func. It builds and MD5-signs a form,
 * POSTs it, and maps the gateway's state code onto the shared code, Status and trade_status
 * fields. GetOnlinePayResult and OnlinePayCancel only set PayType, Func and order_sn before
 * calling OnlinePay. Credentials come from sys_config when it is set, otherwise from the
 * merchantId, clientId and AppSecret properties. Each request and its reply are written to a dated
 * file under ResultFiles.
 */
using System;
using g;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zyoo : n_onlinepay
    {
        // 商户编号，审申请成功后获得
        internal string merchantId { get; set; }
        // 客户端ID
        internal string clientId { get; set; }
        // 商户签名密钥
        internal string AppSecret { get; set; }
        // 付款订单说明
        public string Subject { get; set; }


        public n_onlinepay_zyoo()
        {
            // InterFaceType is the label this provider registers under.
            InterFaceType = "掌优支付";
        }

        /// <summary>
        /// Changes js in place (subject, nonce, order_sn, cur_pay, organ, pay_type and several
        /// alias keys) and returns the parsed response xdic. It throws when order_sn is longer than
        /// 20 characters or merchantId is empty. It also throws when a createandpay amount is
        /// empty, non-numeric or not positive, or when the reply is shorter than 10 characters.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_input = "", ls_pwd = "", ls_result = "", ls_url = "", ls_sign = "", method = "POST";
            string ls_request_res = "", ls_request_text = "", ls_request_url = "", ls_info_order = "", ls_no = "";
            string ls_order_sn = "", ls_notify_url = "", ls_subject = "", ls_sign_type = "", ls_errmsg = "";
            string ls_PayNoNo = "", ls_username = "", ls_usersn = "", ls_func = "", ls_total = "", ls_customerip = "";
            string ls_PayMent = ForestJson.GetItem(js, "payment"), ls_errcodedes = "", ls_code = "", ls_organ = "", ls_gzh_appid = "";
            string ls_open_appid = "", ls_sum_pay = "", ls_fund_plat = "", ls_temp = "", ls_cur_pay = "", ls_saleMoney = "";

            double ld_new_total = 0;
            xdic dic = new xdic();
            xdic jo_p = new xdic(), jo_rsp = null;
            string ls_request_file = "", ls_info_status = "", ls_sub_msg = "", ls_message = "";
            DateTime ldt_start = DateTime.Now;

            // Subject is taken from the property first, then the WeiXin/subject option, then a
            // fixed default.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            // 设置交易的附加订单描述
            ForestJson.SetItem(js, "subject", ls_subject);
            // Keeps the first 32 characters of the dash-stripped GUID followed by the tick count.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            ls_sum_pay = ForestJson.GetItem(js, "SaleMoney");
            if (ls_sum_pay == string.Empty || !base_function.IsNumber(ls_sum_pay)) ls_sum_pay = ForestJson.GetItem(js, "sum_pay");

            ls_order_sn = ForestJson.GetItem(js, "order_sn");
            // The length check runs before the billid fallback, so a billid longer than 20
            // characters is not rejected here.
            if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }

            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty) ls_func = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total.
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

            // Order numbers shorter than 10 characters are replaced for payment and refund calls,
            // but kept for lookups of an existing order. With an 18-digit tick count, the first 2
            // characters of the timestamp ("20") are prefixed, giving exactly 20 characters.
            if (ls_order_sn.Length < 10 && ls_func != "query" && ls_func != "refresh" && ls_func != "cancel" && ls_func != "close")
            {
                ls_order_sn = DateTime.Now.Ticks.ToString();
                ls_temp = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = ls_temp + ls_order_sn;
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }

            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            // The default "0000" goes into js only; ls_organ itself stays empty.
            if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            ls_PayNoNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_PayNoNo != string.Empty)
            {
                // ScanPayNo needs at least two characters here, or Substring throws. A prefix not
                // listed keeps the payment value read at the start, and pay_type is set only for
                // three of the cases.
                switch (ls_PayNoNo.Substring(0, 2))
                {
                    case "28":
                        ls_PayMent = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_PayMent = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_PayMent = "翼支付";
                        break;
                    case "62":
                        ls_PayMent = "银联云闪付";
                        break;
                    case "01":
                        ls_PayMent = "数币";
                        break;
                    case "xx":
                        ls_PayMent = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }

            // The check uses the merchantId property even when sys_config supplies the credentials
            // later.
            if (ls_func.ToLower() != "shoplist")
            {
                if (merchantId== null || merchantId == string.Empty)
                    throw new ServerWarningException("未能获取AppID，不能完成支付！");
            }
            // Func selects both the allowed field list and the endpoint; any other value leaves
            // ls_input empty, so the filter below drops every field.
            switch (ls_func)
            {
                case "createandpay":
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }

                    // Parsing is safe here because IsNumber was checked just above.
                    ld_new_total = double.Parse(ls_cur_pay);
                    if (ld_new_total <= 0) throw new Exception("收银金额错误！");

                    ls_total = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_total))
                        js["Total"] = ls_total;
                    ls_input = "clientId,merchantId,totalFee,outOrderId,payCode,inputCharset,signType,orderType,notifyUrl,goodsDetail,signature";
                    ls_url = "http://api.zhangyoo.cn/order/create";
                    break;
                case "query":
                case "refresh":
                    // outOrderId 和 orderId 必须要填写其中一个
                    ls_input = "merchantId,outOrderId,orderId,inputCharset,signType,signature";
                    ls_url = "http://api.zhangyoo.cn/order/query";
                    break;
                case "cancel":
                case "close":
                    // outOrderId 和 orderId 必须要填写其中一个
                    ls_input = "merchantId,outOrderId,orderId,inputCharset,signType,signature";
                    ls_url = "http://api.zhangyoo.cn/order/close";
                    break;
                case "return":
                    // outOrderId 和 orderId 必须要填写其中一个
                    ls_input = "clientId,merchantId,outOrderId,orderId,refundOutOrderId,inputCharset,signType,refundFee,signature";
                    ls_url = "http://api.zhangyoo.cn/order/refundOrder";
                    break;
                case "return_query":
                    ls_input = "merchantId,refundOutOrderId,zyRefundOrderId,inputCharset,signType,signature";
                    ls_url = "http://api.zhangyoo.cn/order/queryRefund";
                    break;
            }
            
            // These copies under other key names go into js only; the request itself is built from
            // dic below.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];
            js["merchant_refund_sn"] = js["order_sn"];  // 退款订单号
            js["goods_tag"] = "示例商店";

            js["limit"] = 100;

            // Formatted from sum_pay, not from ls_sum_pay; for example 12.5 becomes "12.50".
            ls_saleMoney = js.GetDecimal("sum_pay").ToString("0.00");
            xdic ld_DeviseInfo = new xdic();
            // Without sys_config the properties supply the ids and secret; with it, the PartnerID,
            // appid and SecretKey entries do.
            if (sys_config == null)
            {
                ld_DeviseInfo["merchantId"] = merchantId;
                ld_DeviseInfo["clientId"] = clientId;
                ls_pwd = AppSecret;
            }
            else
            {
                ld_DeviseInfo["merchantId"] = sys_config.GetString("PartnerID");
                ld_DeviseInfo["clientId"] = sys_config["appid"];
                ls_pwd = sys_config.GetString("SecretKey");
            }

            #region 填表
            dic["merchantId"] = "";
            dic["outOrderId"] = "";
            dic["orderId"] = "";
            dic["inputCharset"] = "";
            dic["signType"] = "";
            dic["signature"] = "";


            dic["clientId"] = "";
            dic["merchantId"] = "";
            dic["outOrderId"] = "";
            dic["orderId"] = js["ScanPayNo"];
            dic["refundOutOrderId"] = "";
            dic["inputCharset"] = "";
            dic["signType"] = "";
            dic["refundFee"] = (int)(js.GetDecimal("cur_pay") * 100);
            dic["signature"] = "";


            dic["merchantId"] = "";
            dic["refundOutOrderId"] = ls_order_sn;
            dic["zyRefundOrderId"] = "";
            dic["inputCharset"] = "";
            dic["signType"] = "";
            dic["signature"] = "";

            dic["merchantId"] = "";
            dic["outOrderId"] = "";
            dic["orderId"] = "";
            dic["inputCharset"] = "";
            dic["signType"] = "";
            dic["signature"] = "";

            dic["clientId"] = ld_DeviseInfo["clientId"];// 客户端ID，必填
            dic["merchantId"] = ld_DeviseInfo["merchantId"];// 商户编号由掌优正式处分配不可更改，必填
            // The amount is sent in cents and truncated by the cast; 12.34 becomes 1234, and
            // 12.345 also becomes 1234.
            dic["totalFee"] = (int)(js.GetDecimal("cur_pay") * 100); // 支付总金额
            dic["outOrderId"] = ls_order_sn; // 商户的订单号，具有唯一性，必填
            dic["payCode"] = js["ScanPayNo"];
            dic["inputCharset"] = "utf-8"; // 字符编码，默认为 utf-8，选填
            dic["signType"] = "MD5";// 签名方式，默认为 MD5，选填
            dic["orderType"] = "";
            dic["notifyUrl"] = "";
            dic["goodsDetail"] = "";// 商品详情
            dic["signature"] = "";
            #endregion

            // Wrapping the list in commas makes the search match whole names; ",orderid," is not
            // found inside ",outorderid,".
            ls_input = "," + ls_input + ",";
            // The keys are copied first because removing entries while enumerating the dictionary
            // itself would throw.
            List<string> lks = dic.Keys.ToList();
            foreach (string kname in lks)
            {
                if (ls_input.ToLower().IndexOf("," + kname.ToLower() + ",") < 0)
                {
                    dic.Remove(kname);
                    continue;
                }
                // Empty values are dropped so they are neither signed nor sent; this also removes
                // the blank signature placeholder.
                if (dic[kname] == null || dic[kname].ToString() == string.Empty)
                {
                    dic.Remove(kname);
                    continue;
                }
            }

            // The secret is passed as GenerateSign's second parameter, which is appended to the
            // sorted query string before hashing.
            ls_sign = GenerateSign(dic, ls_pwd);
            dic["signature"] = ls_sign;
            jo_rsp = null;
            try
            {
                // 记录返回文件
                ls_info_order = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd");
                if (!Directory.Exists(ls_info_order)) Directory.CreateDirectory(ls_info_order);

                // Characters that are invalid in file names are replaced in the order number, and
                // the tick count keeps repeated calls from overwriting one file.
                ls_request_file = ls_info_order + "\\" + ToFileNamePart(ls_order_sn) + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                ldt_start = DateTime.Now;

                // 发出请求
                StringBuilder sb = new StringBuilder();
                foreach (KeyValuePair<string, object> kv in dic)
                {
                    // Values are URL-encoded for the body, while the signature was computed over
                    // the raw values.
                    sb.Append(kv.Key).Append("=").Append(n_httpobject.urlencode(kv.Value.ToString())).Append("&");
                }
                // Removes the trailing '&'.
                sb.Length--;

                ls_request_url = sb.ToString();
                ls_request_res = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_request_url, "");
            }
            catch (Exception ex)
            {
                ls_request_res = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException;
                // For createandpay only, failed name resolution, timeouts and closed connections
                // become a synthetic reply. Its "DNS Error!" state maps to ORDER_FAIL below; every
                // other error is rethrown.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve") || ex.Message.IndexOf("请求被中止: 操作超时") >= 0 || ex.Message.IndexOf("服务器关闭了") >= 0))
                {
                    jo_rsp = new xdic();
                    jo_rsp["orderState"] = "DNS Error!";
                    jo_rsp["refundState"] = "DNS Error!";
                    jo_rsp["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    jo_rsp["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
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
                    // Logging runs even when the request failed; any error while writing the file
                    // is swallowed so the payment result is unaffected.
                    File.WriteAllText(ls_request_file, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" +
                        "请求数据:\r\n" + xjson.to_string(dic) + "\r\n\r\nStart:" + ldt_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" +
                        ls_request_url + "\r\n\r\n" + ls_request_res + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {
                }
            }

            if (jo_rsp == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_sum_pay);

                // A missing reply or one under 10 characters is reported as a warning asking the
                // user to retry.
                if (ls_request_res == null || ls_request_res.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                jo_rsp = xjson.to_object(ls_request_res) as xdic;
            }

            // "01" is the default status; only the success branch changes it to "00".
            jo_rsp["Status"] = "01";
            if (ls_func == "return")
            {
                // Refunds report their outcome in refundState; every other call reports it in
                // orderState.
                ls_info_status = jo_rsp.GetString("refundState").ToUpper();
            }
            else
            {
                ls_info_status = jo_rsp.GetString("orderState").ToUpper();
            }

            // A query for an order the gateway does not know is treated as a failed order rather
            // than an unknown state.
            if (ls_func == "query" && jo_rsp.GetString("result").ToLower() == "false" && jo_rsp.GetString("message") == "订单不存在")
            {
                ls_info_status = "FAIL";
            }

            // The comparison is on the upper-cased state, so the synthetic "DNS Error!" arrives as
            // "DNS ERROR!". The listed codes map to ORDER_FAIL, OK or WAIT, and anything else maps
            // to FAIL.
            switch (ls_info_status)
            {
                case "FAIL":
                case "4":
                case "13":
                case "16":
                case "DNS ERROR!":
                    ls_info_status = "ORDER_FAIL";
                    jo_rsp["code"] = "ORDER_FAIL";
                    jo_rsp["order_status"] = jo_rsp["trade_status"] = "ORDER_FAIL";
                    break;
                case "7":
                case "10":
                    ls_info_status = "OK";
                    jo_rsp["code"] = "SUCCESS";
                    jo_rsp["Status"] = "00";
                    jo_rsp["order_status"] = "SUCCESS";
                    jo_rsp["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "1":
                case "9":
                case "15":
                    ls_info_status = "WAIT";
                    jo_rsp["result_message"] = jo_rsp["rspMsg"] = "正在等待用户输入密码！";
                    jo_rsp["code"] = "WAIT_BUYER_PAY"; // 创建订单提交正常后，正在等待用户输入密码
                    jo_rsp["order_status"] = "TRADE_SUCCESS";
                    jo_rsp["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                default:
                    ls_info_status = "FAIL";
                    jo_rsp["code"] = "FAIL";
                    // An unrecognised state after createandpay is reported as a failed order; for
                    // other calls it is a plain FAIL.
                    jo_rsp["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    jo_rsp["trade_status"] = "ORDER_FAIL";//状态不确定
                    break;
            }

            jo_rsp["retcode"] = ls_info_status;
            ls_message = jo_rsp.GetString("message");
            jo_rsp["Message"] = ls_message;
            jo_rsp["sub_msg"] = ls_message;
            jo_rsp["PayMent"] = ls_PayMent;
            jo_rsp["SaleMoney"] = ls_saleMoney;
            jo_rsp["total_amount"] = ls_saleMoney;
            // A successful cancel or close is reported with Status "09" instead of "00".
            if (ls_func == "cancel" || ls_func == "close")
            {
                if (ls_info_status == "OK")
                {
                    jo_rsp["Status"] = "09";
                    jo_rsp["Message"] = "订单已取消!";
                }
            }
            return jo_rsp;
        }

        /// <summary>
        /// On Windows, for example, "A/B:1" becomes "A_B_1".
        /// </summary>
        private static string ToFileNamePart(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Removes signature from rq, which is the caller's dictionary, and then joins the
        /// remaining entries as key=value sorted by key. The second argument is appended before
        /// taking the MD5. For {b=2, a=1} the hashed text is "a=1&amp;b=2" followed by the secret.
        /// </summary>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string ls_input = string.Empty;
            StringBuilder sb = new StringBuilder();
            string ls_md5 = string.Empty;

            // 先删除签名，再设置签名
            rq.Remove("signature");
            IOrderedEnumerable<KeyValuePair<string, object>> sd = from entry in rq orderby entry.Key select entry;
            foreach (KeyValuePair<string, object> row in sd)
            {
                sb.Append((row.Key + "=" + row.Value.ToString()) + "&");
            }
            sb.Length--;
            ls_input = sb.ToString();

            ls_md5 = xapi.md5(ls_input + pfxFile);
            return ls_md5;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rs = OnlinePay(js);
            return rs;
        }

        /// <summary>
        /// Cancels the order identified by billid through the close endpoint.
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
        /// Produces two lines, "FAIL" and then "Status:01,Message:" followed by the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string rs = string.Empty;
            rs = "FAIL\n";
            rs += "Status:01,Message:" + ex.Message;
            return rs;
        }

        /// <summary>
        /// Hands the input to DllExecuteOnlinePay unchanged and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
