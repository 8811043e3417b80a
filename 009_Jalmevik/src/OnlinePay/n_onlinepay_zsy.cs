/*
 * Connects a point-of-sale payment flow to a remote store-payment HTTP API for union-card
 * payments, balance lookups, order queries and refunds. Init logs in with the configured
 * credentials and caches a bearer token until it expires, and OnlinePay sends that token in the
 * Authorization header of each request. GetCardMoney, GetOnlinePayResult and OnlinePayCancel set a
 * "Func" value in the caller's request dictionary and then call OnlinePay. OnlinePay uses Func to
 * pick an endpoint and a list of allowed fields, builds and filters a JSON body, posts it, logs
 * the exchange to a dated file, and maps the reply's status onto the caller's status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using Jalmevik.OnlinePay;
using Jalmevik.Forest;
using g;   //g.dll 中的扩展方法。

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zsy :n_onlinepay
    {
        /// <summary>
        /// Set only by Init after a successful login, and sent by OnlinePay as the bearer token.
        /// </summary>
        private string access_token { get; set; }
        /// <summary>
        /// Login time plus the reply's expires_in seconds; Init skips a new login while the token
        /// is non-empty and this time is still in the future.
        /// </summary>
        private DateTime ExpiresDate { get; set; }
        /// <summary>
        /// First choice for the request's "subject" value; when it is null or empty, OnlinePay
        /// falls back to the WeiXin/subject option and then to a fixed text.
        /// </summary>
        public string Subject { get; set; }
        protected string url { get; set; } = "https://dev-api.open.xinleshan.cn";
        public n_onlinepay_zsy()
        {
            InterFaceType = "工会卡";
            sProvider = "中商云";
            url= "https://dev-api.open.xinleshan.cn";
        }
       
        /// <summary>
        /// Expects a g.xdic, because `as` yields null for any other type. The Func value set here
        /// lowercases to "getcardmoney", so the request posts only auth_code to the member
        /// endpoint, and a reply code of "0" counts as SUCCESS whatever data.status holds.
        /// </summary>
        public override object GetCardMoney(object obj)
        {
            g.xdic js = obj as g.xdic;
            js["Func"] = "GetCardMoney";
            return OnlinePay(js);
        }
        /// <summary>
        /// Reads the operation from "Func", or from "PayType" when Func is empty, and writes the
        /// chosen order number and amount fields back into js. Returns the reply's "data"
        /// dictionary with added status fields. Throws on an overlong order number, a missing or
        /// non-positive payment amount, or a reply shorter than 10 characters.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string purl = string.Empty;
            string result = string.Empty;
            string otsFile = string.Empty;
            string method = "POST";
            string busdate = string.Empty;
            string noncestr = string.Empty;
            string order_no = string.Empty;
            string ls_status = string.Empty;
            string ls_msg = string.Empty;
            string Func = string.Empty;
            string pay_money = string.Empty;
            string result_code = string.Empty;
            string SaleMoney = string.Empty;
            string payment = ForestJson.GetItem(js, "payment");
            decimal ld_pay;
            ld_pay = 0;
            g.xdic jt = new g.xdic();
            List<g.xdic> salesitem = null;
            bool dns_error = false;
             // noncestr first holds the subject text; the switch below reuses it for the
             // comma-separated list of allowed field names.
             noncestr = Subject == null ? string.Empty : Subject;
            if ((noncestr == string.Empty) && (Options != null)) noncestr = Options.GetString("WeiXin", "subject");
            if (noncestr == string.Empty) noncestr = "微信支付付款";
            ForestJson.SetItem(js, "subject", noncestr);
            // When the generated GUID text is at least 32 characters once dashes are removed, the
            // 32-character cut leaves the tick count out entirely.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // pay_money falls back to sum_pay when SaleMoney is empty or not numeric. It is
            // restored into js["SaleMoney"] after the call and returned as SaleMoney and
            // total_amount.
            pay_money = ForestJson.GetItem(js, "SaleMoney");
            if ((pay_money == string.Empty) || (!base_function.IsNumber(pay_money)))
                pay_money = ForestJson.GetItem(js, "sum_pay");
            order_no = ForestJson.GetItem(js, "order_sn");
            if (order_no.Length > 20) throw new Exception("订单号长度超长!");
            if (order_no == string.Empty)
            {
                order_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_no;
            }
            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty)
                Func = ForestJson.GetItem(js, "PayType");
            // Fills an empty cur_pay from the first non-empty value among total_fee, SaleMoney,
            // pay_total and Total, in that order.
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
            // When paying, an order number shorter than 10 characters, including an empty one, is
            // replaced by a generated number and written back to order_sn.
            if (order_no.Length < 10 && Func == "createandpay")
            {
                order_no = DateTime.Now.Ticks.ToString();
                // Pads the tick count to 20 characters with the leading characters of a timestamp.
                // For example, an 18-digit tick count takes the first 2 characters of the
                // yyyyMMddHHmmssfff text, giving a 20-character order number.
                result_code = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_no.Length);
                order_no = result_code + order_no;
                ForestJson.SetItem(js, "order_sn", order_no);
            }
            // An unmatched Func leaves purl empty and noncestr still holding the subject text.
            switch (Func.ToLower())
            {
                case "createandpay":
                    SaleMoney = ForestJson.GetItem(js, "cur_pay");
                    if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney))
                    {
                            throw new Exception("微支付不允许空刷！");
                    }
                    ld_pay = decimal.Parse(SaleMoney);
                    if (ld_pay <= 0)
                        throw new Exception("收银金额错误！");
                    SaleMoney = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(SaleMoney))
                         js["Total"] = SaleMoney;
                    noncestr = ",amount,auth_code,out_store_id,store_trade_no,store_goods,";
                    purl = "/v1/store/pay/scan";
                    break;
                case "query"://查询
                case "refresh"://刷新
                case "return_query":
                    noncestr = "order_no,store_trade_no";
                    purl = "/v1/store/orders";
                    break;
                case "close":
                case "cancel":
                case "return":
                    noncestr = "refund_amount,reason";
                    purl = "/v1/store/orders/{order_no}/refund";
                    break;
                   case "getcardmoney":
                    noncestr = "auth_code";
                    purl = "/v1/store/member";
                    break;
            }
            try
            {
                // Renames each sale line to goods fields. Price is the unit price in cents,
                // rounded down: sum_sell 10.00 over amount 3 gives 333. A zero amount or a
                // non-g.xdic element throws, and the empty catch swallows it, leaving the
                // remaining lines unconverted or salesitem null.
                if (js["salesitems"] != null && js["salesitems"] is Object[])
                {
                    salesitem = (js["salesitems"] as object[]).Cast<g.xdic>().ToList();
                    foreach (g.xdic item in salesitem)
                    {
                        if (item == null) continue;
                        item["goods_id"] = item.GetString("barcode");
                        item["goods_name"] = item.GetString("name");
                        item["price"] = Math.Floor(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100);
                        item["quantity"] = item.GetDecimal("amount");
                        ((Dictionary<string, object>)item).Remove("barcode"); ((Dictionary<string, object>)item).Remove("code"); ((Dictionary<string, object>)item).Remove("name"); ((Dictionary<string, object>)item).Remove("amount"); ((Dictionary<string, object>)item).Remove("sum_sell");
                    }
                }
            }
            catch { }
            g.xdic jack = new g.xdic();
            jack["out_store_id"] = sys_config["PartnerID"];
            jack["username"] = sys_config["LogID"];
            jack["password"] = sys_config["LogPass"];
            g.xdic header = new g.xdic();
            header["accept"] = "application/json";
            header["Authorization"] = string.Format("Bearer {0}", access_token);
            // jt first receives every field any endpoint might use; the loop below keeps only the
            // non-empty ones named in noncestr. Both amount and refund_amount come from sum_pay,
            // not cur_pay.
            jt["order_no"] = js["ScanPayNo"];
            jt["store_trade_no"] = jack["store_trade_no"];
            jt["refund_amount"] = js["sum_pay"];
            jt["reason"] = "退款";
            jt["amount"] = js["sum_pay"];
            jt["auth_code"] = js["ScanPayNo"];
            jt["out_store_id"] = jack["out_store_id"];
            jt["store_trade_no"] = js["order_sn"];
            jt["store_goods"] = salesitem;
            // A refund names the gateway's order (ScanPayNo), a cancel the store's.
            purl = purl.Replace("{order_no}", Func == "return" ? js.GetString("ScanPayNo") : order_no);
            noncestr = "," + noncestr.ToLower() + ",";
            // Copies the keys first, because removing entries while enumerating the dictionary
            // itself would throw.
            List<string> list_keys = ((Dictionary<string, object>)jt).Keys.ToList();
            foreach (string key in list_keys)
            {
                if (jt[key] == null || jt[key].ToString() == string.Empty) //将参数值为空的字段去除
                {
                    ((Dictionary<string, object>)jt).Remove(key);
                    continue;
                }
                if (!noncestr.Contains("," + key.ToLower() + ","))//去除接口不需要的字段
                {
                    ((Dictionary<string, object>)jt).Remove(key);
                    continue;
                }
            }
            g.xdic ReturnResult = null;
            string itemResturn = string.Empty;
            try
            {
                // Logs each call under ResultFiles\<date>\<order number>_<ticks>.txt below the
                // application path.
                otsFile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(otsFile)) Directory.CreateDirectory(otsFile);
                otsFile = otsFile + order_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                itemResturn = url + purl;
                result = n_httpobject.GetWebMethodResult(itemResturn, method, null, xjson.to_string(jt), header, "application/json");
                ReturnResult = xjson.to_object(result) as g.xdic;
            }
            catch (Exception e1)
            {
                result = e1.Message + "\r\n" + e1.StackTrace;
                if ((Func == "createandpay") && ((e1.Message.StartsWith("未能解析此远程名称:")) || (e1.Message.StartsWith("The remote name could not be resolve"))))
                {
                    ReturnResult = new g.xdic();
                    ReturnResult["code"] = ("DNS Error!");
                    ReturnResult["err_msg"] = (e1.Message.Replace("'", ""));
                    dns_error = true;
                }
                else
                    throw e1;
            }
            finally
            {
                try
                {
                    // Runs in finally, so the log is also written when the exception is rethrown;
                    // any failure to write the file is ignored.
                    File.WriteAllText(otsFile, itemResturn + "\r\n\r\n" +
                               xjson.to_string(js) + "\r\n\r\n" +
                               "data:\r\n" +
                               xjson.to_string(jt) + "\r\n\r\n" +
                                "Result:\r\n" +
                               result + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }
            // After a DNS failure the length check is skipped, because result then holds the
            // exception text rather than a reply.
            if (!dns_error)
            {
                ForestJson.SetItem(js, "SaleMoney", pay_money);
                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            switch (ReturnResult.GetString("code"))
            {
                case "0":
                    // With code "0", data.status drives the mapping below; any other code leaves
                    // ls_status empty, which maps to FAIL.
                    ls_status = xdic_ext.query(ReturnResult, "data.status") as string ?? "";
                    if (Func.ToLower() == "getcardmoney") ls_status = "SUCCESS"; 
                    break;
                default:
                    break;
            }
            // From here on, the value mapped and returned is the reply's "data" entry, not the
            // whole reply.
            ReturnResult = ReturnResult["data"] as g.xdic ?? new g.xdic();
            // Maps the gateway status to the caller's codes: USERPAYING becomes WAIT, SUCCESS
            // becomes OK, and anything else becomes FAIL.
            switch (ls_status.ToUpper())
            {
                case "USERPAYING":
                    ls_status = "WAIT";
                    if (Func == "query")
                    {//超时处理
                        busdate = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(busdate))
                        {
                            // For example, with busdate 10:00, a query still reporting USERPAYING
                            // at 10:03 or later is treated as failed.
                            if (DateTime.Now >= DateTime.Parse(busdate).AddMinutes(3))//如果线下返回USERPAYING超过3分钟，可认为已经付款失败了。
                            {
                                ls_status = "FAIL";
                                ReturnResult["code"] = "FAIL";
                                ReturnResult["order_status"] = "FAIL";
                                ReturnResult["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    // Reached only when the timeout check did not break out above.
                    ReturnResult["code"] = "WAIT_BUYER_PAY";
                    ReturnResult["order_status"] = "TRADE_SUCCESS";
                    ReturnResult["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "SUCCESS":
                    ls_status = "OK";
                    ReturnResult["code"] = "SUCCESS";
                    ReturnResult["Status"] = "00";
                    ReturnResult["order_status"] = "SUCCESS";
                    ReturnResult["trade_status"] = "TRADE_SUCCESS";
                    ReturnResult["total_amount"] = pay_money;
                    ReturnResult["SaleMoney"] = pay_money;
                    ReturnResult["card_id"] = ReturnResult.GetString("id");
                    ReturnResult["card_face"] = ReturnResult.GetString("id");
                    // Balance and points arrive in cents and are scaled by 0.01, so a balance of
                    // 1234 becomes 12.34.
                    ReturnResult["card_all"] = ReturnResult.GetDecimal("balance") * 0.01M;
                    ReturnResult["card_money"] = ReturnResult.GetDecimal("balance") * 0.01M;
                    ReturnResult["card_face"] = ReturnResult.GetString("id");
                    ReturnResult["customer_id"] = ReturnResult.GetString("id");
                    ReturnResult["integral_all"] = ReturnResult.GetDecimal("points") * 0.01M;
                    break;
                default:
                    ls_status = "FAIL";
                    ReturnResult["code"] = "FAIL";
                    ReturnResult["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ReturnResult["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // retcode carries OK, WAIT or FAIL. Message and sub_msg receive ls_msg, which no step
            // of this method changes from empty.
            ReturnResult["retcode"] = ls_status;
            ReturnResult["SaleMoney"] = pay_money;
            ReturnResult["total_amount"] = pay_money;
            ReturnResult["Message"] = ls_msg;
            ReturnResult["sub_msg"] = ls_msg;
            ReturnResult["PayMent"] = payment;
            // A successful cancel additionally reports Status "09" and a cancellation message.
            if (Func == "cancel")
            {
                if (ls_status == "OK")
                {
                    ReturnResult["Status"] = "09";//cancel中用到
                    ReturnResult["Message"] = "订单已取消!";
                }
            }
            return ReturnResult;
        }

        /// <summary>
        /// Logs in with LogID and LogPass and stores the token and its expiry only when success is
        /// "true", code is "0" and expires_in is numeric. It returns at once when ji is null or the
        /// cached token is still valid, and it has no catch, so HTTP or parse errors propagate
        /// after the log write.
        /// </summary>
        public override void Init(g.xdic ji)
        {
            string purl = url + "/v1/store/login";
            string result = string.Empty;
            string otsFile = string.Empty;
            string expires_in = string.Empty;

            g.xdic onlineauth = new g.xdic();
            g.xdic header = new g.xdic();
            if (ji == null) return;
            if (!string.IsNullOrEmpty(access_token) && ExpiresDate > DateTime.Now) return;
            header["accept"] = "application/json";
            onlineauth["username"] = ji["LogID"];
            onlineauth["password"] = ji["LogPass"];
            try
            {
                otsFile = NoName.ApplicationPath + "\\Temp\\" + this.GetType().ToString().ToLower() + "_Init_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";

                result = n_httpobject.GetWebMethodResult(purl, "POST", null, xjson.to_string(onlineauth), header, "application/json");
                g.xdic ReturnResult = xjson.to_object(result) as g.xdic;
                if (ReturnResult.GetString("success").ToLower() == "true" && ReturnResult.GetString("code") == "0")
                {
                    expires_in = ReturnResult.str("data.expires_in");
                    if (xapi.IsNumber(expires_in))
                    {
                        ExpiresDate = DateTime.Now.AddSeconds(int.Parse(expires_in));
                        access_token = ReturnResult.str("data.access_token");
                    }
                }
            }
            finally
            {
                // Masks the token in the logged reply before writing it to the Temp folder.
                try { File.WriteAllText(otsFile, purl + "\r\n\r\n" + (string.IsNullOrEmpty(access_token) || result == null ? result : result.Replace(access_token, "******"))); }
                catch { }
            }
        }
        /// <summary>
        /// Keeps "return_query" when the caller set it and otherwise forces "query"; it also takes
        /// the order number from billid before calling OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }
        /// <summary>
        /// Sends a cancel through the refund endpoint, with the store order number taken from
        /// billid placed in the URL path.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = OnlinePay(js);
            return result;
        }
        /// <summary>
        /// Produces text of the form "FAIL\nStatus:01,Message:&lt;exception message&gt;".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string errmsg = string.Empty;
            errmsg = "FAIL\n";
            errmsg += "Status:01,Message:" + ex.Message;
            return errmsg;
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
