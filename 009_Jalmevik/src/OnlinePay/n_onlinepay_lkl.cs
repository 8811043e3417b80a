/*
 * Builds a signed payment-gateway request from a sale dictionary, posts it as JSON, and turns the
 * gateway's reply into a status dictionary for the caller. OnlinePay fills defaults into the input
 * and picks a whitelist of field names from the Func or PayType action. It copies whitelisted
 * input fields into a nested business-content dictionary, signs the flattened key=value string and
 * posts the result. It logs request and response to a dated text file, then maps the reply's
 * result code through two switches into retcode, Status, code, order_status and trade_status.
 * GetOnlinePayResult and OnlinePayCancel rewrite the action and order number and then call
 * OnlinePay, while ResultToTable turns a reconciliation list into one multi-row replace-into SQL
 * statement filtered by the static Store_ID, which OnlinePay reloads from sys_config.
 */
namespace Jalmevik.OnlinePay
{
    using System;
    using System.IO;
    using System.Text;
    using g;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using Jalmevik.Forest;

    /// <summary>
    /// Gateway-specific subclass of n_onlinepay; its credentials are static, so values loaded by
    /// one instance are seen by every other instance.
    /// </summary>
    public class n_onlinepay_lkl : Jalmevik.OnlinePay.n_onlinepay
    {

        #region UnionPay

        /// <summary>
        /// Read only when sys_config is null, when it is copied through org_params_js into the
        /// top-level request.
        /// </summary>
        internal static string merchant_no
        {
            get;
            set;
        }

        /// <summary>
        /// Like merchant_no, used only when sys_config is null and copied into the top-level
        /// request.
        /// </summary>
        internal static string term_no
        {
            get;
            set;
        }

        /// <summary>
        /// Signing key, reloaded from the "SecretKey" entry of sys_config on every call that has
        /// one; every action except shoplist throws a warning when it is null or empty.
        /// </summary>
        internal static string AppSecret
        {
            get;
            set;
        }

        #endregion

        #region lklpay

