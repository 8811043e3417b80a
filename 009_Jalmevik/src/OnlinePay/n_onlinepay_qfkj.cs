/*
 * Builds, signs and sends one HTTP request to a card-payment service for four operations
 * (create-and-pay, card balance lookup, refund and order query), then maps the JSON reply into the
 * result dictionary the caller reads. The public entry points set "Func" or "PayType" in the
 * caller's dictionary and hand it to OnlinePay. OnlinePay normalises order number, amount and
 * organ in that dictionary and picks an endpoint template and a field whitelist. It then signs the
 * whitelisted fields with GenerateSign, fills the URL template, calls the service and logs the
 * exchange to a dated text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using System.IO;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_qfkj : n_onlinepay
    {
        /// <summary>
        /// Base address taken from the "parm" entry of sys_config on each call; when sys_config is
        /// null the value from an earlier call on this instance is reused.
        /// </summary>
        private string url { get; set; }

        public n_onlinepay_qfkj()
        {
            this.InterFaceType = "抖音";
        }

        public override object GetCardMoney(object obj)
        {
            // The caller's dictionary is modified in place, so the "Func" set here stays in it
            // after the call.
            var js = obj as g.xdic;
            js["Func"] = "GetCardMoney";
            return this.OnlinePay(js);
        }

        public override object OnlinePay(g.xdic js)
        {
            string sign = string.Empty;
            string nonce_str = string.Empty;
            string sum_pay = string.Empty;
            string postfield = string.Empty;
            string result = string.Empty;
            string method = "POST";
            string rqStr = string.Empty;

            string posid = string.Empty, receid = string.Empty, receipt = string.Empty, Subject = string.Empty, transid = string.Empty;

            string Payment = string.Empty, weixin_openid = string.Empty, out_trade_no = string.Empty,
                item = string.Empty, serial_num = string.Empty, visitor_mp = string.Empty, visitorPhone = string.Empty, code_url = string.Empty, app_sid = string.Empty, app_key = string.Empty,
                organ = string.Empty, openId = string.Empty, weixin_time_expire = string.Empty, url_page = string.Empty, refund_fee = string.Empty, path = string.Empty,
                Func = string.Empty, weixin_appid = string.Empty, payd = string.Empty, now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), notifyUrl = string.Empty;

            double total_fee = 0;

            string str = string.Empty;
            if (Subject == string.Empty)
                Subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", Subject);
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // SaleMoney is preferred and sum_pay is the fallback when it is empty or not numeric;
            // the chosen value is only written back as SaleMoney and total_amount on a successful
            // reply.
            sum_pay = ForestJson.GetItem(js, "SaleMoney");
            if (sum_pay == string.Empty || !base_function.IsNumber(sum_pay))
                sum_pay = ForestJson.GetItem(js, "sum_pay");

            out_trade_no = ForestJson.GetItem(js, "order_sn");
            if (out_trade_no.Length > 20)
                throw new Exception("订单号长度超长!");

            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }

            transid = js.GetString("nonce_str");

            // A "Func" entry wins over "PayType", so GetOnlinePayResult's "query" only applies
            // when Func is empty or is set there too.
            var func = ForestJson.GetItem(js, "Func");
            if (func == string.Empty)
                func = ForestJson.GetItem(js, "PayType");

            // The amount to charge or refund falls back through total_fee, SaleMoney, pay_total
            // and Total, stopping at the first that is non-empty.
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

            // When paying, an order number shorter than 10 characters is replaced by a generated
            // one of exactly 20 characters: the tick count, led by as many timestamp digits as are
            // needed. With an 18-digit tick count, the two leading characters of the
            // "yyyyMMddHHmmssfff" string are put in front.
            if (out_trade_no.Length < 10 && func == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                str = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = str + out_trade_no;
                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }

            organ = ForestJson.GetItem(js, "organ");
            // Organ comes from the request, then from the Main/Organ option, and defaults to
            // "0000" in the request dictionary when both are empty.
            if (organ == string.Empty && Options != null)
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }

            if (organ == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            var data_ = new g.xdic();

            //商品信息补充
            var salesitems = js["salesitems"] as object[];
            if (salesitems != null)
            {
                foreach (g.xdic x in salesitems)
                {
                    x["goods_id"] = x["barcode"];
                    x["goods_name"] = x["name"];
                    x["quantity"] = x.GetDecimal("amount");
                    // Unit price is the line total over the quantity, rounded to two places:
                    // sum_sell 10 with amount 3 gives 3.33; an amount of zero makes the decimal
                    // division throw.
                    x["price"] = Math.Round(x.GetDecimal("sum_sell") / x.GetDecimal("amount"), 2);
                }
            }

            js["method"] = "POST";
            // Each case sets the URL template and the comma-separated list of body fields kept for
            // signing; getcardmoney sets no list, so every body field is dropped below and
            // GenerateSign returns an empty string.
            switch (func)
            {
                case "createandpay":

                    var cur_pay2 = ForestJson.GetItem(js, "cur_pay");

                    if (cur_pay2 == string.Empty || !base_function.IsNumber(cur_pay2))
                        throw new Exception("微支付不允许空刷！");

                    // The amount has already passed IsNumber, and a non-positive value is rejected
                    // before any request is built.
                    var cur_pay3 = double.Parse(cur_pay2);
                    if (cur_pay3 <= 0)
                        throw new Exception("收银金额错误！");

                    var cur_pay4 = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(cur_pay4))
                        js["Total"] = cur_pay4;

                    result = "orderid,poskey,item,fee,source,id,timestamp,items,addition,";
                    url_page = "/app/pospay?appid={appid}&sign={sign}";
                    break;
                case "getcardmoney":
                case "GetCardMoney":
                    url_page = "/app/getuser?appid={appid}&source={source}&id={id}";
                    method = "GET";
                    break;
                case "return":
                    result = "orderid,poskey,refund,source,id,timestamp";
                    url_page = "/app/refund?appid={appid}&sign={sign}";
                    break;
                case "query":
                case "return_query":
                    result = "orderid,poskey,refund,source,id,timestamp";
                    url_page = "/app/getorder?appid={appid}&orderid={orderid}";
                    method = "GET";
                    break;
                default:
                    break;
            }

            if (sys_config != null)
            {
                data_["poskey"] = sys_config["PartnerID"];
                data_["appid"] = sys_config["AppID"];
                data_["AppSecret"] = sys_config["SecretKey"];
                data_["item"] = sys_config["OpenID"];
                this.url = sys_config.GetString("parm");
            }

            var data = new g.xdic();

            data["orderid"] = js["原始订单号"];
            data["poskey"] = "";
            // Amounts go out in cents with the fraction cut off, not rounded: cur_pay 12.345
            // becomes 1234.
            data["refund"] = Math.Truncate(js.GetDecimal("cur_pay") * 100);
            data["source"] = "";
            data["id"] = "";
            data["timestamp"] = "";

            var card_id = js.GetString("card_id");
            // The first eight characters are reversed in two-character pairs and the rest are
            // dropped: "12345678AB" becomes "78563412"; shorter card ids are sent unchanged.
            if (card_id.Length >= 8)
                card_id = card_id.Substring(6, 2) + card_id.Substring(4, 2) + card_id.Substring(2, 2) + card_id.Substring(0, 2);

            // An original order number in the request takes precedence; otherwise the current
            // order_sn is used.
            data["orderid"] = data.GetString("orderid") == string.Empty ? js["order_sn"] : data["orderid"];
            data["poskey"] = data_["poskey"];
            data["item"] = data_["item"];
            data["fee"] = Math.Truncate(js.GetDecimal("cur_pay") * 100);
            data["source"] = "cardid";
            data["id"] = card_id;
            data["timestamp"] = g.xapi.timestamp();
            data["items"] = "";
            data["addition"] = "";
            // Wrapping the list and each key in commas makes the test match whole names only, so
            // ",fee," never matches inside a longer name; keys whose value is null or empty are
            // removed as well.
            result = "," + result.ToLower() + ",";
            foreach (String key in data.Keys.ToList())
            {
                if (result.IndexOf("," + key.ToLower() + ",") < 0 || data[key] == null || string.IsNullOrEmpty(data.GetString(key)))
                    data.Remove(key);
            }

            // The signature is computed over the filtered body with the SecretKey from sys_config,
            // so the body must be final before this call.
            rqStr = this.GenerateSign(data, data_.GetString("AppSecret"));

            var request = new g.xdic();
            request["appid"] = data_["appid"];
            request["source"] = "cardid";
            request["id"] = card_id;
            request["orderid"] = data["orderid"];
            request["sign"] = rqStr;
            // Each {name} placeholder in the template is replaced by the matching request value; a
            // null value leaves its placeholder in the URL.
            foreach (var item2 in request)
            {
                if (item2.Value == null)
                    continue;
                url_page = url_page.Replace("{" + item2.Key + "}", item2.Value.ToString());
            }

            var str_url = this.url + url_page;

            var js_result = new g.xdic();
            var returnResult = string.Empty;
            var path1 = string.Empty;

            try
            {
                path1 = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(path1))
                    Directory.CreateDirectory(path1);

                // GET requests carry no body; the same postfield text is written to the log file.
                postfield = method == "GET" ? "" : g.xjson.to_string(data);
                result = n_httpobject.GetWebMethodResult(str_url, method, null, postfield, null, "application/json");

                g.xdic jsresult = g.xjson.to_object(result) as g.xdic;
                returnResult = jsresult.GetString("result");
                // The reply's data object becomes the result only when "result" is numeric and at
                // least 1; otherwise the result holds just the message fields.
                if (base_function.IsNumber(returnResult) && jsresult.GetInt32("result") >= 1)
                {
                    js_result = jsresult["data"] as g.xdic ?? new g.xdic();
                    js_result["result"] = returnResult;
                }
                js_result["err_msg"] = jsresult["message"];
                js_result["sub_msg"] = jsresult["message"];
            }
            catch (Exception e)
            {
                result = result + "\r\n\r\n" + e.Message + "\r\n\r\n" + e.StackTrace;
                // For create-and-pay, a host-name resolution failure is turned into a failed order
                // with order_status "3" instead of an exception; every other error is rethrown
                // after the finally block logs it.
                if (func == "createandpay" && (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    js_result = new g.xdic();
                    js_result["order_status"] = "3";
                    js_result["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    js_result["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                }
                else
                    throw e;
            }
            finally
            {
                // One log file per call, named by order number and tick count under
                // ResultFiles\yyyy-MM-dd; a failed write is ignored so logging never changes the
                // outcome.
                path1 = path1 + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(path1, str_url + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\nStart:\r\n" + now + "\r\n\r\ndata:\r\n" + postfield + "\r\n\r\nresult:\r\n" + result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {

                }
            }

            // For balance lookups and refunds, success follows the reply's "result" being exactly
            // "1"; for create-and-pay and query it comes only from a "success" field inside the
            // returned data.
            if (func.ToLower() == "getcardmoney" || func.ToLower() == "return")
                js_result["success"] = js_result.GetString("result") == "1" ? "1" : "0";

            // A balance lookup whose reply has no cardid is marked "-1", which the switch below
            // treats as a failure.
            if (func.ToLower() == "getcardmoney" && js_result.GetString("cardid") == string.Empty)
                js_result["success"] = "-1";

            // Any reply result other than "1", including a missing one, forces success to "0"
            // whatever the data said.
            switch (returnResult)
            {
                case "1":
                    result = "OK";
                    break;
                case "0":
                default:
                    js_result["success"] = "0";
                    break;
            }

            switch (js_result.GetString("success"))
            {
                case "1":
                    result = "OK";
                    js_result["Status"] = "00";
                    js_result["order_status"] = "SUCCESS";
                    js_result["trade_status"] = "TRADE_SUCCESS";
                    // Balance arrives in cents and is converted to currency units: 2550 becomes
                    // 25.50 for both card_all and card_money.
                    js_result["card_all"] = js_result.GetDecimal("balance") / 100M;
                    js_result["card_money"] = js_result.GetDecimal("balance") / 100M;
                    js_result["card_face"] = js_result["id"];
                    js_result["customer_id"] = js_result["id"];
                    break;
                case "0":
                default:
                    result = "FAIL";
                    js_result["order_status"] = "ORDER_FAIL";
                    js_result["trade_status"] = "ORDER_FAIL";
                    break;
            }
            js_result["retcode"] = result;
            var message = js_result.GetString("err_msg");
            js_result["posid"] = js["posid"];
            js_result["receid"] = js["receid"];
            js_result["receipt"] = js["receipt"];
            js_result["Message"] = message;
            js_result["payment"] = Payment;
            js_result["refund_sn"] = js["billid"];

            // "cancel" matches no endpoint case above, so such a call is sent with an empty
            // template path and only relabels the status when the reply is OK.
            if (func == "cancel")
            {
                if (result == "OK")
                {
                    js_result["Status"] = "09";
                    js_result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (result == "OK")
                    js_result["SaleMoney"] = js_result["total_amount"] = sum_pay;
            }

            return js_result;
        }

        /// <summary>
        /// Drops "sign" from the passed dictionary itself, skips null or empty values, joins the
        /// rest as key=value with "&amp;" in key order from the default string comparer, appends
        /// "&amp;key=" and the secret, and upper-cases the MD5 text from g.xapi.md5. Example:
        /// fee=100 and orderid=A1 with secret S hash "fee=100&amp;orderid=A1&amp;key=S". With no
        /// non-empty value it returns an empty string.
        /// </summary>
        public override string GenerateSign(g.xdic p, string as_apb_nonce)
        {
            var sb = new StringBuilder();
            var as_content = string.Empty;
            var ls_sign = string.Empty;
            p.Remove("sign");
            var p1 = p.OrderBy(row => row.Key);
            string ls_temp2 = string.Empty, name_value;
            foreach (var item in p1)
            {
                if (item.Value == null || item.Value.ToString() == string.Empty)
                    continue;
                name_value = item.Key;
                ls_temp2 = item.Key;
                as_content = item.Key + "=" + item.Value.ToString() + "&";
                sb.Append(as_content);
            }
            if (sb.Length <= 0)
                return ls_sign;
            sb.Length = sb.Length - 1;
            as_content = sb.ToString() + "&key=" + as_apb_nonce;
            ls_sign = g.xapi.md5(as_content).ToUpper();
            return ls_sign;
        }

        /// <summary>
        /// Turns the request into an order query, or keeps a refund query when Func already says
        /// "return_query", and looks the order up by its billid.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");

            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            var js_result = this.OnlinePay(js);
            return js_result;
        }
    }
}
