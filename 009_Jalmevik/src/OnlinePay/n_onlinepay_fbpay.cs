/*
 * Implements a payment-gateway provider on top of n_onlinepay: OnlinePay takes a request
 * dictionary, fills it with defaults, builds a signed JSON envelope for the operation chosen by
 * Func, posts it, logs the exchange and turns the gateway reply into a status dictionary. The
 * outer parameters go in pdic and the operation fields in d, which is trimmed to a per-operation
 * whitelist before GenerateSign hashes the sorted parameters with the secret. GetOnlinePayResult
 * and OnlinePayCancel only set Func and order_sn before reusing OnlinePay. ResultToTable turns a
 * list reply into one "replace into" statement, keeping only rows whose store_id matches Store_ID.
 * That value is taken from sys_config inside OnlinePay, so ResultToTable relies on an earlier
 * OnlinePay call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 富邦商城支付
    /// </summary>
    public class n_onlinepay_fbpay : n_onlinepay
    {
        /// 应用编号，资金接收方
        internal string AppID { get; set; }

        /// <summary>
        /// Secret used only at signing time, where it is appended to the text before hashing;
        /// OnlinePay reads it from the "SecretKey" config entry.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Sent as store_id and used by ResultToTable to pick rows; read from the "store_id" config
        /// entry, or from "openid" when that entry is empty.
        /// </summary>
        internal string Store_ID { get; set; }
        /// <summary>
        /// Copied into biz_content as sub_appid; when it is null or empty, the whitelist loop drops
        /// the field.
        /// </summary>
        internal string sub_appid { get; set; }
        /// <summary>
        /// Text sent as the order body; when it is null or empty, the WeiXin/subject option is
        /// used, then a fixed default.
        /// </summary>
        public string Subject { get; set; }//商品名称
        public n_onlinepay_fbpay()
        {
            InterFaceType = "生活圈";
        }
        /// <summary>
        /// The request dictionary js is changed in place (order_sn, cur_pay, SaleMoney, mapped
        /// gateway keys, salesitems entries), so the caller sees those changes. The method returns
        /// a new or gateway-supplied dictionary, not js.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string retcode = string.Empty;
            string js_rq = string.Empty;
            string js_rs = string.Empty;
            string strUserAuthCode = string.Empty;
            string ls_api = string.Empty;
            string ls_mchid = string.Empty;
            string tmp = string.Empty;
            string ls_error = string.Empty;
            string method = "POST";
            string response = string.Empty;
            string err = string.Empty;
            string code_1 = string.Empty;
            string code_2 = string.Empty;
            string code_3 = string.Empty;
            string device_id = string.Empty;
            string biz_content = string.Empty;
            string err_msg = string.Empty;
            string STATUS = string.Empty;
            string code_4 = string.Empty;
            string result_code = string.Empty;
            string result_message = string.Empty;
            string Func = string.Empty;
            double soney = 0;
            string sale_money = string.Empty;
            string order_sn = string.Empty;
            string buydate = string.Empty;
            string payment = ForestJson.GetItem(js, "payment");
            string ScanPayNo = string.Empty;
            string ColCode = string.Empty;
            string keepPath = string.Empty;
            g.xdic pdic = new g.xdic();
            g.xdic d = new g.xdic();
            g.xdic js2 = null;
            g.xdic rdic = null;
            bool is_fail = false;
            string log_o, log_i;
            // Set again just before the HTTP call, so the logged start time is the request time.
            // This first value is logged only if the call is never reached.
            DateTime start_time = DateTime.Now;
            var subject = Subject ?? string.Empty;
            if (subject == string.Empty && Options != null) subject = Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            // Credentials are refreshed only when sys_config has entries; otherwise the properties
            // keep whatever values they already held.
            if (sys_config != null && sys_config.Count > 0)
            {
                AppID = sys_config.GetString("AppID");
                AppSecret = sys_config.GetString("SecretKey");
                Store_ID = sys_config.GetString("store_id");
                if (Store_ID == string.Empty) Store_ID = sys_config.GetString("openid");
            }
            js["store_id"] = Store_ID;
            ForestJson.SetItem(js, "subject", subject);
            // A GUID without dashes is already 32 hex characters, so cutting to 32 leaves only the
            // GUID and the tick count is cut off.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks).Substring(0, 32));
            sale_money = ForestJson.GetItem(js, "SaleMoney");
            // A missing or non-numeric SaleMoney falls back to sum_pay.
            if (sale_money == string.Empty || !base_function.IsNumber(sale_money)) sale_money = ForestJson.GetItem(js, "sum_pay");
            // Turns yuan into cents, e.g. "12.34" becomes "1234" ("0" format rounds). The original
            // string is put back after a reply is received.
            if (sale_money != string.Empty && sys_config != null && sys_config.Count > 0) ForestJson.SetItem(js, "SaleMoney", (double.Parse(sale_money) * 100).ToString("0"));
            order_sn = ForestJson.GetItem(js, "order_sn");
            // The length check runs before the billid fallback, so it applies only to an order_sn
            // given directly in the request.
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_sn;
            }
            // OnlinePayCancel and GetOnlinePayResult set both Func and PayType, so either key
            // selects the operation.
            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty) Func = ForestJson.GetItem(js, "PayType");
            // cur_pay is taken from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total. SaleMoney may already be in cents here, e.g. SaleMoney "12.34" gives cur_pay
            // "1234".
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
            // When paying, an order number under 10 characters is replaced with a 20-character one.
            // The leading timestamp digits fill whatever length the ticks leave, e.g. 18 tick
            // digits plus a 2-digit prefix.
            if (order_sn.Length < 10 && Func == "createandpay")
            {
                order_sn = DateTime.Now.Ticks.ToString();
                tmp = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = tmp + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }
            // tmp takes the Options value too, so "0000" is used only when neither the request
            // nor Options gives an organ.
            tmp = ForestJson.GetItem(js, "organ");
            if (tmp == string.Empty && Options != null)
            {
                tmp = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", tmp);
            }
            if (tmp == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayNo != string.Empty)
            {
                // The first two digits of the scanned code set the payment label and pay_type: 28
                // gives type 2, 10 to 15 give type 1, and "xx" gives type 3. 51, 62 and 01 change
                // only the label, and other prefixes keep the request's payment. The code needs at
                // least two characters.
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        payment = "翼支付";
                        break;
                    case "62":
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "xx":
                        payment = "百度";
                        js["pay_type"] = "3";
                        break;
                }

            }
            // All operations except shoplist (compared case-insensitively) need all three
            // credentials.
            if (Func.ToLower() != "shoplist")
            {
                if (this.AppID == null || this.AppID == string.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");
                if (this.AppSecret == null || this.AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
                if (this.Store_ID == null || this.Store_ID == string.Empty) throw new ServerWarningException("未正确配置Store_ID，不能完成支付！");
            }
            // Func chooses the gateway method and the comma list of biz_content fields that may be
            // sent. Any other Func leaves both empty, so every field in d is removed later.
            switch (Func)
            {
                case "createandpay"://支付
                    tmp = ForestJson.GetItem(js, "cur_pay");
                    // A payment must carry a numeric cur_pay greater than zero.
                    if (tmp == string.Empty || !base_function.IsNumber(tmp))
                    {
                        throw new System.Exception("微支付不允许空刷！");
                    }
                    soney = double.Parse(tmp);
                    if (soney <= 0)
                        throw new System.Exception("收银金额错误！");
                    tmp = ForestJson.GetItem(js, "cur_pay");
                    // Total feeds the cost_price of the detail block built below.
                    if (base_function.IsNumber(tmp)) js["Total"] = tmp;
                    ls_mchid = "merchant_order_sn,merchant_id,auth_code,total_amount,store_id,cashier_id,sub_appid,royalty,goods_tag,detail,device_no,device_info,channel_tag,body,attach,timeout_express,notify_url,alipay_extend_params,platform_store_id,disable_pay_channels,remark,bs_info,terminal_info";
                    ls_api = "fbpay.order.pay";
                    break;
                case "query"://查询订单
                case "refresh":
                    ls_mchid = "merchant_id,order_sn,merchant_order_sn,ins_order_sn";
                    ls_api = "fbpay.order.query";
                    break;
                case "close":
                case "cancel"://关闭订单/取消订单
                    ls_mchid = "merchant_id,order_sn,merchant_order_sn";
                    ls_api = "fbpay.order.close";
                    break;
                case "return"://退款
                    ls_mchid = "merchant_id,order_sn,merchant_order_sn,ins_order_sn,merchant_refund_sn,refund_amount,handler,device_no";
                    ls_api = "fbpay.order.refund";
                    break;
                case "return_query"://退款查询
                    ls_mchid = "merchant_id,refund_sn,merchant_refund_sn";
                    ls_api = "fbpay.order.refund.query";
                    break;
            }
            // Copies request values under the gateway's names. merchant_refund_sn reuses the order
            // number, so a refund is keyed by the same number as the sale.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];
            js["store_id"] = this.Store_ID;
            js["device_no"] = js["posid"];
            js["merchant_refund_sn"] = js["order_sn"];
            js["goods_tag"] = "示例商贸";
            js["limit"] = 100;
            //构造支付明细字段
            if (js.ContainsKey("salesitems") && (js["salesitems"] as Object[]).Length < 50)
            {
                Object[] varr = js["salesitems"] as Object[];
                foreach (g.xdic x in varr)
                {
                    if (x == null) continue;
                    x["goods_id"] = x.GetString("barcode");
                    x["goods_name"] = x.GetString("name");
                    x["quantity"] = x.GetDecimal("amount");
                    // Unit price in cents, rounded down: sum_sell 10 over amount 3 gives
                    // floor(333.33) = 333. An amount of zero makes the decimal division throw.
                    x["price"] = Math.Floor(x.GetDecimal("sum_sell") / x.GetDecimal("amount") * 100);
                    x.Remove("barcode");
                    x.Remove("code");
                    x.Remove("name");
                    x.Remove("amount");
                    x.Remove("sum_sell");
                }
                // cost_price is Total in cents, rounded down, e.g. Total "12.34" gives 1234.
                js["detail"] = new g.xdic("cost_price", Math.Floor(js.GetDecimal("Total") * 100),
                        "receipt_id", js["receipt"],
                        "goods_detail", varr
                    );
            }
            // pdic is the outer envelope signed by GenerateSign. Its biz_content holds the
            // dictionary d while signing and the JSON text of d when sent.
            pdic["app_id"] = AppID;
            pdic["method"] = ls_api;
            pdic["format"] = "json";
            pdic["sign_method"] = "md5";
            pdic["nonce"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + DateTime.Now.Ticks.ToString();
            pdic["version"] = "1.0";
            // Pre-seeding biz_content and sign fixes the order of the keys; GenerateSign leaves
            // sign out of the signed text.
            pdic["biz_content"] = "";
            pdic["sign"] = "";
            pdic["biz_content"] = d;
            // d gets the fields of every operation. The loop further down keeps only non-empty
            // ones named in ls_mchid, so the later assignments decide what is sent.
            d["merchant_order_sn"] = js["order_sn"];
            d["merchant_id"] = this.AppID;
            d["auth_code"] = js["ScanPayNo"];
            d["total_amount"] = js["cur_pay"];
            d["store_id"] = Store_ID;
            d["cashier_id"] = js["receid"];
            d["sub_appid"] = sub_appid;
            d["royalty"] = "";
            d["goods_tag"] = "";//订单优惠标记
            d["detail"] = js["detail"];
            d["device_no"] = js["posid"];
            d["device_info"] = js["posid"];//终端设备编号
            d["channel_tag"] = "";
            d["body"] = subject;//商品
            d["attach"] = "";//附加数据，在查询API和支付通知中原样返回，该字段主要用于商户携带订单的自定义数据
            // Latest pay time is the request's busdate plus two minutes, sent as a DateTime value.
            d["timeout_express"] = js.GetDateTime("busdate").AddMinutes(2);//该笔订单允许的最晚付款时间，逾期将关闭交易。
            d["notify_url"] = "";//支付后回调地址
            d["alipay_extend_params"] = "";
            d["platform_store_id"] = "";
            d["disable_pay_channels"] = "";//禁用支付方式
            d["remark"] = "";
            d["bs_info"] = "";//反扫场景标记
            d["terminal_info"] = "";
            d["merchant_id"] = d["merchant_id"] ?? "";
            // order_sn and ins_order_sn end up empty, so the filter removes them even when the
            // whitelist names them.
            d["order_sn"] = "";
            d["merchant_order_sn"] = d["merchant_order_sn"] ?? "";
            d["ins_order_sn"] = "";
            d["merchant_id"] = d["merchant_id"] ?? "";
            d["order_sn"] = "";
            d["merchant_order_sn"] = d["merchant_order_sn"] ?? "";
            d["store_name"] = js["organ_name"];
            d["device_id"] = js["posid"];
            d["merchant_id"] = d["merchant_id"] ?? "";
            d["order_sn"] = "";
            d["merchant_order_sn"] = d["merchant_order_sn"] ?? "";
            d["ins_order_sn"] = "";
            d["merchant_refund_sn"] = "";
            d["refund_amount"] = "";
            d["handler"] = "";
            d["device_no"] = d["device_no"] ?? "";
            d["trade_no"] = js["ScanPayNo"];
            // refund_money is in no whitelist, so only refund_amount can reach the gateway.
            d["refund_amount"] = js["cur_pay"];
            d["refund_money"] = js["cur_pay"];
            d["merchant_refund_sn"] = js["order_sn"];
            d["merchant_id"] = d["merchant_id"] ?? "";
            d["refund_sn"] = "";
            d["merchant_refund_sn"] = d["merchant_refund_sn"] ?? "";
            // Wrapping in commas makes the lookup match whole names only, e.g. ",store_id," is not
            // found in ",platform_store_id,". Keys are lowercased first, so the whitelist must be
            // lowercase.
            ls_mchid = "," + ls_mchid + ",";
            // The keys are copied to a list so that entries can be removed from d while looping.
            List<string> keys = d.Keys.ToList();
            foreach (string s in keys)
            {
                if (d[s] == null || d[s].ToString() == string.Empty)
                {
                    d.Remove(s);
                    continue;
                }
                if (ls_mchid.IndexOf("," + s.ToLower() + ",") < 0)
                {
                    d.Remove(s);
                    continue;
                }
            }
            //通用签名
            tmp = this.GenerateSign(pdic, this.AppSecret);
            pdic["sign"] = tmp;
            // Serialises d with the same serializer GenerateSign used, so the sent text matches
            // the signed text.
            pdic["biz_content"] = g.xjson.to_string(d);
            js_rq = g.xjson.to_string(pdic);
            // ls_api is reused for the URL, so the log file records the endpoint rather than the
            // method name.
            ls_api = "https://shq-api.51fubei.com/gateway/agent";
            try
            {
                // Each call logs to its own file, ResultFiles\<date>\<order_sn>_<ticks>.txt under
                // the application path.
                keepPath = NoName.ApplicationPath
                    + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(keepPath))
                    System.IO.Directory.CreateDirectory(keepPath);
                keepPath = keepPath + order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                start_time = DateTime.Now;
                response = n_httpobject.GetWebMethodResult(ls_api, method, null, js_rq);
            }
            catch (Exception ex)
            {
                // Only a name-resolution failure during createandpay becomes a reply: a synthetic
                // DNSERROR result that later maps to a failed order. Every other error is rethrown
                // after the finally block logs it.
                response = ex.Message + "\r\n\r\n" + ex.StackTrace;
                if (Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    rdic = new g.xdic();
                    rdic["code"] = "DNS Error!";
                    rdic["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    rdic["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    js2 = new g.xdic();
                    js2["result_code"] = "DNSERROR";
                    js2["result_message"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // The log is written whether the call succeeded, was turned into a DNS reply or is
                // being rethrown. Errors while writing the log are ignored so they cannot hide the
                // payment result.
                try
                {
                    System.IO.File.WriteAllText(keepPath, ls_api + "\r\n\r\n" + (g.xjson.to_string(js))
                    + "\r\n\r\nStart:" + start_time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + js_rq + "\r\n\r\n" + response + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch { }
            }
            // js2 is null only when a real reply came back. SaleMoney is put back to its pre-cents
            // text, and a reply shorter than 10 characters counts as no result.
            if (js2 == null)
            {
                ForestJson.SetItem(js, "SaleMoney", sale_money);
                if (response == null || response.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                js2 = g.xjson.to_object(response) as g.xdic;
                rdic = new g.xdic();
            }
            //处理返回数据，构造数据库存储数据
            rdic["Status"] = "01";
            result_code = js2.GetString("result_code").ToUpper();
            switch (result_code)
            {
                case "200":
                    // A 200 reply whose message says the order is being revoked becomes REVOKED
                    // and is reported as a failure.
                    if (ForestJson.GetItem(js2, "result_message") == "订单撤销中")
                    {
                        rdic["Status"] = "01";
                        result_code = "REVOKED";
                    }
                    else
                    {
                        // On success the reply's data dictionary becomes the result. The state
                        // comes from refund_status for return_query and from trade_state
                        // otherwise.
                        rdic = js2["data"] as g.xdic;
                        rdic["Status"] = "01";
                        result_code = Func == "return_query" ? rdic.GetString("refund_status").ToUpper() : rdic.GetString("trade_state").ToUpper();
                        // An empty state after a refund or refund query counts as still pending
                        // (USERPAYING).
                        if (Func == "return" && result_code == string.Empty)
                        {
                            result_code = "USERPAYING";
                        }
                        else if (Func == "return_query" && rdic.GetString("refund_status") == string.Empty)
                        {
                            result_code = "USERPAYING";
                        }
                    }
                    break;
                case "400":
                    // An invalid payment code fails at once, and is_fail keeps the order_price
                    // copy below from running.
                    if (ForestJson.GetItem(js2, "result_message").IndexOf("AUTH_CODE_INVALID") >= 0)
                    {
                        result_code = "FAIL";
                        is_fail = true;
                        break;
                    }
                    //查询订单时的返回：
                    //{"result_code":"400", "result_message":"请检查商户订单号! :接口参数 not exist: merchant_order_sn:", "sub_code":"ACQ.SYSTEM_ERROR"}
                    //查询不到订单返回：
                    //{"result_code":"400", "result_message":"ACQ.TRADE_NOT_EXIST商户没有此交易_1,需确认错误原因重试", "sub_code":"ACQ.TRADE_NOT_EXIST"}
                    err_msg = ForestJson.GetItem(js2, "result_message");
                    // A 400 counts as not found only when the message has one of the listed
                    // failure phrases, the sub_code is not ACQ.TRADE_NOT_EXIST and the message
                    // does not ask for a revoke. Every other 400, including TRADE_NOT_EXIST, is
                    // treated as still pending.
                    if (js2.GetString("sub_code") != "ACQ.TRADE_NOT_EXIST" && err_msg.IndexOf("请撤销订单") < 0
                        && (err_msg.IndexOf("未找到订单") >= 0 || err_msg.IndexOf("交易失败") >= 0 || err_msg.IndexOf("支付失败") >= 0
                        || err_msg.IndexOf("不存在此订单") >= 0 || err_msg.IndexOf("交易不存在") >= 0 || err_msg.IndexOf("余额不足") >= 0
                        || err_msg.IndexOf("参数有误") >= 0 || err_msg.IndexOf("请核对退款号") >= 0))
                    {
                        result_code = "NOTFOUND";
                        rdic["code"] = "ORDER_FAIL";
                        rdic["order_status"] = "ORDER_FAIL";
                        rdic["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        result_code = "USERPAYING";
                    }
                    break;
                case "500":
                    result_code = "USERPAYING";
                    break;
                // ORDER_FAIL has no case in the second switch, so a DNS failure ends in its
                // default branch: FAIL, with order_status ORDER_FAIL for createandpay.
                case "DNSERROR":
                    result_code = "ORDER_FAIL";
                    break;
                default:
                    result_code = "FAIL";
                    is_fail = true;
                    break;
            }
            if (!is_fail)
            {
                // Amounts come from the gateway's order_price. When the result dictionary lacks
                // it, SaleMoney becomes null in both the result and js.
                rdic["SaleMoney"] = rdic["order_price"];
                js["SaleMoney"] = rdic["order_price"];
                rdic["total_amount"] = rdic["order_price"];
            }
            // REVOKED_ERROR counts as success only when the request's pay_time is longer than 6
            // characters; otherwise it is treated as pending.
            if (result_code == "REVOKED_ERROR" && js.GetString("pay_time").Length <= 6) result_code = "USERPAYING";
            switch (result_code)
            {
                case "REVOKED_ERROR":
                    result_code = "OK";
                    rdic["code"] = "SUCCESS";
                    // Status "00" marks success; every other state keeps the "01" set earlier.
                    rdic["Status"] = "00";
                    rdic["order_status"] = "SUCCESS";
                    rdic["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "USERPAYING":
                case "REVOKING":
                    result_code = "WAIT";
                    // A pending query more than three minutes after busdate is failed: busdate
                    // 10:00:00 queried at 10:03:00 gives FAIL. The break leaves the switch before
                    // the waiting texts are written.
                    if (Func == "query")
                    {
                        buydate = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(buydate))
                        {
                            if (DateTime.Now >= DateTime.Parse(buydate).AddMinutes(3))
                            {
                                //超时3分钟，按支付失败处理
                                js2["result_message"] = "订单支付超时失败！";
                                result_code = "FAIL";
                                rdic["code"] = "FAIL";
                                rdic["order_status"] = "FAIL";
                                rdic["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    js2["result_message"] = "正在等待用户输入密码！";
                    rdic["code"] = "WAIT_BUYER_PAY";
                    rdic["order_status"] = "TRADE_SUCCESS";
                    rdic["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "SUCCESS":
                case "REFUND_SUCCESS":
                    result_code = "OK";
                    rdic["code"] = "SUCCESS";
                    rdic["Status"] = "00";
                    rdic["order_status"] = "SUCCESS";
                    rdic["trade_status"] = "TRADE_SUCCESS";
                    // On success the reported amounts are the original yuan text, replacing the
                    // order_price copy made above.
                    rdic["total_amount"] = sale_money;
                    rdic["SaleMoney"] = sale_money;
                    break;
                case "CLOSED":
                case "REVOKED":
                    result_code = "FAIL";
                    rdic["code"] = "FAIL";
                    rdic["order_status"] = "FAIL";
                    // This second write decides order_status: ORDER_FAIL for a payment, FAIL for
                    // the other operations.
                    rdic["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    rdic["trade_status"] = "TRADE_CLOSED";
                    js2["result_message"] = "订单已撤销";
                    break;
                case "NOTFOUND":
                    result_code = "ORDER_FAIL";
                    rdic["code"] = "ORDER_FAIL";
                    rdic["order_status"] = "ORDER_FAIL";
                    rdic["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    result_code = "FAIL";
                    rdic["code"] = "FAIL";
                    //HELD,PAYERROR
                    rdic["order_status"] = "FAIL";
                    // As above, this later write decides order_status for unknown states.
                    rdic["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    rdic["trade_status"] = "ORDER_FAIL";
                    break;
            }
            rdic["retcode"] = result_code;
            // The message is the gateway's, or the text set in one of the branches above.
            result_message = js2.GetString("result_message");
            rdic["Message"] = result_message;
            rdic["sub_msg"] = result_message;
            rdic["PayMent"] = payment;
            switch (Func)
            {
                case "cancel":
                    if (result_code == "OK")
                    {
                        // A successful cancel reports Status "09" instead of "00".
                        rdic["Status"] = "09";
                        rdic["Message"] = "订单已取消!";
                    }
                    break;
            }
            return rdic;
        }

        /// <summary>
        /// 生成MD5签名
        /// </summary>
        /// <param name="rq">传入参数字典集</param>
        /// <param name="as_apb_nonce">应用密钥</param>
        /// <returns>返回大写MD5串</returns>
        public override string GenerateSign(g.xdic rq, string as_apb_nonce)
        {
            // Every parameter except sign, sorted by key, becomes key=value joined by "&".
            // biz_content is written as JSON, the other values with ToString.
            var mylui = from row in rq where row.Key != "sign" orderby row.Key select row;
            StringBuilder sb = new StringBuilder();
            string tmp = string.Empty;
            string st_md5 = string.Empty;
            //按字符排序,首字符小的在前面
            foreach (KeyValuePair<string, object> mc in mylui)
            {
                if (mc.Key.ToLower() == "biz_content")
                {
                    tmp = mc.Key + "=" + g.xjson.to_string(mc.Value) + "&";
                }
                else
                {
                    tmp = mc.Key + "=" + mc.Value.ToString() + "&";
                }
                sb.Append(tmp);
            }
            // Drops the trailing "&". The secret is then appended with no separator, e.g.
            // "...&version=1.0" followed directly by the secret, and the MD5 of the whole text is
            // returned in upper case.
            sb.Length--;
            //最后一次上面字符串再加appsecret
            sb.Append(as_apb_nonce);
            tmp = sb.ToString();
            st_md5 = g.xapi.md5(tmp).ToUpper();
            string verifystring = st_md5;
            return verifystring;
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        /// <param name="js">传入参数js</param>
        /// <returns></returns>
        public override object GetOnlinePayResult(g.xdic js)
        {
            // Func stays return_query when already set; otherwise it becomes query. order_sn is
            // always replaced by billid, so billid must carry the order number.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rt = this.OnlinePay(js);
            return rt;
        }

        /// <summary>
        /// 在线取消/关闭/撤单
        /// </summary>
        /// <param name="js">传入参数js</param>
        /// <returns></returns>
        public override object OnlinePayCancel(g.xdic js)
        {
            // Cancel goes through OnlinePay's close/cancel method, keyed by billid, and a
            // successful result gets Status "09".
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object rt = this.OnlinePay(js);
            return rt;
        }
        /// <summary>
        /// 向平台提示发叫错误
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_result = string.Empty;
            // Result text has the form "FAIL\nStatus:01,Message:<exception message>".
            ls_result = "FAIL\n"; ;
            ls_result += "Status:01,Message:" + ex.Message;
            return ls_result;
        }
        /// <summary>
        /// 执行自定义代码
        /// </summary>
        /// <param name="ls_input"></param>
        /// <returns></returns>
        public override string ExecFunction(object ls_input)
        {
            // Passes the input straight to the base class's DllExecuteOnlinePay.
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// 返回值处理成表
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object ResultToTable(Object obj)
        {
            // obj must be a dictionary with a "list" array. The statement is returned as a
            // StringBuilder, or null when no row matches Store_ID.
            StringBuilder sb = new StringBuilder();
            string ls_rq = string.Empty;
            string tmp = string.Empty;
            Object[] jarr = (obj as g.xdic)["list"] as Object[];
            // create_time and pay_time are seconds since the epoch, added to this local-time base,
            // e.g. 86400 gives the next day.
            System.DateTime dtStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            string c_busdate = string.Empty;
            string c_paytime = string.Empty;
            string order_sn = string.Empty;
            string ScanPayNo = string.Empty;
            string pos_id = string.Empty;
            string iv_rec_id = string.Empty;
            string paymentway = string.Empty;
            string receipt = string.Empty;
            int returngoods = 1;
            int pay_type = 0;
            int pay_status = 0;
            decimal sum_sell = 0;
            decimal sum_pay = 0;
            decimal sum_fee = 0;
            decimal income = 0;
            string StoreNo = string.Empty;
            string organ_id = string.Empty;
            int i = 0;
            long l = 0;
            organ_id = ForestJson.GetItem(obj as g.xdic, "organ");
            var lui = from row in jarr where row is g.xdic && (row as g.xdic).GetString("store_id") == this.Store_ID select row;
            // lui is a deferred query, so each Count() runs the filter again over jarr.
            if (lui != null && lui.Count() > 0)
            {
                sb.AppendFormat("replace into order_sn(busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type) values");
                foreach (object row in lui)
                {
                    g.xdic dic = row as g.xdic;
                    l = dic.GetInt32("create_time");
                    c_busdate = dtStart.AddSeconds(l).ToString("yyyy-MM-dd HH:mm:ss");
                    l = dic.GetInt32("pay_time");
                    // A pay_time of 0 or less is written as an unquoted SQL null; a real time is
                    // quoted.
                    if (l > 0)
                    {
                        c_paytime = "'" + dtStart.AddSeconds(l).ToString("yyyy-MM-dd HH:mm:ss") + "'";
                    }
                    else
                    {
                        c_paytime = "null";
                    }
                    order_sn = ForestJson.GetItem(dic, "merchant_order_sn");
                    ScanPayNo = ForestJson.GetItem(dic, "order_sn");
                    pos_id = ForestJson.GetItem(dic, "posid");
                    iv_rec_id = ForestJson.GetItem(dic, "receid");
                    receipt = ForestJson.GetItem(dic, "receipt");
                    pay_type = dic.GetInt32("pay_type");
                    // Only pay types 1 and 2 get their own label; every other value is stored
                    // under the generic label.
                    switch (pay_type)
                    {
                        case 1:
                            paymentway = "微信";
                            break;
                        case 2:
                            paymentway = "支付宝";
                            break;
                        default:
                            paymentway = "其它";
                            break;
                    }
                    returngoods = dic.GetInt32("returngoods");
                    // A returngoods value of zero or less is stored as 1.
                    returngoods = returngoods <= 0 ? 1 : returngoods;
                    sum_sell = dic.GetDecimal("sum_sell");
                    sum_pay = dic.GetDecimal("total_fee");
                    sum_fee = dic.GetDecimal("fee");
                    income = dic.GetDecimal("income");
                    StoreNo = ForestJson.GetItem(dic, "store_id");
                    pay_status = dic.GetInt32("pay_status");
                    // Text fields are quoted and escaped. The numbers are written unquoted with
                    // the current culture's formatting. paymentway is one of the three fixed
                    // labels, and c_paytime is already quoted or null.
                    tmp = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10},{11},{12},'{13}',{14},{15},{16})", c_busdate, EscapeSql(order_sn), EscapeSql(ScanPayNo), EscapeSql(organ_id), EscapeSql(pos_id), EscapeSql(iv_rec_id), EscapeSql(receipt), paymentway, returngoods, sum_sell, sum_pay, sum_fee, income, EscapeSql(StoreNo), c_paytime, pay_status, pay_type);
                    sb.Append(tmp);
                    // A separator goes after every row except the last, so the rows form one
                    // multi-row VALUES list.
                    if (i < lui.Count() - 1) sb.Append(",\r\n");
                    i++;
                }
                if (i > 0)
                {
                    sb.Append(";");
                }
                else
                {
                    return null;
                }
                return sb;
            }
            return null;
        }

        /// <summary>
        /// Backslashes are doubled before single quotes, so the added escapes are not escaped
        /// again: it's becomes it''s and a\b becomes a\\b. A null value stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            if (value == null) return value;
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
