/*
 * Runs barcode payments through a remote payment gateway and translates the gateway's answers into
 * the status fields that callers read. OnlinePay takes a request dictionary and normalises its
 * order number, amount and organ. It then uses the Func value to pick a gateway method and the
 * business fields allowed for it, signs the envelope and posts it as JSON. It logs the exchange to
 * a dated file and maps the gateway's result code, in two stages, onto retcode, Status,
 * order_status and trade_status. The query and cancel wrappers only rewrite Func, PayType and
 * order_sn in the same dictionary before calling OnlinePay. ResultToTable turns a reconciliation
 * list into one SQL replace statement, and the four empty subclasses at the end share all of this
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;
using Jalmevik.Net;
using System.Threading;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 生活圈支付
    /// </summary>
    public class n_onlinepay_sz : n_onlinepay
    {
        #region 属性
        /// <summary>
        /// Fallback credentials, used only when sys_config is null; AppID becomes both merchant_id
        /// in the business content and app_id in the envelope.
        /// </summary>
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        /// <summary>
        /// Fallback store id when sys_config is null; ResultToTable also uses it to filter
        /// reconciliation rows.
        /// </summary>
        internal string Store_ID { get; set; }
        /// <summary>
        /// First choice for the request body text; when null or empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed default.
        /// </summary>
        public string Subject { get; set; }
        /// <summary>
        /// Overwritten from the sys_config "parm" value on each OnlinePay call while sys_config is
        /// set. It is used as the gateway address only when it starts with "http", the method is
        /// not reconciliation, cancel or close, the corpid is outside the fixed list and the OS
        /// major version is at least 6.
        /// </summary>
        public string url=string.Empty;

        #endregion

        public n_onlinepay_sz()
        {
            // The subclasses below keep this label, because their constructors chain to this one.
            InterFaceType = "生活圈";
        }
        /// <summary>
        /// 在线支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            // Works on js in place, so afterwards the caller sees the normalised subject,
            // nonce_str, order_sn, cur_pay, organ, pay_type, Total, detail, SaleMoney and date
            // parts. Returns an xdic whose retcode ends as OK, WAIT, FAIL or ORDER_FAIL and whose
            // Status is "00" on success, "09" on a successful cancel and "01" otherwise. Throws on
            // bad input, on a missing or short response, and on any transport error other than a
            // DNS failure during payment.
            string ls_content = string.Empty;
            string ls_url = string.Empty;
            string ls_sign = string.Empty;
            string ls_result = string.Empty;
            string ls_method = string.Empty;
            string ls_json_input = string.Empty;
            string ls_subject;
            string ls_Status;
            string ls_message = string.Empty;
            string ls_result_code = string.Empty;
            string ls_sub_msg;
            string ls_sale_no;
            string ls_openid;
            string ls_PayNo;
            string ls_Type;
            string ls_total_fee = string.Empty;
            string ls_organ;
            string ls_rm = string.Empty;
            // Starts from the caller's payment label; the ScanPayNo prefix switch below can
            // replace it.
            string ls_payment = ForestJson.GetItem(js, "payment");
            string ls_ScanPayNo;
            string ls_log_path;
            string ls_SaleMoney;
            string ls_Func;
            double ldc_cur_pay=0;
            string ls_cur_pay = string.Empty;
            string ls_date = string.Empty;
            string ls_time = string.Empty;
            string ls_refund_amount = string.Empty;
            string ls_busdate = string.Empty;
            xdic ldic_send = new xdic();
            xdic ldic_biz = new xdic();
            xdic ldic_pay_result = new xdic();
            xdic ldic_json_data = null;
            string ls_Message = string.Empty;
            string ls_retcode = string.Empty;
            var ls_sale_address = string.Empty;
            string ls_text = string.Empty;
            DateTime ldte_start = DateTime.Now;
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null)
                ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty)
                ls_subject = "扫码付款";
            ForestJson.SetItem(js, "subject", ls_subject);

            // A GUID with its hyphens removed, followed by the tick count, is cut to its first 32
            // characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // Falls back to sum_pay when SaleMoney is empty or not numeric. This value is written
            // back into js after the call and becomes the returned amount on success.
            ls_SaleMoney = ForestJson.GetItem(js, "SaleMoney");
            if (ls_SaleMoney == string.Empty || !base_function.IsNumber(ls_SaleMoney))
                ls_SaleMoney = ForestJson.GetItem(js, "sum_pay");
            ls_sale_no = ForestJson.GetItem(js, "order_sn");
            // The length limit is checked before the billid fallback, so it applies only to a
            // caller-supplied order_sn.
            if (ls_sale_no.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_sale_no == string.Empty)
            {
                ls_sale_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_sale_no;
            }
            // Func selects the operation and PayType is its fallback; the wrapper methods below
            // set both.
            ls_Func = ForestJson.GetItem(js, "Func");
            if (ls_Func == string.Empty)
                ls_Func = ForestJson.GetItem(js, "PayType");
            // When cur_pay is missing, the first non-empty value among total_fee, SaleMoney,
            // pay_total and Total becomes cur_pay.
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
            // When paying, order numbers shorter than 10 characters are replaced by a 20-character
            // value. The tick count is prefixed with just enough leading characters of the
            // timestamp. For example, 18 tick digits take the first 2 characters of
            // "yyyyMMddHHmmssfff".
            if (ls_sale_no.Length < 10 && ls_Func == "createandpay")
            {
                ls_sale_no = DateTime.Now.Ticks.ToString();
                ls_PayNo = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_sale_no.Length);
                ls_sale_no = ls_PayNo + ls_sale_no;
                // A short billid from the fallback above is regenerated too, and the new number
                // replaces order_sn in js.
                ForestJson.SetItem(js, "order_sn", ls_sale_no);
            }
            // Organ comes from js, then from the Main/Organ option, and finally from the literal
            // "0000".
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if(ls_organ==string.Empty)
                ForestJson.SetItem(js, "organ", "0000");
            // The first two characters of the scanned code pick the payment label, and for some
            // prefixes also the numeric pay_type written to js. A prefix that is not listed keeps
            // the label from js.
            ls_rm = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_rm != string.Empty)
            {
                switch (ls_rm.Substring(0, 2))
                {
                    case "28":  //支付宝
                        ls_payment = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10": //微信
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":  //翼支付
                        ls_payment = "翼支付";
                        break;
                    case "62":  //银联
                        ls_payment = "银联云闪付";
                        break;
                    case "01":  //数币    
                        ls_payment = "数币";
                        break;
                    case "xx":  //百度    
                        ls_payment = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Each case sets the gateway method and a comma list of the business fields that may
            // be sent with it. An unlisted Func leaves both empty, so the filter below strips
            // every business field.
            switch (ls_Func)
            {
                case "createandpay":  //条码支付
                    // Payment needs a positive numeric cur_pay. The value is then copied to Total,
                    // which feeds cost_price in the goods detail.
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    ldc_cur_pay = double.Parse(ls_cur_pay);
                    if (ldc_cur_pay <= 0)
                        throw new Exception("收银金额错误！");
                    ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(ls_cur_pay))
                        js["Total"] = ls_cur_pay;
                    ls_text = "merchant_order_sn,merchant_id,auth_code,total_amount,store_id,cashier_id,sub_appid,royalty,goods_tag,detail,device_no,device_info,channel_tag,body,attach,timeout_express,notify_url,alipay_extend_params,platform_store_id,disable_pay_channels,remark,bs_info,terminal_info";
                    ls_method = "fbpay.order.pay";
                    break;
                case "query":
                case "refresh":
                    ls_text = "merchant_id,order_sn,merchant_order_sn,ins_order_sn";
                    ls_method = "fbpay.order.query";
                    break;
                case "cancel":
                case "close":
                    //撤销走旧的
                    ls_text = "merchant_order_sn,order_sn";
                    ls_method = "openapi.payment.order.close";
                    break;
                case "cancel(新)":
                case "close(新)":
                    //撤销走新的，仅支持极速版本
                    ls_text = "merchant_id,order_sn,merchant_order_sn";
                    ls_method = "fbpay.order.close";
                    break;
                case "return":
                    ls_text = "merchant_id,order_sn,merchant_order_sn,ins_order_sn,merchant_refund_sn,refund_amount,handler,device_no";
                    ls_method = "fbpay.order.refund";
                    break;
                case "return_query":
                    ls_text = "merchant_id,refund_sn,merchant_refund_sn";
                    ls_method = "fbpay.order.refund.query";
                    break;
                case "reconciliation":
                    // Busdate must parse as a date; its year, month and day go into js for the
                    // business content, and the page number is taken from js as given.
                    ls_busdate = ForestJson.GetItem(js, "busdate");
                    if (!base_function.IsDateTime(ls_busdate))
                        throw new ServerWarningException("查询日期无效");
                    js["year"] = DateTime.Parse(ls_busdate).Year;
                    js["month"] = DateTime.Parse(ls_busdate).Month;
                    js["day"] = DateTime.Parse(ls_busdate).Day;
                    ls_text = "store_id,year,month,day,page,limit";
                    ls_method = "openapi.payment.order.reconciliation";
                    // Every reconciliation request waits 800 ms before it is sent.
                    Thread.Sleep(800);
                    break;
                case "reconciliation_new":
                    // The busdate string is sent unchanged as bill_date.
                    ls_text = "bill_date";
                    ls_method = "openapi.agent.order.bill.download";
                    break;
            }
            // Goods detail is built only when salesitems has fewer than 50 entries. Each item is
            // rewritten in place inside js.
            if (js.ContainsKey("salesitems") && (((object[])js["salesitems"]).Length < 50))
            {
                var salesitem = ((object[])js["salesitems"]) as object[];
                foreach (xdic myitem in salesitem)
                {
                    if (myitem == null)
                        continue;
                    myitem["goods_id"] = myitem.GetString("barcode");
                    myitem["goods_name"] = myitem.GetString("name");
                    myitem["quantity"] = myitem.GetDecimal("amount");
                    // Unit price is in whole cents, rounded down: sum_sell 10.00 and amount 3 give
                    // 10/3*100 = 333.33, which becomes 333.
                    myitem["price"] = Math.Floor(myitem.GetDecimal("sum_sell") / myitem.GetDecimal("amount") * 100);
                    myitem.Remove("barcode");
                    myitem.Remove("code");
                    myitem.Remove("name");
                    myitem.Remove("amount");
                    myitem.Remove("sum_sell");
                }
                // cost_price is Total in cents, rounded down. Only the createandpay field list
                // contains detail, so other methods drop it.
                js["detail"] = new xdic()
                {
                    { "cost_price",Math.Floor(js.GetDecimal("Total")*100)},
                    { "receipt_id",js["receipt"]},
                    { "goods_detail",salesitem},
                };
            }

            // The first positive value among sum_pay (formatted to two decimals), SaleMoney and
            // cur_pay is used. If none is positive the value stays empty, and the returned
            // SaleMoney then falls back to total_amount.
            if (js.GetDecimal("sum_pay") > 0)
                ls_total_fee = js.GetDecimal("sum_pay").ToString("0.00");
            else if (js.GetDecimal("SaleMoney") > 0)
                ls_total_fee = js.GetString("SaleMoney");
            else if (js.GetDecimal("cur_pay") > 0)
                ls_total_fee = js.GetString("cur_pay");
            #region 构造参数
            // Holds merchant id, store id and secret. When sys_config is set they come from its
            // appid, store_id and SecretKey entries, and an empty store id falls back to
            // store_config.
            var ldic_parm = new xdic();
            if (sys_config == null)
            {
                ldic_parm["merchant_id"] = AppID;
                ldic_parm["store_id"] = Store_ID;
                ldic_parm["AppSecret"] = AppSecret;
            }
            else
            {
                ldic_parm["merchant_id"] = sys_config["appid"];
                ldic_parm["store_id"] = sys_config["store_id"];
                ldic_parm["AppSecret"] = sys_config["SecretKey"];
                if (ldic_parm.GetString("store_id") == string.Empty)
                    ldic_parm["store_id"] = store_config["store_id"] ?? store_config["AgentID"];
                url = sys_config.GetString("parm");
            }
            // Sign and biz_content start as empty placeholders and are filled after the business
            // content has been filtered.
            ldic_send["app_id"] = ldic_parm["merchant_id"];
            ldic_send["method"] = ls_method;
            ldic_send["format"] = "json";
            ldic_send["sign_method"] = "md5";
            ldic_send["sign"] = "";
            ldic_send["nonce"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + DateTime.Now.Ticks.ToString();
            ldic_send["version"] = "1.0";
            ldic_send["biz_content"] = "";
            // Every method's fields go into one dictionary. A later assignment to the same key
            // overwrites an earlier one, so the last value written for a key is the one sent.
            ldic_biz["merchant_order_sn"] = js["order_sn"];
            ldic_biz["merchant_id"] = ldic_parm["merchant_id"];
            ldic_biz["auth_code"] = js["ScanPayNo"];
            ldic_biz["total_amount"] = js["cur_pay"];
            ldic_biz["store_id"] = ldic_parm["Store_ID"];
            ldic_biz["cashier_id"] = js["receid"];
            ldic_biz["sub_appid"] = "";
            ldic_biz["royalty"] = "";
            ldic_biz["goods_tag"] = "";
            ldic_biz["detail"] = js["detail"];
            ldic_biz["device_no"] = js["posid"];
            ldic_biz["device_info"] = js["posid"];
            ldic_biz["channel_tag"] = "";
            ldic_biz["body"] = ls_subject;
            ldic_biz["attach"] = "";
            // The timeout is busdate plus two minutes; for example, 2024-01-05 10:00:00 gives
            // 20240105100200.
            ldic_biz["timeout_express"] = js.GetDateTime("busdate").AddMinutes(2).ToString("yyyyMMddHHmmss");
            ldic_biz["notify_url"] = "";
            ldic_biz["alipay_extend_params"] = "";
            ldic_biz["platform_store_id"] = "";
            ldic_biz["disable_pay_channels"] = "";
            ldic_biz["remark"] = "";
            ldic_biz["bs_info"] = "";
            ldic_biz["terminal_info"] = "";

            ldic_biz["merchant_id"] = ldic_parm["merchant_id"];
            ldic_biz["order_sn"] = "";
            ldic_biz["merchant_order_sn"] = js["order_sn"];
            ldic_biz["ins_order_sn"] = "";

            ldic_biz["merchant_id"] = ldic_parm["merchant_id"];
            ldic_biz["order_sn"] = "";
            ldic_biz["merchant_order_sn"] = js["order_sn"];

            ldic_biz["merchant_id"] = ldic_parm["merchant_id"];
            ldic_biz["order_sn"] = "";
            // For return, merchant_order_sn is blank and is dropped, and ins_order_sn carries
            // ScanPayNo, so a refund is addressed by the scanned number.
            ldic_biz["merchant_order_sn"] = (ls_Func == "return" ? "" : js["order_sn"]);
            ldic_biz["ins_order_sn"] = (ls_Func == "return" ? js["ScanPayNo"] : "");
            ldic_biz["merchant_refund_sn"] = js["order_sn"];
            ldic_biz["refund_amount"] = js["cur_pay"];
            ldic_biz["handler"] = js["receid"];
            ldic_biz["device_no"] = js["posid"];
            ldic_biz["merchant_id"] = ldic_parm["merchant_id"];
            ldic_biz["refund_sn"] = ""; //退款单号     编号系统订单流水号  否
            ldic_biz["merchant_refund_sn"] = js["order_sn"];   //商户退款单号编号 原始交易商户订单号  否 

            ldic_biz["year"] = js["year"];
            ldic_biz["month"] = js["month"];
            ldic_biz["day"] = js["day"];
            ldic_biz["page"] = js["page"];
            // cashier_id is reset to empty last, so the empty-value check below removes it from
            // every request.
            ldic_biz["limit"] = 100;
            ldic_biz["bill_date"] = js["busdate"];
            ldic_biz["cashier_id"] = "";

            // Commas around the list and around each key make the test match whole names; for
            // example, ",store_id," is not found inside ",platform_store_id,".
            ls_text = "," + ls_text + ",";
            // Keys are copied first because entries are removed while the loop runs.
            var ldic_keys = ldic_biz.Keys.ToList();
            foreach (var li_key in ldic_keys)
            {
                if (ldic_biz[li_key] == null || ldic_biz.GetString(li_key) == string.Empty)
                    ldic_biz.Remove(li_key);
                if (ls_text.IndexOf("," + li_key + ",") < 0)
                    ldic_biz.Remove(li_key);
            }
            // The sign is computed while biz_content is still a dictionary. GenerateSign
            // serialises it with xjson, and the next line stores the same serialisation, so the
            // signed text matches the sent text. GenerateSign also removes "sign" from ldic_send,
            // and this assignment puts it back.
            ldic_send["biz_content"] = ldic_biz;
            ldic_send["sign"] = GenerateSign(ldic_send, ldic_parm.GetString("AppSecret"));
            ldic_send["biz_content"] = xjson.to_string(ldic_biz);
            #endregion
            ls_result = null;
            #region 写日志
            ls_log_path = string.Empty;
            try
            {
                // Each call writes ResultFiles\<date>\<order number>_<ticks>.txt under the
                // application path.
                ls_log_path = NoName.ApplicationPath + "\\ResultFiles\\";
                ls_log_path = ls_log_path + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_log_path)) Directory.CreateDirectory(ls_log_path);
                ls_log_path = ls_log_path + ls_sale_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                ldte_start = DateTime.Now;
                ls_json_input = xjson.to_string(ldic_send);
                // Reconciliation, cancel and close use the plain gateway address; all other
                // methods use the agent address, the fast host for the listed corpids, or the
                // configured url.
                if (ls_Func == "reconciliation" || ls_Func == "cancel" || ls_Func == "close")
                    ls_url = "https://shq-api.51fubei.com/gateway";
                else
                {
                    ls_url = "https://shq-api.51fubei.com/gateway/agent";
                    if (sys_config != null && ",501522,502316,502282,501702,".Contains("," + sys_config.GetString("corpid") + ","))
                    {
                        ls_url = "https://shq-fast.51fubei.com/gateway/agent";
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(url) && url.StartsWith("http"))
                        {
                            if (Environment.OSVersion.Version.Major >= 6)
                                ls_url = url;
                        }
                    }
                }

                ls_result = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_json_input, string.Empty, "application/json", 2);
            }
            catch (Exception ex)
            {
                // A DNS failure during payment becomes a synthetic response with result_code
                // FFFFFF, which maps to ORDER_FAIL below. Any other exception is rethrown after
                // the finally block has written the log.
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException;
                //DNS解析错误
                if (ls_Func== "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ldic_json_data = new xdic();
                    ldic_json_data["code"] = "DNS Error!";
                    ldic_json_data["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ldic_json_data["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ldic_json_data["result_code"] = "FFFFFF";
                    ldic_pay_result = new xdic();
                }
                else
                    throw;
            }
            finally
            {
                // A failure to write the log is swallowed, so it cannot replace the result or the
                // pending exception.
                try
                {
                    File.WriteAllText(ls_log_path, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n请求数据:\r\n" + xjson.to_string(ldic_send) + "\r\n\r\nStart:" + ldte_start.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_json_input + "\r\n\r\n" + ls_result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {
                }
            }
            // A null ldic_json_data means a real response arrived. Any reply shorter than 10
            // characters is treated as missing and raises a retryable warning.
            if (ldic_json_data == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_SaleMoney);
                if (ls_result == null || ls_result.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                ldic_json_data = xjson.to_object(ls_result) as xdic;
                ldic_pay_result = new xdic();
            }
            #endregion
            // The first switch maps the gateway's result_code to an intermediate code; the second
            // maps that code to retcode and the status fields.
            ldic_pay_result["Status"] = "01";
            ls_retcode = ldic_json_data.GetString("result_code").ToUpper();
            var ls_err_msg = ldic_json_data.GetString("err_msg");
            // For cancel and close, 400 is handled as 500, which ends as WAIT.
            if (ls_retcode == "400" && (ls_Func == "cancel" || ls_Func == "close"))
                ls_retcode = "500";
            var lb_failed = false;
            switch (ls_retcode)
            {
                case "200":  //成功
                    // A 200 reply with the revoking message becomes REVOKED and then FAIL.
                    // Otherwise the reply's data dictionary becomes the result, and its
                    // order_status, or refund_status for return_query, is the intermediate code.
                    if (ForestJson.GetItem(ldic_json_data, "result_message") == "订单撤销中")
                    {
                        ldic_pay_result["Status"] = "01";
                        ls_retcode = "REVOKED";
                    }
                    else
                    {
                        ldic_pay_result = ldic_json_data["data"] as xdic;
                        ldic_pay_result["Status"] = "01";
                        ls_retcode = (ls_Func == "return_query") ? ldic_pay_result.GetString("refund_status").ToUpper() : ldic_pay_result.GetString("order_status").ToUpper();
                        // An empty status on return or return_query counts as still in progress,
                        // which ends as WAIT.
                        if (ls_Func == "return" && ls_retcode == string.Empty)
                        {
                            ls_retcode = "USERPAYING";
                        }
                        else if (ls_Func == "return_query" && ldic_pay_result.GetString("refund_status") == string.Empty)
                        {
                            ls_retcode = "USERPAYING";
                        }
                    }
                    break;
                case "400":  //该付款方式未支付
                case "4080":  //等待用户付款
                case "4060":
                case "4066":
                case "9996":
                case "9999":
                case "60303":
                    // For an invalid auth code, the break leaves retcode as the raw code (for
                    // example "400"), so the second switch's default returns FAIL.
                    if (ForestJson.GetItem(ldic_json_data, "result_message").IndexOf("AUTH_CODE_INVALID") >= 0) //AUTH_CODE_INVALID  条码无效，请商家重新收款
                    {
                        lb_failed = true;
                        break;
                    }
                    ls_err_msg = ForestJson.GetItem(ldic_json_data, "result_message");

                    // A message containing any of these phrases, or sub_code ACQ.TRADE_NOT_EXIST,
                    // is a definite failure (ORDER_FAIL); any other message here is treated as
                    // still paying.
                    if (ldic_json_data.GetString("sub_code") == "ACQ.TRADE_NOT_EXIST" || ls_err_msg.IndexOf("请撤销订单") >= 0 || ls_err_msg.IndexOf("未找到订单") >= 0 || ls_err_msg.IndexOf("交易失败") >= 0 || ls_err_msg.IndexOf("支付失败") >= 0 || ls_err_msg.IndexOf("不存在此订单") >= 0 || ls_err_msg.IndexOf("交易不存在") >= 0 || ls_err_msg.IndexOf("余额不足") >= 0 || ls_err_msg.IndexOf("参数有误") >= 0 || ls_err_msg.IndexOf("请核对退款号") >= 0 || ls_err_msg.IndexOf("请扫描正确的付款码") >= 0 || ls_err_msg.IndexOf("订单不存在") >= 0 || ls_err_msg.IndexOf("付款码无效") >= 0 || ls_err_msg.IndexOf("无可用") >= 0 || ls_err_msg.IndexOf("交易金额超限") >= 0 || ls_err_msg.IndexOf("二维码已过期") >= 0 || ls_err_msg.IndexOf("银行卡") >= 0 || ls_err_msg.IndexOf("当前用户支付方式暂不可用") >= 0 || ls_err_msg.IndexOf("无法退款") >= 0)
                    {
                        ls_retcode = "NOTFOUND";  //但是返回失败成功
                        ldic_pay_result["code"] = "ORDER_FAIL";
                        ldic_pay_result["order_status"] = "ORDER_FAIL";
                        ldic_pay_result["trade_status"] = "ORDER_FAIL";
                    }
                    else
                        ls_retcode = "USERPAYING";
                    break;
                case "401":  //审核未完成
                case "1001": //通讯失败
                case "1002": //应答报文解析失败；
                case "1003": //商户状态不正常
                case "1004": //该商户不支持接入当前通道；
                case "1005": //请求报文中使用未经录入的交易代码；
                case "1006": //交易类型不支持；
                case "1007": //商户密钥输入有误
                case "1008": //商户号输入有误
                case "1009": //商户未备案该通道报送的银行卡标记
                case "1010": //HMAC验证失败
                case "1011":  //订单已过期，请重新下单
                case "1012":  //订单关闭，请重新下单
                case "1020": //不支持该支付方式
                case "FFFFFF"://DNS连接错误
                    // These codes, including the synthetic DNS code, end as ORDER_FAIL.
                    ls_retcode = "NOTFOUND";  //但是返回失败成功
                    ldic_pay_result["code"] = "ORDER_FAIL";
                    ldic_pay_result["order_status"] = "ORDER_FAIL";
                    ldic_pay_result["trade_status"] = "ORDER_FAIL";
                    break;
                case "500":  //用户支付中
                    ls_retcode = "USERPAYING";
                    break;
                case "DNSERROR":
                    ls_retcode = "ORDER_FAIL";
                    break;
                default:
                    lb_failed = true;
                    ls_retcode = "FAIL";         //其它所有的失败原因都返回这三个错误'FAIL'
                    ldic_pay_result["code"] = ls_Func == "createandpay" ? "FAIL" : "FAIL";
                    ldic_pay_result["order_status"] = ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ldic_pay_result["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // Unless the first stage marked a failure, order_price from the reply is copied into
            // the result's SaleMoney and total_amount and into js.
            if (!lb_failed)
            {
                ldic_pay_result["SaleMoney"] = ldic_pay_result["order_price"];
                js["SaleMoney"] = ldic_pay_result["order_price"];
                ldic_pay_result["total_amount"] = ldic_pay_result["order_price"];
            }

            // REVOKED_ERROR counts as success only when js has a pay_time longer than 6
            // characters; otherwise it is treated as pending.
            if (ls_retcode == "REVOKED_ERROR" && js.GetString("pay_time").Length <= 6)
                ls_retcode = "USERPAYING";
            switch (ls_retcode)
            {
                case "REVOKED_ERROR":
                    ls_retcode = "OK";
                    ldic_pay_result["code"] = "SUCCESS";
                    ldic_pay_result["Status"] = "00";
                    ldic_pay_result["order_status"] = "SUCCESS";
                    ldic_pay_result["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "USERPAYING":  //支付中
                case "REVOKING": //撤销中
                case "REFUND_PROCESSING": //退款中
                    ls_retcode = "WAIT";
                    // A query still pending 3 minutes after busdate is turned into a failure: with
                    // busdate 10:00:00, a query at 10:03:00 returns FAIL and TRADE_CLOSED.
                    if (ls_Func == "query")
                    {
                        if (base_function.IsDateTime(ls_busdate = ForestJson.GetItem(js, "busdate")))
                            if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3)) //如果支付超时,直接设置成失败
                            {
                                ldic_json_data["result_message"] = "订单支付超时失败！";
                                ls_retcode = "FAIL";         //其它所有的失败原因都返回这三个错误'FAIL'
                                ldic_pay_result["code"] = "FAIL";
                                ldic_pay_result["order_status"] = "FAIL";
                                ldic_pay_result["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                    }
                    ldic_json_data["result_message"] = "正在等待用户输入密码！";
                    ldic_pay_result["code"] = "WAIT_BUYER_PAY";
                    // Pending replies set order_status to TRADE_SUCCESS, so trade_status
                    // WAIT_BUYER_PAY is what marks them as unfinished.
                    ldic_pay_result["order_status"] = "TRADE_SUCCESS";
                    ldic_pay_result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "SUCCESS":  //支付成功
                case "REFUND_SUCCESS": //退款成功
                    ls_retcode = "OK";
                    ldic_pay_result["code"] = "SUCCESS";
                    ldic_pay_result["Status"] = "00";
                    ldic_pay_result["order_status"] = "SUCCESS";
                    ldic_pay_result["trade_status"] = "TRADE_SUCCESS";
                    // The success amount is the request's SaleMoney or sum_pay, not the gateway's
                    // figure.
                    ldic_pay_result["total_amount"] = ls_SaleMoney;
                    ldic_pay_result["SaleMoney"] = ls_SaleMoney;
                    break;
                case "CLOSED":
                case "REVOKED":
                    ls_retcode = "FAIL";
                    ldic_pay_result["code"] = "FAIL";
                    ldic_pay_result["order_status"] = "FAIL";
                    ldic_pay_result["order_status"] = ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ldic_pay_result["trade_status"] = "TRADE_CLOSED";
                    ldic_json_data["result_message"] = "订单已撤销";
                    break;
                case "NOTFOUND":  //支付就失败
                case "REFUND_FAIL":
                    ls_retcode = "ORDER_FAIL";
                    ldic_pay_result["code"] = "ORDER_FAIL";
                    ldic_pay_result["order_status"] = "ORDER_FAIL";
                    ldic_pay_result["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                     ls_retcode = "FAIL";         //其它所有的失败原因都返回这三个错误'FAIL'
                    ldic_pay_result["code"] = "FAIL";
                    ldic_pay_result["order_status"] = "FAIL";                    
                    ldic_pay_result["order_status"] = ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ldic_pay_result["trade_status"] = "ORDER_FAIL";
                    break;
            }
            ldic_pay_result["retcode"] = ls_retcode;
            ls_message = ldic_json_data.GetString("result_message");
            ldic_pay_result["Message"] = ls_message;
            ldic_pay_result["sub_msg"] = ls_message;
            ldic_pay_result["PayMent"] = ls_payment;
            // The returned SaleMoney is the amount chosen earlier from the request; if it is empty
            // or not positive, total_amount is used.
            ldic_pay_result["SaleMoney"] = ls_total_fee;
            // refund_sn mirrors ins_order_sn from the reply data, or is empty when the reply
            // carried none.
            ldic_pay_result["refund_sn"] = ldic_pay_result["ins_order_sn"];
            if (ldic_pay_result.GetString("SaleMoney") == string.Empty || ldic_pay_result.GetDecimal("SaleMoney") <= 0)
                ldic_pay_result["SaleMoney"] = ldic_pay_result["total_amount"];
            // A successful cancel or close is reported with Status "09" and a cancelled message.
            if (ls_Func == "cancel" || ls_Func == "close")
            {
                if (ls_retcode == "OK")
                {
                    ldic_pay_result["Status"] = "09";
                    ldic_pay_result["Message"] = "订单已取消!";
                }
            }
            return ldic_pay_result;
        }

        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="p"></param>
        /// <param name="as_apb_nonce"></param>
        /// <returns></returns>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            // Builds the MD5 signature. It drops the sign key from p itself, sorts the rest by key
            // with the default string comparer, skips null or empty values and joins the others as
            // key=value pairs with '&'. It then appends the secret with no separator and
            // upper-cases the hash. For example, app_id=A and format=json with secret S hash the
            // text "app_id=A&format=jsonS".
            var sb = new StringBuilder();
            var param_data = string.Empty;
            var sign = string.Empty;
            //排除sign字段后的所有参数ASCII码从小到大排序（字典序）+AppSecret
            p.Remove("sign");

            var param_array = p.OrderBy(row => row.Key);
            foreach (var row in param_array)
            {
                if (row.Value == null || row.Value.ToString() == string.Empty)
                    continue;
                switch (row.Key)
                {
                    //biz_content按JSON字符串参与签名
                    case "biz_content": param_data = row.Key + "=" + g.xjson.to_string(row.Value) + "&"; break;
                    default: param_data = row.Key + "=" + row.Value.ToString() + "&"; break;
                }
                sb.Append(param_data);
            }
            // Removes the trailing '&' left by the last pair.
            sb.Length--;
            param_data = sb.ToString() + as_apb_nonce;
            sign = xapi.md5(param_data).ToUpper();
            return sign;
        }
        /// <summary>
        /// 获取支付结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            // Func becomes query unless the caller asked for return_query. order_sn is replaced by
            // billid, so the 20-character limit in OnlinePay applies to billid here.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// 撤销交易
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePayCancel(xdic js)
        {
            // Cancel takes the older close method and the plain gateway address chosen in
            // OnlinePay; a 400 reply counts as pending.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            return OnlinePay(js);
        }

        /// <summary>
        /// 获取错误返回信息
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string friendlyMessage = string.Empty; ;
            // Produces text of the form "FAIL\nStatus:01,Message:<exception message>".
            friendlyMessage = "FAIL\n";
            friendlyMessage += "Status:01,Message:" + ex.Message;
            return friendlyMessage;
        }
        /// <summary>
        /// 执行函数
        /// </summary>
        /// <param name="ls_input"></param>
        /// <returns></returns>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// 补单查询的时候数据本地化
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object ResultToTable(object obj)
        {
            // Builds one multi-row "replace into order_sn" statement from the "list" of a
            // reconciliation result, keeping only rows whose store_id equals the configured one.
            // Returns the StringBuilder, or null when no row matches.
            var ls_text = new StringBuilder();
            var ls_value = string.Empty;
            string str_ls_text = string.Empty;
            object[] ldic_list = (obj as xdic)["list"] as object[];
            // Unix-second fields are added to this 1970 epoch after its conversion to local time.
            DateTime ldte_start = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            string ls_busdate = string.Empty;
            string ls_paytime = string.Empty;
            string ls_sale_no = string.Empty;
            string ls_online_no = string.Empty;
            string ls_posid = string.Empty;
            string ls_receid = string.Empty;
            string ls_receipt = string.Empty;
            string ls_organ = string.Empty;
            string ls_store_id = string.Empty;
            int li_returngoods = 1;
            int li_pay_status = 0;
            int li_pay_type = 0;
            decimal ldc_sum_sell = 0m;
            decimal ldc_total_fee = 0m;
            decimal ldc_fee = 0m;
            decimal ldc_income = 0m;
            int i = 0;
            long ll_second = 0;
            // The organ of the whole result is written into every row.
            ls_organ = (obj as xdic)?.GetString("organ");
            var str_store_id = sys_config == null ? Store_ID : sys_config.GetString("store_id");
            // The filtered sequence is lazy, so each Count() call enumerates the list again.
            var ldic_list2 = ldic_list?.Where(row => row is xdic && (row as xdic).GetString("store_id") == str_store_id);
            if (ldic_list2 != null && ldic_list2.Count() > 0)
            {
                str_ls_text = "replace into order_sn(busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type) values";
                ls_text.Append(str_ls_text);
                foreach (var row in ldic_list2)
                {
                    var row2 = row as xdic;
                    ll_second = row2.GetInt32("create_time");
                    ls_busdate = ldte_start.AddSeconds(ll_second).ToString("yyyy-MM-dd HH:mm:ss");
                    ll_second = row2.GetInt32("pay_time");
                    // A pay_time of zero or less is written as an SQL null without quotes; a
                    // positive value is written as a quoted local timestamp.
                    if (ll_second > 0)
                    {
                        ls_paytime = "'" + ldte_start.AddSeconds(ll_second).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                    }
                    else
                    {
                        ls_paytime = "null";
                    }

                    ls_sale_no = ForestJson.GetItem(row2, "merchant_order_sn");
                    ls_online_no = ForestJson.GetItem(row2, "order_sn");
                    ls_posid = ForestJson.GetItem(row2, "posid");
                    ls_receid = ForestJson.GetItem(row2, "receid");
                    ls_receipt = ForestJson.GetItem(row2, "receipt");
                    li_pay_type = row2.GetInt32("pay_type");
                    // pay_type 1 and 2 get their own payment labels and every other value gets the
                    // generic label, while the raw number is still stored in pay_type.
                    switch (li_pay_type)
                    {
                        case 1:
                            str_ls_text = "微信";
                            break;
                        case 2:
                            str_ls_text = "支付宝";
                            break;
                        default:
                            str_ls_text = "其它";
                            break;
                    }
                    li_returngoods = row2.GetInt32("returngoods");
                    // A returngoods of zero or less is stored as 1.
                    li_returngoods = li_returngoods <= 0 ? 1 : li_returngoods;
                    ldc_sum_sell = row2.GetDecimal("sum_sell");
                    ldc_total_fee = row2.GetDecimal("total_fee");
                    ldc_fee = row2.GetDecimal("fee");
                    ldc_income = row2.GetDecimal("income");
                    ls_store_id = ForestJson.GetItem(row2, "store_id");
                    li_pay_status = row2.GetInt32("pay_status");
                    // Text values are quoted and escaped; the numeric and status values, and the
                    // pay time that already carries its own quotes or is null, are written bare.
                    ls_value = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10},{11},{12},'{13}',{14},{15},{16})",
                           ls_busdate, SqlEscape(ls_sale_no), SqlEscape(ls_online_no), SqlEscape(ls_organ), SqlEscape(ls_posid), SqlEscape(ls_receid), SqlEscape(ls_receipt), str_ls_text, li_returngoods, ldc_sum_sell, ldc_total_fee,
                           ldc_fee, ldc_income, SqlEscape(ls_store_id), ls_paytime, li_pay_status, li_pay_type);
                    ls_text.Append(ls_value);
                    // A comma separates rows; the last row gets none and the statement is closed
                    // with ';'.
                    if (i < ldic_list2.Count() - 1)
                        ls_text.Append(",\r\n");
                    i++;
                }
                if (i > 0)
                    ls_text.Append(";");
                else
                    return null;
                return ls_text;
            }
            return null;
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        /// <param name="as_value"></param>
        /// <returns></returns>
        private static string SqlEscape(string as_value)
        {
            // Doubles each single quote, so O'Neil becomes O''Neil. A null stays null, and
            // string.Format then writes nothing between the quotes.
            return as_value == null ? null : as_value.Replace("'", "''");
        }
    }

    /// <summary>
    /// This class and the three below add no members, so they behave exactly like n_onlinepay_sz,
    /// including the InterFaceType label set by its constructor.
    /// </summary>
    public class n_onlinepay_shq : n_onlinepay_sz
    {
        public n_onlinepay_shq()
        {
        }
    }


    public class n_onlinepay_shqdg : n_onlinepay_sz
    {
        public n_onlinepay_shqdg()
        {
        }
    }


    public class n_onlinepay_shqds : n_onlinepay_sz
    {
        public n_onlinepay_shqds()
        {
        }
    }


    public class n_onlinepay_shqzfb : n_onlinepay_sz
    {
        public n_onlinepay_shqzfb()
        {
        }
    }
}
