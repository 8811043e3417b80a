/*
 * Builds signed JSON requests to a payment gateway for scanned-code payment, payment query, close,
 * refund, refund query and terminal registration, posts them, and turns the reply into the status
 * fields the caller reads. OnlinePay does all the work. It fills missing values in the input
 * dictionary js, picks the operation, builds a parameter set from sys_config, and keeps only the
 * fields listed for that operation. It then signs them with GenerateSign, posts them and tries to
 * log the exchange to a dated file. GetOnlinePayResult and OnlinePayCancel only set Func, PayType
 * and order_sn before calling OnlinePay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// The instance carries no per-call data except terminal_id, which OnlinePay may assign when
    /// registration is needed.
    /// </summary>
    public class n_onlinepay_wlk : n_onlinepay
    {
        /// <summary>
        /// Sent as sign_type on every request; GenerateSign computes an MD5 digest to match.
        /// </summary>
        private const string SIGN_TYPE_MD5 = "MD5";
        /// <summary>
        /// OnlinePay appends the per-operation path chosen in its switch to this base.
        /// </summary>
        private const string GATEWAY_URL = "https://up.chinanums.com/";

        internal string bank_mer_no { get; set; }   //商户号
        internal string bank_shop_no { get; set; }  //商户门店号(合作伙伴提供)
        internal string isv_no { get; set; }        //机构编码
        internal string bank_code { get; set; }     //银行代码(9093)
        internal string device_no { get; set; }     //设备号
        internal string bank_org_no { get; set; }   //银联机构号,如上海为89350001
        /// <summary>
        /// When there is no sys_config and this is empty, OnlinePay sets it to the organ code
        /// left-padded with zeros to 8 characters and turns the call into a terminal registration.
        /// </summary>
        internal string terminal_id { get; set; }   //终端号
        internal static string terminal_info { get; set; }
        internal string AppSecret { get; set; }     //密钥

        /// <summary>
        /// First choice for the order subject. When null or empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed text.
        /// </summary>
        public string Subject { get; set; }          //body

        public n_onlinepay_wlk() { InterFaceType = "网联客支付"; }
        /// <summary>
        /// Func, or PayType when Func is empty, selects the operation. Missing terminal
        /// configuration overrides it with RegisterDevice. The returned dictionary is the parsed
        /// gateway reply with Status, code, order_status, trade_status, retcode, Message, PayMent
        /// and SaleMoney added.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_temp = string.Empty;

            string ls_channel = string.Empty;
            string ls_result = string.Empty;

            string ls_out_trade_no = string.Empty;

            string ls_requestUrl = string.Empty,
                ls_method = "POST";
            string ls_out_request = string.Empty;
            string ls_subject = string.Empty;      //
            string ls_seller_id = string.Empty;
            string ls_return_code = string.Empty;

            string ls_order_status = string.Empty;   //执行成功后返回状态码
            string ls_refund_status = string.Empty;  //退款成功后返回状态码
            string ls_Func = string.Empty;

            string ls_SaleMoney = string.Empty;
            string ls_sum_pay = string.Empty;
            double ldb_total = 0;

            string ls_PayMent = string.Empty,       //显示的付款方式
                ls_payment_sn = string.Empty,
                ls_amount = "0",
                ls_terminal_id = string.Empty,
                ls_organ = string.Empty;
           
            //原样返回
            string ls_pay_sn = string.Empty, ls_sale_sn = string.Empty;
            string ls_return_msg = string.Empty;
            string ls_error = string.Empty;

            //写入日志的信息
            string ls_request = string.Empty, ls_result_file = string.Empty;
            string ls_log = string.Empty;

            string ls_nonce_str = string.Empty;

            var ld_start = DateTime.Now;

            string ls_url = string.Empty;

            ls_PayMent = js.GetItem("payment");

            xdic rqSign = new xdic();
            xdic rq = new xdic();

            ls_result = string.Empty;

            ls_subject = Subject ?? string.Empty;
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            js.SetItem("subject", ls_subject);

            // The value is cut to its first 32 characters. This js entry is only logged; the
            // request carries its own nonce from xapi.nonce.
            js.SetItem("nonce_str", (Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // A missing or non-numeric SaleMoney is replaced by sum_pay here and written back into
            // js after the call.
            ls_SaleMoney = js.GetItem("SaleMoney");
            if (ls_SaleMoney == string.Empty || !Forest.base_function.IsNumber(ls_SaleMoney))
                ls_SaleMoney = js.GetItem("sum_pay");

            ls_sale_sn = js.GetItem("order_sn");
            // Only a caller-supplied order_sn is limited to 20 characters. The number generated
            // below for short ones is exactly 20.
            if (ls_sale_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_sale_sn == string.Empty)
            {
                ls_sale_sn = js.GetItem("billid");
                js["order_sn"] = ls_sale_sn;
            }

            ls_Func = js.GetItem("Func");
            if (ls_Func == string.Empty)
                ls_Func = js.GetItem("PayType");

            // The first non-empty value among total_fee, SaleMoney, pay_total and Total becomes
            // cur_pay, the amount that is charged.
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

            // When paying, short order numbers are replaced by a 20-character timestamp-based
            // number: ticks are 18 digits, so the first 2 digits of the yyyyMMdd... time are
            // prepended, giving 20.
            if (ls_sale_sn.Length < 10 && ls_Func == "createandpay")
            {
                ls_sale_sn = DateTime.Now.Ticks.ToString();
                // Takes 20 minus the tick-string length characters from the front of the
                // timestamp, so with 18 tick digits 2 are prepended and the total is always 20.
                ls_temp = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_sale_sn.Length);
                ls_sale_sn = ls_temp + ls_sale_sn;
                js.SetItem("order_sn", ls_sale_sn);
            }


            // The organ code comes from js, then from the Main/Organ option, and finally the
            // literal 0000.
            ls_organ = js.GetItem("organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ") ?? string.Empty;
                js.SetItem("organ", ls_organ);
            }
            if (ls_organ == string.Empty) js.SetItem("organ", "0000");

            // The first two digits of the scanned code pick the payment source. 10 to 15 give
            // pay_type 0, 28 gives 1, 62 gives 4, 01 gives 6, and anything else falls back to 0.
            ls_payment_sn = js.GetItem("ScanPayNo");
            if (ls_payment_sn != string.Empty)
            {
                switch (ls_payment_sn.Substring(0, 2))
                {
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_PayMent = "微信";
                        js["pay_type"] = "0";
                        break;
                    case "28":
                        ls_PayMent = "支付宝";
                        js["pay_type"] = "1";
                        break;
                    case "62":      //银联卡
                        ls_PayMent = "银联云闪付";
                        js["pay_type"] = "4";
                        break;
                    case "01":
                        ls_PayMent = "数币";
                        js["pay_type"] = "6";
                        break;
                    default:
                        ls_PayMent = "微信";
                        js["pay_type"] = "0";
                        break;
                }
            }

            // An unregistered terminal registers first, whatever was requested. That is the case
            // with no sys_config and no terminal_id, or with a sys_config whose lrc (terminal id)
            // is empty.
            if (sys_config == null && (terminal_id == null || terminal_id == string.Empty))
            {
                terminal_id = organ.PadLeft(8, '0');
                ls_Func = "RegisterDevice";
            }
            else if (sys_config != null && sys_config.GetString("lrc") == string.Empty)
            {
                ls_Func = "RegisterDevice";
            }

            // Each case sets ls_requestUrl, a comma-separated whitelist of the field names this
            // operation sends, and ls_url, the path. An unlisted Func leaves both empty.
            switch (ls_Func)
            {
                case "createandpay":
                    ls_temp = js.GetItem("cur_pay");
                    // A payment needs a numeric cur_pay above zero. An empty value, text, 0 or a
                    // negative amount throws before any request is sent.
                    if (ls_temp == string.Empty || !Forest.base_function.IsNumber(ls_temp))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }

                    ldb_total = double.Parse(ls_temp);
                    if (ldb_total <= 0)
                        throw new Exception("收银金额错误！");

                    ls_temp = js.GetItem("cur_pay");
                    if (Forest.base_function.IsNumber(ls_temp)) js["Total"] = ls_temp;

                    ls_requestUrl = "isv_no,bank_code,bank_mer_no,bank_shop_no,plat_pts_no,mer_order_no,amount,pay_source,auth_code,notify_url,bank_org_no,device_no,casher_id,subject,time_expire,order_desc,nonce_str,app_id,sign_type,sign,terminal_info";
                    ls_url = "/openpayapi/v2.0/openMicroPay";
                    break;
                case "query":   //查询支付结果
                case "refresh":   //查询支付结果
                    ls_requestUrl= "isv_no,bank_code,bank_mer_no,bank_shop_no,mer_order_no,nonce_str,sign_type,sign";
                    ls_url = "/openpayapi/v2.0/openQuery";
                    break;
                case "cancel":  //关闭交易
                case "close":  //关闭交易
                    ls_requestUrl = "isv_no,mer_order_no,nonce_str,sign_type,sign";
                    ls_url = "/openpayapi/v1.0/close";
                    break;
                case "return":   //退货
                    ls_requestUrl = "isv_no,bank_code,bank_mer_no,bank_shop_no,mer_order_no,source_order_no,mer_refund_no,amount,refund_code,refund_desc,nonce_str,sign_type,sign";
                    ls_url = "/openpayapi/v2.0/openRefund";
                    break;
                case "return_query":   //退货查询
                    ls_requestUrl = "isv_no,bank_code,bank_mer_no,bank_shop_no,mer_refund_no,nonce_str,sign_type,sign";
                    ls_url = "/openpayapi/v2.0/openRefundQuery";
                    break;
                case "RegisterDevice":
                    ls_requestUrl = "isv_no,bank_mer_no,bank_shop_no,manufacturer,operation_id,device_no,terminal_id,address,terminal_type,bank_org_no,nonce_str,sign_type,sign";
                    ls_url = "/openpayapi/v1.0/terminalInfo/acquire";
                    break;
            }

            // These aliases only copy values into js, which is written in full to the log file.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];
            js["merchant_refund_sn"] = js["order_sn"];
            js["goods_tag"] = "Contoso";
            js["limit"] = 100;

            // Formatted with two decimals, for example 12.5 becomes "12.50"; it is returned as
            // both SaleMoney and total_amount.
            ls_sum_pay = js.GetDecimal("sum_pay").ToString("0.00");

            //银联配置参数
            xdic unionConfig = new xdic();

            // The stored configuration keeps the gateway fields under other column names, for
            // example PartnerID holds the merchant number and lrc the terminal id. The AppSecrect
            // key is read back with the same spelling when signing.
            if (sys_config != null)
            {
                unionConfig["bank_mer_no"] = sys_config["PartnerID"];
                unionConfig["AppSecrect"] = sys_config["SecretKey"];
                unionConfig["bank_shop_no"] = sys_config["appid"];
                unionConfig["isv_no"] = sys_config["AgentID"];
                unionConfig["bank_code"] = sys_config["OpenID"];
                unionConfig["device_no"] = sys_config["LogID"];
                unionConfig["bank_org_no"] = sys_config["LogPass"];
                unionConfig["AddressInfo"] = sys_config["parm"];
                unionConfig["terminal_id"] = sys_config["lrc"];
            }

            rqSign["isv_no"] = "";
            rqSign["bank_code"] = "";
            rqSign["bank_mer_no"] = "";
            rqSign["bank_shop_no"] = "";
            rqSign["mer_order_no"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";

            rqSign["isv_no"] = "";
            rqSign["mer_order_no"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";

            rqSign["isv_no"] = "";
            rqSign["bank_code"] = "";
            rqSign["bank_mer_no"] = "";
            rqSign["bank_shop_no"] = "";
            rqSign["mer_order_no"] = "";
            rqSign["source_order_no"] = "";
            rqSign["mer_refund_no"] = "";
            rqSign["amount"] = "";
            rqSign["refund_code"] = "";
            rqSign["refund_desc"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";


            rqSign["isv_no"] = "";
            rqSign["bank_code"] = "";
            rqSign["bank_mer_no"] = "";
            rqSign["bank_shop_no"] = "";
            rqSign["mer_refund_no"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";

            rqSign["isv_no"] = "";
            rqSign["mer_order_no"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";

            //终端信息采集
            rqSign["isv_no"] = unionConfig["isv_no"];
            rqSign["bank_mer_no"] = "";
            rqSign["bank_shop_no"] = "";
            rqSign["manufacturer"] = "Contoso Co., Ltd.";
            rqSign["operation_id"] = "00";
            rqSign["device_no"] = ls_Func == "RegisterDevice" ? organ.PadLeft(8, '0') : "";
            rqSign["terminal_id"] = ls_Func == "RegisterDevice" ? organ.PadLeft(8, '0') : unionConfig["terminal_info"];
            rqSign["address"] = unionConfig["AddressInfo"];
            rqSign["terminal_type"] = "11";
            rqSign["bank_org_no"] = "";
            rqSign["nonce_str"] = "";
            rqSign["sign_type"] = "";
            rqSign["sign"] = "";

            //退款信息
            rqSign["mer_refund_no"] = ls_sale_sn;
            rqSign["refund_code"] = "1";                //退货原因:1无条件退款 2无效卡片 3超时交易 4系统故障 5重复交易 6其他
            rqSign["refund_desc"] = "无条件退款";       //退款描述

            //退款原交易流水号
            rqSign["source_order_no"] = js["ScanPayNo"];


            // The merchant identity from the configuration is set last, so it is what gets sent
            // and signed.
            rqSign["isv_no"] = unionConfig["isv_no"];
            rqSign["bank_code"] = unionConfig["bank_code"];
            rqSign["bank_mer_no"] = unionConfig["bank_mer_no"];
            rqSign["bank_shop_no"] = unionConfig["bank_shop_no"];

            rqSign["plat_pts_no"] = "";
            // A refund sends no mer_order_no: the empty value is dropped by the filter below.
            rqSign["mer_order_no"] = ls_Func == "return" ? "" : ls_sale_sn;
            // The amount is converted to whole cents and truncated, for example 12.345 gives 1234.
            rqSign["amount"] = (int)(js.GetDecimal("cur_pay") * 100);
            rqSign["pay_source"] = js["pay_type"];
            rqSign["auth_code"] = js["ScanPayNo"];
            rqSign["notify_url"] = "http://www.contoso.example";            //回调地址
            rqSign["bank_org_no"] = unionConfig["bank_org_no"];
            rqSign["device_no"] = unionConfig["device_no"];
            rqSign["casher_id"] = js["receid"];
            rqSign["subject"] = ls_subject;
            rqSign["time_expire"] = "";
            rqSign["order_desc"] = ls_subject;
            rqSign["nonce_str"] = g.xapi.nonce();
            rqSign["app_id"] = "";
            rqSign["sign_type"] = SIGN_TYPE_MD5;
            rqSign["sign"] = "";
            rqSign["terminal_info"] = "";
            // terminal_info is a nested object. GenerateSign serialises it to JSON instead of
            // calling ToString.
            xdic terminal_info = new xdic();
            terminal_info["terminal_id"] = ls_Func == "RegisterDevice" ? organ.PadLeft(8, '0') : unionConfig["terminal_id"];
            terminal_info["terminal_type"] = "11";
            // An AddressInfo with a comma after its first character is sent as location. Otherwise
            // it is sent as address, including when it is empty or starts with a comma.
            if (unionConfig.GetString("AddressInfo").IndexOf(",") > 0)
            {
                terminal_info["location"] = unionConfig["AddressInfo"];
            }
            else
            {
                terminal_info["address"] = unionConfig["AddressInfo"];
            }
             rqSign["terminal_info"] = terminal_info;

            // Wrapping the list in commas makes the lookup match whole names only. For example,
            // ",amount," does not match inside ",refund_amount,". The comparison ignores case.
            ls_requestUrl = "," + ls_requestUrl + ",";
            // The keys are copied into a list first so that entries can be removed inside the
            // loop.
            var lk_keys = rqSign.Keys.ToList();
            foreach (var li_key in lk_keys)
            {
                if (ls_requestUrl.ToLower().IndexOf("," + li_key.ToLower() + ",")<0)
                {
                    rqSign.Remove(li_key);
                    continue;
                }

                // Fields with null or empty values are removed as well, so they are neither sent
                // nor included in the signature.
                if (rqSign[li_key] == null || rqSign[li_key].ToString() == string.Empty)
                {
                    rqSign.Remove(li_key);
                }
            }

            // The signature covers exactly the fields that survived the filter and uses the secret
            // from the configuration. It is then added as the sign field.
            ls_out_request = GenerateSign(rqSign, (unionConfig.GetString("AppSecrect")), "", "");
            rqSign["sign"] = ls_out_request;

            xdic rs = null;

            try
            {
                // The log goes to ResultFiles/<day>/<order>_<ticks>.txt under the application
                // path. The folder is created on first use.
                ls_result_file = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_result_file)) Directory.CreateDirectory(ls_result_file);
                ls_result_file += ls_sale_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                ld_start = DateTime.Now;

                ls_request = g.xjson.to_string(rqSign);
                ls_url = GATEWAY_URL + ls_url;
                ls_result = Forest.n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_request, "", "application/json");
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException;

                // Only a payment whose failure text reports a name-resolution error or an
                // operation timeout, in Chinese or English, becomes a synthetic failed reply.
                // Every other exception propagates to the caller.
                if (ls_Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve") || (ex.Message.IndexOf("请求被中止: 操作超时") >= 0 )))
                {
                    rs = new xdic();
                    rs["orderState"] = "DNS Error!";
                    rs["refundState"] = "DNS Error!";
                    rs["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    rs["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // Errors while writing the log are swallowed, so logging cannot change the result
                // or mask the original exception.
                try
                {
                    File.WriteAllText(ls_result_file, ls_url + "\r\n\r\n" +
                    g.xjson.to_string(js) + "\r\n\r\n" +
                    "请求数据:\r\n" + g.xjson.to_string(rqSign) + "\r\n\r\n" +
                    "Start:" + ld_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" +
                    "Request:\r\n" + ls_request + "\r\n\r\n" +
                    "Result:\r\n" + ls_result + "\r\n\r\n" +
                    "End:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }

            if (rs == null)
            {
                js.SetItem("SaleMoney", ls_SaleMoney);

                // A reply shorter than 10 characters counts as no result and raises a warning that
                // asks the user to fetch the result again.
                if (ls_result == null || ls_result.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                rs = g.xjson.to_object(ls_result) as xdic;
            }

            // 01 is the default status; only a successful state below changes it to 00.
            rs["Status"] = "01";

            //交易成功OK/执行失败FAIL/状态不确定WAIT
            ls_order_status = rs.GetString("return_code").ToUpper();
            if (ls_Func == "query" && rs.GetString("return_msg") == "订单不存在") ls_order_status = "FAIL";
            else if (ls_order_status != "00000") ls_order_status = "FAIL";
            else
            {
                xdic row = rs["data"] as xdic;
                ls_order_status = row.GetString("order_state");
            
            }

            // The gateway states collapse to OK, WAIT or FAIL/ORDER_FAIL. Paid and fully or partly
            // refunded all count as success, while a user still entering a password or a refund in
            // progress counts as waiting.
            switch (ls_order_status)
            {
                case "FAIL":
                case "FAILD":
                case "DNS Error!":
                    ls_order_status = "ORDER_FAIL";
                    rs["code"] = "ORDER_FAIL";            //执行不成功 FAIL
                    rs["order_status"] = "ORDER_FAIL";
                    rs["trade_status"] = "ORDER_FAIL";
                    break;
                case "SUCCESS":
                case "REFUNDED":
                case "PORTIONREFUNDED":
                    ls_order_status = "OK";
                    rs["code"] = "SUCCESS";
                    rs["Status"] = "00";
                    rs["order_status"] = "SUCCESS";
                    rs["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "USERPAYING":
                case "REFUNDING":
                    ls_order_status = "WAIT";
                    rs["result_message"] = "正在等待用户输入密码！";
                    rs["rspMsg"] = "正在等待用户输入密码！";
                    rs["code"] = "WAIT_BUYER_PAY";
                    rs["order_status"] = "TRADE_SUCCESS";
                    rs["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                default:
                    ls_order_status = "FAIL";
                    rs["code"] = "FAIL";            //执行不成功
                    // An unrecognised state is reported as ORDER_FAIL for a payment and as FAIL
                    // for every other operation.
                    rs["order_status"] = ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    rs["trade_status"] = "ORDER_FAIL";
                    break;
            }

            rs["retcode"] = ls_order_status;
            // When the gateway sends no return_msg, the err_msg set by the synthetic DNS reply is
            // used instead.
            ls_return_msg = rs.GetString("return_msg");
            if (ls_return_msg == string.Empty) ls_return_msg = rs.GetString("err_msg");
            rs["Message"] = ls_return_msg;
            rs["sub_msg"] = ls_return_msg;
            rs["PayMent"] = ls_PayMent;
            rs["SaleMoney"] = rs["total_amount"] = ls_sum_pay;

            // A successful close or cancel is reported with status 09 instead of 00.
            if (ls_Func == "cancel" || ls_Func == "close")
            {
                if (ls_order_status == "OK")
                {
                    rs["Status"] = "09";   //取消成功
                    rs["Message"] = "订单已取消!";
                }
            }
            
            return rs;
        }

        /// <summary>
        /// 根据传入的参数和密钥生成签名字符串
        /// </summary>
        /// <param name="rq">参数集合</param>
        /// <param name="pfxFile">密钥</param>
        /// <returns></returns>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string ls_stringA = string.Empty;
            StringBuilder ls_stringB = new StringBuilder();

            string ls_signature = string.Empty;

            // The sign field is dropped so the signature never covers itself. The remaining fields
            // are then joined in key order as key=value pairs separated by &.
            rq.Remove("sign");

            var lk_keys = rq.OrderBy(row => row.Key);
            foreach (var row in lk_keys)
            {
                //不同的值保留不同的类型
                switch (row.Key.ToLower())
                {
                    case "terminal_info":
                        ls_stringB.Append(row.Key + "=" + g.xjson.to_string(row.Value) + "&");
                        break;
                    default:
                        ls_stringB.Append(row.Key + "=" + row.Value.ToString() + "&");
                        break;
                }
            }

            // The trailing & is removed, the secret is appended as &key=…, and the whole string is
            // hashed. For example, {amount=100, isv_no=A} with secret S hashes
            // "amount=100&isv_no=A&key=S".
            ls_stringB.Length--;
            ls_stringA = ls_stringB.ToString();

            ls_stringA += "&key=" + pfxFile;
            ls_signature = g.xapi.md5(ls_stringA); ;

            return ls_signature;
        }


        public override object GetOnlinePayResult(xdic js)
        {
            // A refund-status request keeps Func return_query; anything else becomes a payment
            // query. Both look up the order by billid.
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            var ret = OnlinePay(js);

            return ret;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // Cancel uses the close endpoint, and a successful reply is reported with status 09.
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            var ret = OnlinePay(js);

            return ret;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_returnmessage = string.Empty;

            // The error text is FAIL on its own line, followed by Status:01 and the exception
            // message.
            ls_returnmessage = "FAIL\n";
            ls_returnmessage += "Status:01,Message:" + ex.Message;

            return ls_returnmessage;
        }

        public override string ExecFunction(object ls_input)
        {
            // Passes the raw input to the base class dispatcher.
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