        /// <summary>
        /// Loaded from the "store_id" entry of sys_config, written into the input so it can reach
        /// the request, and used by ResultToTable to keep only rows of this store.
        /// </summary>
        internal static string Store_ID
        {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// First choice for the order subject; when null or empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed text.
        /// </summary>
        public static string Subject
        {
            get;
            set;
        }

        /// <summary>
        /// Sets the interface label the base class exposes for this gateway.
        /// </summary>
        public n_onlinepay_lkl()
        {
            this.InterFaceType = "拉卡拉";
        }

        /// <summary>
        /// Returns the mapped result dictionary, not the raw reply; it also writes defaults back
        /// into js, so the caller's dictionary is changed by the call.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_postdata = string.Empty;
            string ls_body = string.Empty;
            string ls_url, ls_data = string.Empty, ls_auth_code = string.Empty, ls_method = "POST", ls_subject = string.Empty;
            string ls_return_msg = string.Empty, ls_return_params = string.Empty;
            string ls_retcode = string.Empty, ls_msg = string.Empty, ls_order_status = string.Empty;
            string ls_vpos_id = string.Empty, ls_channel_id = string.Empty;
            string ls_trans_date = string.Empty;
            string ls_org_order = string.Empty, ls_org_statement_date = string.Empty, ls_org_intercode = string.Empty;
            string err = string.Empty;
            string ls_params = string.Empty;

            xdic params_js = new xdic();
            xdic child_params_js = new xdic();
            object retval = null;
            string ls_result_code = string.Empty, ls_org_log_error = string.Empty;
            string ls_org_orgname = string.Empty;
            string ls_interface_type = string.Empty;
            string ls_scanpayno = string.Empty, ls_PayType = string.Empty;
            double ldc_total = 0;
            string ls_total_amount = string.Empty, ls_txt = string.Empty;
            string ls_tim = string.Empty;
            bool lb_failed = false;
            // Starting payment label; a recognised ScanPayNo prefix below replaces it, and the
            // final value is reported as PayMent.
            ls_auth_code = ForestJson.GetItem(js, "payment");
            xdic org_params_js = new xdic();
            xdic org_child_params_js = null;
            string ls_sign = string.Empty;
            string ls_originalRequestId = string.Empty;
            ls_subject = Subject ?? string.Empty;
            if (ls_subject == string.Empty && this.Options != null)
            {
                ls_subject = this.Options.GetString("WeiXin", "subject");
            }
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";

            // Because the fields are static, values read here persist for later calls and other
            // instances until the next sys_config load.
            if (this.sys_config != null)
            {
                AppSecret = ForestJson.GetItem(sys_config, "SecretKey");
                Store_ID = ForestJson.GetItem(sys_config, "store_id");
            }
            js["store_id"] = Store_ID;
            ForestJson.SetItem(js, "subject", ls_subject);
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            // Remembered amount: restored into SaleMoney after a normal reply and reported as
            // total_amount and SaleMoney on success, whatever order_price the reply carried.
            string ls_total_fee = ForestJson.GetItem(js, "SaleMoney");
            if (ls_total_fee == string.Empty || !base_function.IsNumber(ls_total_fee))
                ls_total_fee = ForestJson.GetItem(js, "sum_pay");

            ls_org_order = ForestJson.GetItem(js, "order_sn");
            // Order numbers longer than 20 characters are rejected before any request is built.
            if (ls_org_order.Length > 20) throw new System.Exception("订单号长度超长!");

            // Falls back to billid and writes it back so the whitelist copy below can find
            // order_sn.
            if (ls_org_order == string.Empty)
            {
                ls_org_order = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_org_order;
            }

            // Func wins over PayType; GetOnlinePayResult and OnlinePayCancel set both, so the
            // action chosen there takes effect.
            ls_PayType = ForestJson.GetItem(js, "Func");
            if (ls_PayType == string.Empty)
                ls_PayType = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from total_fee, then SaleMoney, pay_total and Total, each step
            // only while the value is still empty.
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
            // For createandpay with an order number under 10 characters, a 20-character number is
            // generated: if Ticks has 18 digits, 20 − 18 = 2 leading characters of the
            // 17-character timestamp are kept in front of them.
            if (ls_org_order.Length < 10 && ls_PayType == "createandpay")
            {
                ls_org_order = DateTime.Now.Ticks.ToString();
                ls_tim = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_org_order.Length);
                ls_org_order = ls_tim + ls_org_order;
                ForestJson.SetItem(js, "order_sn", ls_org_order);
            }
            // Organ comes from the input, then the Main/Organ option, and becomes "0000" when both
            // are empty.
            ls_org_orgname = ForestJson.GetItem(js, "organ");
            if (ls_org_orgname == string.Empty && this.Options != null)
            {
                ls_org_orgname = this.Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_org_orgname);
            }
            if (ls_org_orgname == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            //根据试点出来第三方支付平台
            ls_scanpayno = ForestJson.GetItem(js, "ScanPayNo");
            // The first two characters of the scanned code select the payment label and, for some
            // prefixes, pay_type; an unmatched prefix keeps the label taken from "payment".
            if (ls_scanpayno != string.Empty)
            {
                switch (ls_scanpayno.Substring(0, 2))
                {
                    case "28":
                        ls_auth_code = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10"://微信支付
                    case "11"://微信支付
                    case "12"://微信支付
                    case "13"://微信支付
                    case "14"://微信支付
                    case "15"://微信支付
                        ls_auth_code = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_auth_code = "翼支付";
                        break;
                    case "62":
                        ls_auth_code = "银联云闪付";
                        break;
                    case "01":
                        ls_auth_code = "数币";
                        break;
                    case "xx":
                        ls_auth_code = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }

            // Only shoplist, compared case-insensitively, may run without AppSecret and Store_ID.
            if (ls_PayType.ToLower() != "shoplist")
            {
                if (AppSecret == null || AppSecret == string.Empty)
                    throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
                if (Store_ID == null || Store_ID == string.Empty)
                    throw new ServerWarningException("未正确配置Store_ID，不能完成支付！");

            }
            // Each action selects the comma-separated field names allowed into the business
            // content; an action not listed leaves ls_params empty, so it normalises to ",," and
            // nothing is copied.
            switch (ls_PayType)
            {
                case "createandpay"://创建订单并支付
                    {
                        // createandpay rejects an empty or non-numeric cur_pay and any amount of
                        // zero or less, then copies the amount into Total.
                        ls_total_amount = ForestJson.GetItem(js, "cur_pay");
                        if (ls_total_amount == string.Empty || !base_function.IsNumber(ls_total_amount))
                        {
                            throw new System.Exception("微支付不允许空刷！");
                        }
                        ldc_total = double.Parse(ls_total_amount);
                        if (ldc_total <= 0)
                            throw new System.Exception("收银金额错误！");

                        ls_total_amount = ForestJson.GetItem(js, "cur_pay");
                        if (base_function.IsNumber(ls_total_amount))
                            js["Total"] = ls_total_amount;
                        ls_params = "out_trade_no,shopdate,subject,total_amount,currency,seller_id,seller_name,timeout_express,extend_params,extra_common_param,business_code,bank_type,scene,auth_code,device_info,sub_merchant,consignee_info,appid,limit_credit_pay,hb_fq_num,fq_type,allow_repeat_pay,fail_notify_url,detail,aliGoodsDetails,submer_ip,store_id,alipay_store_id,operator_id,union_qrcode_259_params,terminal_params,business_params,extend_params_channel,corp_src_superieor,unionPayGoodsDetails";
                        ls_interface_type = "openapi.payment.order.swipe";
                        break;
                    }
                case "close":
                    {
                        // After normalisation this becomes ",merchant_order_sn,{order_sn},", so
                        // merchant_order_sn is the only real key it admits.
                        ls_params = "merchant_order_sn={order_sn}";
                        ls_interface_type = "openapi.payment.order.close";
                        break;
                    }
                case "cancel"://原支付状态，调用本接口进行撤销。
                    {
                        ls_params = "merchant_order_sn={order_sn}";
                        ls_interface_type = "openapi.payment.order.reverse";
                        break;
                    }
                case "return":
                    {
                        ls_params = "merchant_refund_sn,ins_order_sn,refund_amountXXX,trade_no,refund_money";
                        ls_interface_type = "openapi.payment.order.refund";
                        break;
                    }
                case "return_query":
                    {
                        ls_params = "merchant_id,merchant_refund_sn,trade_no";
                        ls_interface_type = "openapi.payment.order.refund.query";
                        break;
                    }
                case "query":
                case "refresh":
                    {
                        ls_params = "merchant_order_sn={order_sn}";
                        ls_interface_type = "openapi.payment.order.query";
                        break;
                    }
                case "reconciliation":
                    {
                        // An invalid busdate stops the call; a valid one is split into integer
                        // year, month and day entries that the whitelist then copies.
                        string lsod_date = ForestJson.GetItem(js, "busdate");
                        if (!base_function.IsDateTime(lsod_date))
                            throw new ServerWarningException("查询日期无效");
                        js["year"] = DateTime.Parse(lsod_date).Year;
                        js["month"] = DateTime.Parse(lsod_date).Month;
                        js["day"] = DateTime.Parse(lsod_date).Day;
                        ls_params = "store_id,year,month,day,page,limit";
                        ls_interface_type = "openapi.payment.order.reconciliation";
                        break;
                    }
                case "GetAuthInfo":
                case "getauthinfo":
                    {
                        params_js["vendor_sn"] = "YOUR_VENDOR_SN";
                        params_js["AppSecret"] = "YOUR_APP_SECRET";

                        ls_params = "merchant_id,store_id,store_name,device_id,attach,rawdata";
                        ls_interface_type = "openapi.agent.facepay.getauthinfo";
                        break;
                    }
            }

            // A sales list is reshaped only when it has fewer than 50 rows; the reshaped list goes
            // into js["detail"], which the createandpay whitelist copies into the business
            // content.
            if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
            {
                object[] ls_salesitems = js["salesitems"] as object[];
                foreach (xdic row in ls_salesitems)
                {
                    if (row == null)
                        continue;
                    row["goods_id"] = row.GetString("barcode");
                    row["goods_name"] = row.GetString("name");
                    row["quantity"] = row.GetDecimal("amount");
                    // Unit price in cents, rounded down: sum_sell 10.5 over amount 3 gives 3.5 ×
                    // 100 = 350.
                    row["price"] = Math.Floor(row.GetDecimal("sum_sell") / row.GetDecimal("amount") * 100);
                    row.Remove("barcode");
                    row.Remove("code");
                    row.Remove("name");
                    row.Remove("amount");
                    row.Remove("sum_sell");
                }
                // cost_price is Total in cents rounded down, e.g. Total 12.345 gives 1234.
                js["detail"] = new xdic("cost_price", Math.Floor(js.GetDecimal("Total") * 100), "receipt_id", js["receipt"], "goods_detail", ls_salesitems);
            }

            if (this.sys_config == null)
            {
                org_params_js["merchant_no"] = merchant_no;
                org_params_js["term_no"] = term_no;
            }

            // Top-level fields; total_amount is sum_pay in cents truncated by the int cast, e.g.
            // 12.345 becomes 1234.
            params_js["out_order_no"] = ls_org_order;
            params_js["merchant_no"] = org_params_js["merchant_no"];
            params_js["vpos_id"] = "";
            params_js["channel_id"] = "";
            params_js["total_amount"] = (int)(js.GetDecimal("sum_pay") * 100);
            // The order expires 90 seconds after busdate, formatted without separators.
            params_js["order_efficient_time"] = js.GetDateTime("busdate").AddSeconds(90).ToString("yyyyMMddHHmmss");
            params_js["notify_url"] = "";
            params_js["support_cancel"] = "1";
            params_js["support_refund"] = "1";
            params_js["support_repeat_pay"] = "0";
            params_js["out_user_id"] = "";
            params_js["callback_url"] = "";
            params_js["order_info"] = ls_subject;
            params_js["term_no"] = org_params_js["term_no"];
            params_js["split_mark"] = "";
            params_js["settle_type"] = "";
            params_js["out_split_info"] = "";
            params_js["counter_param"] = "";
            params_js["counter_remark"] = "";
            params_js["busi_type_param"] = "";
            params_js["sgn_info"] = "";
            params_js["product_id"] = "";
            params_js["goods_mark"] = "";
            params_js["goods_field"] = "";
            params_js["order_scene_field（待上线）"] = "";


            // Defaults for the business content; any whitelisted non-empty input value copied
            // below overwrites them. Unlike the top-level total_amount, the total_amount here is
            // left as a decimal, not converted to cents.
            child_params_js["out_trade_no"] = ls_org_order;
            child_params_js["shopdate"] = DateTime.Now.ToString("yyyyMMdd");
            child_params_js["subject"] = ls_subject;
            child_params_js["total_amount"] = js.GetDecimal("sum_pay");
            child_params_js["currency"] = "CNY";
            child_params_js["seller_id"] = "";
            child_params_js["seller_name"] = "";
            child_params_js["timeout_express"] = "90";
            child_params_js["extend_params"] = "";
            child_params_js["extra_common_param"] = "";
            child_params_js["business_code"] = "";
            child_params_js["bank_type"] = "";
            child_params_js["scene"] = "";
            child_params_js["auth_code"] = js["ScanPayNo"];
            child_params_js["device_info"] = "";
            child_params_js["sub_merchant"] = "";
            child_params_js["consignee_info"] = "";
            child_params_js["appid"] = "";
            child_params_js["limit_credit_pay"] = "";
            child_params_js["hb_fq_num"] = "";
            child_params_js["fq_type"] = "";
            child_params_js["allow_repeat_pay"] = "";
            child_params_js["fail_notify_url"] = "";
            child_params_js["detail"] = "";
            child_params_js["aliGoodsDetails"] = "";
            child_params_js["submer_ip"] = "";
            child_params_js["store_id"] = "";
            child_params_js["alipay_store_id"] = "";
            child_params_js["operator_id"] = "";
            child_params_js["union_qrcode_259_params"] = "";
            child_params_js["terminal_params"] = "";
            child_params_js["business_params"] = "";
            child_params_js["extend_params_channel"] = "";
            child_params_js["corp_src_superieor"] = "";
            child_params_js["unionPayGoodsDetails"] = "";

            // Turns "=" and "&" into commas, lowercases the list and wraps it in commas so that
            // IndexOf matches only whole names; input keys are lowercased too, so matching ignores
            // case.
            ls_params = "," + ls_params.Replace("=", ",").Replace("&", ",").ToLower() + ",";
            // Null values and empty strings are skipped so the defaults above stay; other values,
            // including nested dictionaries and arrays, are copied as they are.
            foreach (KeyValuePair<string, object> item in js)
            {
                if (ls_params.IndexOf("," + item.Key.ToLower() + ",") < 0)
                    continue;
                if (item.Value == null)
                    continue;
                if (item.Value is string && item.Value.ToString() == string.Empty)
                    continue;
                child_params_js[item.Key] = item.Value;
            }

            params_js["biz_content"] = child_params_js;

            // The string to sign is every top-level entry as key=value joined by "&", with
            // biz_content rendered as JSON text; the trailing "&" is trimmed below.
            ls_postdata = string.Empty;
            foreach (KeyValuePair<string, object> item in params_js)
            {
                switch (item.Key)
                {
                    case "biz_content":
                        ls_postdata += item.Key + "=" + xjson.to_string(child_params_js) + "&";
                        break;
                    default:
                        ls_postdata += item.Key + "=" + Convert.ToString(item.Value) + "&";
                        break;
                }
            }

            if (ls_postdata.EndsWith("&"))
                ls_postdata = ls_postdata.Substring(0, ls_postdata.Length - 1);

            // The key is params_js's own AppSecret entry when params_js has a non-empty vendor_sn,
            // which only the getauthinfo branch sets; otherwise it is the static AppSecret.
            ls_sign = GenerateSign(ls_postdata, params_js.GetString("vendor_sn") == string.Empty ? AppSecret : params_js.GetString("AppSecret"), "", "");

            // sign is added after signing, so it is not part of the signed string, and biz_content
            // is replaced by its JSON text so the body carries it as a string.
            params_js["sign"] = ls_sign;
            params_js["biz_content"] = xjson.to_string(child_params_js);

            ls_postdata = xjson.to_string(params_js);
            ls_url = "https://shq-api.51fubei.com/gateway";
            DateTime startTime = DateTime.Now;
            try
            {
                // The log path is ApplicationPath\ResultFiles\<day>\<order>_<ticks>.txt; it is
                // built before the request so the finally block can still write it when the call
                // fails.
                ls_txt = NoName.ApplicationPath + "\\ResultFiles\\";
                ls_txt += DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_txt))
                    Directory.CreateDirectory(ls_txt);
                ls_txt += ls_org_order + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                startTime = DateTime.Now;
                // On success err holds the raw response body, which is parsed below.
                err = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_postdata);

            }
            catch (Exception ex)
            {
                // Keeps message and stack trace for the log file written in finally.
                err = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a DNS failure during createandpay becomes a made-up reply with result_code
                // DNSERROR; any other exception is rethrown after the log is written.
                if (ls_PayType == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    org_params_js = new xdic();
                    org_params_js["code"] = "DNS Error!";
                    org_params_js["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    org_params_js["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    org_child_params_js = new xdic();
                    org_child_params_js["result_code"] = "DNSERROR";
                    org_child_params_js["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                    throw ex;
            }
            finally
            {
                // Logging failures are swallowed so they cannot replace the payment result or the
                // rethrown exception.
                try
                {
                    File.WriteAllText(ls_txt, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\nStart:" + startTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_postdata + "\r\n\r\n" + err + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {
                }
            }

            // Normal path: a null response or one under 10 characters raises a retry warning;
            // otherwise the body is parsed and a fresh result dictionary starts.
            if (org_child_params_js == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_total_fee);

                if (err == null || err.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                org_child_params_js = xjson.to_object(err) as xdic;
                org_params_js = new xdic();
            }

            // Status "01" is the default; only the success branches below set "00".
            org_params_js["Status"] = "01";
            ls_result_code = org_child_params_js.GetString("result_code").ToUpper();
            // First mapping, from the gateway code to an intermediate code: 200 takes trade_state,
            // or refund_status for return_query; 400 and 500 become waiting or failure codes;
            // DNSERROR becomes ORDER_FAIL.
            switch (ls_result_code)
            {
                case "200":
                    if (ForestJson.GetItem(org_child_params_js, "result_message") == "订单撤销中")
                    {
                        org_params_js["Status"] = "01";
                        ls_result_code = "REVOKED";
                    }
                    else
                    {
                        // The reply's data object becomes the result dictionary, so Status must be
                        // set again on it.
                        org_params_js = org_child_params_js["data"] as xdic;

                        org_params_js["Status"] = "01";
                        ls_result_code = (ls_PayType == "return_query") ? org_params_js.GetString("refund_status").ToUpper() : org_params_js.GetString("trade_state").ToUpper();
                    }
                    break;
                // Without AUTH_CODE_INVALID, a message naming a missing order, a failed trade, low
                // balance or bad parameters gives NOTFOUND, unless sub_code is ACQ.TRADE_NOT_EXIST
                // or the message asks to revoke the order, which count as still paying.
                case "400"://订单状态错误
                    if (ForestJson.GetItem(org_child_params_js, "result_message").IndexOf("AUTH_CODE_INVALID") < 0)
                    {
                        ls_return_msg = ForestJson.GetItem(org_child_params_js, "result_message");
                        if (org_child_params_js.GetString("sub_code") != "ACQ.TRADE_NOT_EXIST" && ls_return_msg.IndexOf("请撤销订单") < 0 && (ls_return_msg.IndexOf("未找到订单") >= 0 || ls_return_msg.IndexOf("交易失败") >= 0 || ls_return_msg.IndexOf("支付失败") >= 0 || ls_return_msg.IndexOf("不存在此订单") >= 0 || ls_return_msg.IndexOf("交易不存在") >= 0 || ls_return_msg.IndexOf("余额不足") >= 0 || ls_return_msg.IndexOf("参数有误") >= 0))
                        {
                            ls_result_code = "NOTFOUND";
                            org_params_js["code"] = "ORDER_FAIL";
                            org_params_js["order_status"] = "ORDER_FAIL";
                            org_params_js["trade_status"] = "ORDER_FAIL";
                        }
                        else
                            ls_result_code = "USERPAYING";
                    }
                    else
                    {
                        // An invalid auth code is a hard failure, and lb_failed keeps order_price
                        // from being copied below.
                        lb_failed = true;
                        ls_result_code = "FAIL";
                        org_params_js["code"] = "FAIL";
                        org_params_js["order_status"] = (ls_PayType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                        org_params_js["trade_status"] = "ORDER_FAIL";
                    }
                    break;
                case "500":
                    ls_result_code = "USERPAYING";
                    break;
                // Traced through the second switch, ORDER_FAIL falls to default, giving retcode
                // FAIL with order_status ORDER_FAIL, since only createandpay produces DNSERROR.
                case "DNSERROR":
                    ls_result_code = "ORDER_FAIL";
                    break;
                default:
                    lb_failed = true;
                    ls_result_code = "FAIL";
                    org_params_js["code"] = "FAIL";
                    org_params_js["order_status"] = (ls_PayType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    org_params_js["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // Unless the first mapping failed hard, the amounts are taken from the reply's
            // order_price; the success branch below replaces them with the original fee.
            if (!lb_failed)
            {
                org_params_js["SaleMoney"] = org_params_js["order_price"];
                js["SaleMoney"] = org_params_js["order_price"];
                org_params_js["total_amount"] = org_params_js["order_price"];
            }
            // Second mapping, from the intermediate code to the caller's retcode and status
            // fields.
            switch (ls_result_code)
            {
                case "REVOKED_ERROR":
                    // A pay_time longer than 6 characters in the input is taken as proof of
                    // payment; otherwise the code is handled like USERPAYING.
                    if (js.GetString("pay_time").Length > 6)
                    {
                        ls_result_code = "OK";
                        org_params_js["code"] = "SUCCESS";
                        org_params_js["Status"] = "00";
                        org_params_js["order_status"] = "SUCCESS";
                        org_params_js["trade_status"] = "TRADE_SUCCESS";
                    }
                    else
                        goto case "USERPAYING";
                    break;
                case "USERPAYING":
                case "REVOKING":
                        ls_result_code = "WAIT";
                        // A query still waiting 3 minutes after busdate is closed as failed:
                        // busdate 10:00:00 queried at 10:03:00 or later gives FAIL.
                        if (ls_PayType == "query")
                        {
                            ls_txt = ForestJson.GetItem(js, "busdate");
                            if (base_function.IsDateTime(ls_txt) && DateTime.Now >= DateTime.Parse(ls_txt).AddMinutes(3))
                            {
                                org_child_params_js["result_message"] = "订单支付超时失败！";
                                ls_result_code = "FAIL";
                                org_params_js["code"] = "FAIL";
                                org_params_js["order_status"] = "FAIL";
                                org_params_js["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                        org_child_params_js["result_message"] = "正在等待用户输入密码！";
                        org_params_js["code"] = "WAIT_BUYER_PAY";
                        org_params_js["order_status"] = "TRADE_SUCCESS";
                        org_params_js["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                // Both payment success and refund success report Status "00" and the fee
                // remembered at the start.
                case "SUCCESS":
                case "REFUND_SUCCESS":
                    ls_result_code = "OK";
                    org_params_js["code"] = "SUCCESS";
                    org_params_js["Status"] = "00";
                    org_params_js["order_status"] = "SUCCESS";
                    org_params_js["trade_status"] = "TRADE_SUCCESS";
                    org_params_js["total_amount"] = ls_total_fee;
                    org_params_js["SaleMoney"] = ls_total_fee;
                    break;
                // Closed and revoked orders report FAIL with TRADE_CLOSED.
                case "CLOSED":
                case "REVOKED":
                    //撤销成功
                    ls_result_code = "FAIL";
                    org_params_js["code"] = "FAIL";
                    org_params_js["order_status"] = "FAIL";
                    org_params_js["order_status"] = (ls_PayType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    org_params_js["trade_status"] = "TRADE_CLOSED";
                    org_child_params_js["result_message"] = "订单已撤销";
                    break;
                case "NOTFOUND":
                    ls_result_code = "ORDER_FAIL";
                    org_params_js["code"] = "ORDER_FAIL";
                    org_params_js["order_status"] = "ORDER_FAIL";
                    org_params_js["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ls_result_code = "FAIL";
                    org_params_js["code"] = "FAIL";
                    org_params_js["order_status"] = "FAIL";
                    org_params_js["order_status"] = (ls_PayType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    org_params_js["trade_status"] = "ORDER_FAIL";
                    break;
            }


            // The message comes from result_message, which the waiting and closed branches above
            // overwrite.
            org_params_js["retcode"] = ls_result_code;
            ls_msg = org_child_params_js.GetString("result_message");
            org_params_js["Message"] = ls_msg;
            org_params_js["sub_msg"] = ls_msg;
            org_params_js["PayMent"] = ls_auth_code;

            // A successful cancel is reported with Status "09" instead of "00".
            if (ls_PayType == "cancel")
            {
                if (ls_result_code == "OK")
                {
                    org_params_js["Status"] = "09";
                    org_params_js["Message"] = "订单已取消!";
                }
            }
            return org_params_js;
        }

        /// <summary>
        /// Turns the call into a status query: Func stays return_query when already set, so a
        /// refund query is kept; any other value becomes query, and billid is used as the order
        /// number.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object retobj = OnlinePay(js);
            return retobj;
        }


        /// <summary>
        /// Sets both action keys to cancel, so OnlinePay dispatches it as a cancel, and uses billid
        /// as the order number.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            object retobj = OnlinePay(js);
            return retobj;
        }

        /// <summary>
        /// Error text is "FAIL", a newline, then "Status:01,Message:" followed by the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_txt = string.Empty;
            ls_txt = "FAIL\n";
            ls_txt += string.Format("Status:01,Message:{0}", ex.Message);
            return ls_txt;
        }

        /// <summary>
        /// Delegates entirely to the base-class DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// obj must be a dictionary whose "list" holds the reconciliation rows; returns null when
        /// no row matches the current Store_ID, otherwise a StringBuilder holding one statement.
        /// </summary>
        public override object ResultToTable(object obj)
        {
            StringBuilder sbTable = new StringBuilder();
            string ls_row, ls_sql = string.Empty;
            object[] pay_info = (obj as xdic)["list"] as object[];
            // Unix epoch moved to local time; create_time and pay_time are seconds added to it, so
            // 86400 gives one day after it.
            DateTime dt1970 = System.TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
            string ls_busdate = string.Empty, ls_paytime = string.Empty, ls_gysname = string.Empty;
            string lspay_product_type = string.Empty, ls_msg = string.Empty, ls_org_order = string.Empty, ls_org_trade_no = string.Empty, ls_organ = string.Empty;
            string hcoa_orgname = string.Empty;
            string ls_merchant_order_sn = string.Empty, ls_out_order_no = string.Empty;
            string ls_state = string.Empty, ls_return_msg = string.Empty;
            string ls_pay_type = string.Empty, ls_payment = string.Empty, ls_wechat_order_sn = string.Empty;
            string ls_posid = string.Empty, ls_receid = string.Empty, ls_receipt = string.Empty, ls_org_orgname = string.Empty, ls_hs_organ = string.Empty;
            int ll_returngoods = 1, ll_status = 0, ll_sumzoom = 0, ll_pay_type = 0;
            decimal ldc_sum = 0, ldc_total = 0, ldc_fee = 0, ldc_income = 0;
            int i = 0, j = 0, k = 0;
            long ll_ms = 0;

            ls_organ = ForestJson.GetItem(obj as xdic, "organ");

            // Keeps only dictionary rows whose store_id equals the static Store_ID loaded by
            // OnlinePay.
            IEnumerable<object> rows = pay_info.Where(row => row is xdic && (row as xdic).GetString("store_id") == Store_ID);
            if (rows == null || rows.Count() <= 0)
                return null;

            // The column order here must match the placeholder order of the row tuple built in the
            // loop.
            ls_sql = "replace into order_sn(busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type) values";
            sbTable.Append(ls_sql);

            foreach (xdic row in rows)
            {
                ll_ms = row.GetInt32("create_time");
                ls_busdate = dt1970.AddSeconds(ll_ms).ToString("yyyy-MM-dd HH:mm:ss");
                ll_ms = row.GetInt32("pay_time");
                // A pay_time of zero or less is written as SQL null instead of a quoted time.
                if (ll_ms > 0)
                {
                    ls_paytime = "'" + dt1970.AddSeconds(ll_ms).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                }
                else
                    ls_paytime = "null";
                ls_merchant_order_sn = ForestJson.GetItem(row, "merchant_order_sn");
                ls_out_order_no = ForestJson.GetItem(row, "order_sn");
                ls_posid = ForestJson.GetItem(row, "posid");
                ls_receid = ForestJson.GetItem(row, "receid");
                ls_receipt = ForestJson.GetItem(row, "receipt");
                ll_pay_type = row.GetInt32("pay_type");
                // pay_type 1 and 2 get their own labels; any other value gets the generic label.
                switch (ll_pay_type)
                {
                    case 1:
                        ls_payment = "微信";
                        break;
                    case 2:
                        ls_payment = "支付宝";
                        break;
                    default:
                        ls_payment = "其它";
                        break;
                }
                ll_returngoods = row.GetInt32("returngoods");
                // A returngoods of zero or less is stored as 1.
                ll_returngoods = ll_returngoods <= 0 ? 1 : ll_returngoods;
                ldc_sum = row.GetDecimal("sum_sell");
                ldc_total = row.GetDecimal("total_fee");
                ldc_fee = row.GetDecimal("fee");
                ldc_income = row.GetDecimal("income");
                ls_hs_organ = ForestJson.GetItem(row, "store_id");
                ll_status = row.GetInt32("pay_status");
                // Free-text values pass through SqlQuote; the time fields and payment label are
                // built above, and the numbers are formatted directly.
                ls_sql = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10},{11},{12},'{13}',{14},{15},{16})", ls_busdate, SqlQuote(ls_merchant_order_sn), SqlQuote(ls_out_order_no), SqlQuote(ls_organ), SqlQuote(ls_posid), SqlQuote(ls_receid), SqlQuote(ls_receipt), ls_payment, ll_returngoods, ldc_sum, ldc_total, ldc_fee, ldc_income, SqlQuote(ls_hs_organ), ls_paytime, ll_status, ll_pay_type);
                sbTable.Append(ls_sql);
                // Rows are separated by a comma and a line break, and the last row is followed by
                // ";" instead.
                if (i < rows.Count() - 1)
                    sbTable.Append(",\r\n");
                i++;
            }
            if (i > 0)
                sbTable.Append(";");
            else
                return null;
            return sbTable;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. a'b
        /// becomes a''b; null is returned unchanged.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }
    }
}
