/*
 * Connects point-of-sale payments to a remote member-card HTTP API. Init logs in once and keeps
 * the access token in static properties that every instance shares. The balance, query, recharge
 * and receipt operations only set Func, PayType and order_sn on the caller's dictionary and then
 * hand off to OnlinePay. OnlinePay normalises the request fields, picks a path, HTTP method and
 * body-field whitelist from the operation name, and sends JSON with the cached token in the
 * header. It then maps the reply to the Status, order_status and card fields callers read. Each
 * request and reply is written to a dated text file under ResultFiles, with password and
 * accessToken entries masked.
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
    /// 霸王餐富必达接口
    /// </summary> 
    public class n_onlinepay_fbd : n_onlinepay
    {
        #region 属性

        /// <summary>
        /// Expiry shared by all instances. A successful login sets it to six months after today,
        /// and Init skips logging in while a token exists and this date is no more than 30 minutes
        /// in the past.
        /// </summary>
        public static DateTime expiredate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// Base address of the API, reloaded from the parm entry of sys_config on each OnlinePay
        /// call when sys_config is set.
        /// </summary>
        private string url { get; set; }

        /// <summary>
        /// Token obtained by Init and sent in the accessToken header of every OnlinePay request;
        /// because it is static, one login serves all instances.
        /// </summary>
        public static string accessToken { get; set; }

        #endregion

        #region 方法

        /// <summary>
        /// 构造函数
        /// </summary>
        public n_onlinepay_fbd()
        {
            InterFaceType = "富必达";
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public override void Init(xdic ji)
        {
            string ls_module = string.Empty;

            base.Init(ji);

            // Returns before the login request, so base.Init still runs on every call but no log
            // file is written when the cached token is reused.
            if (
                !string.IsNullOrEmpty(accessToken) &&
                expiredate >= DateTime.Now.AddMinutes(-30)
            )
                return;

            xdic js = new xdic();

            // The login header carries the partner and app codes; OnlinePay later sends the same
            // two codes, read from sys_config, next to the token.
            js["parentCode"] = ji["PartnerID"];

            js["code"] = ji["appid"];

            string json = string.Empty;

            xdic yy = new xdic();
            // openid and SecretKey serve as the employee account and password in the login body.
            yy["account"] = ji["openid"];
            yy["password"] = ji["SecretKey"];

            string uri = ji.GetString("parm") + "/posapi/v4_1/employee/login";
            try
            {
                json = n_httpobject.GetWebMethodResult(uri, "POST", null, xjson.to_string(yy), js, "application/json");
                xdic xd = xjson.to_object(json) as xdic;
                // Any reply other than code 200 leaves the old token and expiry untouched without
                // raising an error. A network exception propagates after the finally block writes
                // the log.
                if (xd != null && xd.GetString("code") == "200")
                {
                    accessToken = xd.query("accessToken.accessToken") as string;
                    expiredate = DateTime.Today.AddMonths(6);
                }
            }
            finally
            {
                // The log is written whether or not the login succeeded; the body goes through
                // to_log_string so the password is masked.
                ls_module = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_module))
                    Directory.CreateDirectory(ls_module);
                ls_module = ls_module + GetType().Name + "_init_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                File.WriteAllText(ls_module, uri + "\r\n\r\nheader:\r\n" + xjson.to_string(js) + "\r\n\r\nbody:\r\n" + to_log_string(yy) + "\r\n\r\nresult:\r\n" + json);
            }
        }

        /// <summary>
        /// 获取会员卡余额
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardMoney(object obj)
        {
            // The request dictionary is reused as is; setting Func makes OnlinePay take the
            // balance lookup branch.
            xdic js = obj as xdic;

            js["Func"] = "GetCardMoney";

            return OnlinePay(js);
        }

        /// <summary>
        /// 会员支付接口
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            string ls_keys = string.Empty;
            string ls_value = string.Empty;
            string ls_url = string.Empty;
            string ls_module = string.Empty;
            string ls_result = string.Empty;

            string ls_method = "POST";

            string ls_post = string.Empty;
            string ls_subject = string.Empty;
            string ls_billid = string.Empty;

            string ls_posid = string.Empty;
            string ls_nonce = string.Empty;

            string ls_sum_pay = string.Empty;
            string is_organ = string.Empty;
            string ls_payway = string.Empty;
            string ls_cur_pay = string.Empty;
            List<xdic> salesitems = null;
            List<xdic> salestender = null;
            xdic partner = new xdic();
            xdic ret;
            xdic data;
            string uri = string.Empty;
            string txt = string.Empty;
            string ls_status = string.Empty;
            DateTime dtStart = DateTime.Now;
            string ls_tid = string.Empty;

            // ls_subject starts empty, so subject is always the fixed WeChat text.
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";

            js.SetItem("subject", ls_subject);
            // nonce_str is the first 32 characters of the hyphen-free GUID followed by the current
            // tick count.
            js.SetItem("nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // ls_sum_pay is only used at the end, where a successful non-cancel reply reports it
            // as SaleMoney and total_amount.
            ls_sum_pay = js.GetItem("SaleMoney");
            if (ls_sum_pay == string.Empty || !ls_sum_pay.IsNumber())
                ls_sum_pay = js.GetItem("sum_pay");
            ls_billid = js.GetItem("order_sn");
            // The length limit is checked on order_sn before the billid fallback below, so a bill
            // number taken from billid is not checked.
            if (ls_billid.Length > 30)
                throw new Exception("订单号长度超长!");
            if (ls_billid == string.Empty)
            {
                ls_billid = js.GetItem("billid");
                js["order_sn"] = ls_billid;
            }

            ls_nonce = js.GetString("nonce_str");

            // Func takes precedence over PayType; the wrappers at the end of the class set both.
            ls_payway = js.GetItem("Func");
            if (ls_payway == string.Empty)
                ls_payway = js.GetItem("PayType");
            // When absent, cur_pay is taken from the first non-empty of total_fee, SaleMoney,
            // pay_total and Total. It becomes the request amount when greater than zero.
            if (js.GetItem("cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];//微支付使用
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

            // When paying (or for recharge or PushReceiptInfo), a bill number shorter than 10
            // characters is replaced by a 20-character one. For example, an 18-digit tick count
            // keeps the first 2 characters of the timestamp ("20"), giving 2 + 18 = 20.
            if (ls_billid.Length < 10 && (ls_payway == "createandpay" || ls_payway.ToLower() == "recharge" || ls_payway.ToLower() == "pushreceiptinfo"))
            {
                ls_tid = DateTime.Now.Ticks.ToString();
                ls_posid = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_tid.Length);
                ls_billid = ls_posid + ls_tid;
                js.SetItem("order_sn", ls_billid);
            }

            // organ falls back to the Main/Organ option and then to 0000; it is written back to js
            // but is not sent in the request body.
            is_organ = js.GetItem("organ");

            if (is_organ == string.Empty && Options != null)
            {
                is_organ = Options.GetString("Main", "Organ");
                js.SetItem("organ", is_organ);
            }

            if (is_organ == string.Empty)
                js.SetItem("organ", "0000");

            // Each sale line becomes a product entry. For amount 3, price 9 and sum_sell 25,
            // sellPrice is round(25/3, 2) = 8.33, qty is 3, total is 27 and totalAfterDiscount is
            // 25. A zero amount makes the decimal division throw.
            if (js.ContainsKey("salesitems") && js["salesitems"] != null)
            {
                salesitems = new List<xdic>();
                foreach (xdic it in js["salesitems"] as object[])
                {
                    xdic item = new xdic();
                    item["product_no"] = it["code"];
                    // name is cut to 32 characters while desc keeps the full text.
                    item["name"] = it.GetString("name").Length > 32 ? it.GetString("name").Substring(0, 32) : it["name"];
                    item["desc"] = it["name"];
                    item["price"] = it["price"];
                    item["sellPrice"] = Math.Round(it.GetDecimal("sum_sell") / it.GetDecimal("amount"), 2);
                    item["qty"] = Math.Round(it.GetDecimal("amount"), 0);
                    item["total"] = it.GetDecimal("amount") * it.GetDecimal("price");
                    item["totalAfterDiscount"] = it.GetDecimal("sum_sell");
                    item["specTypeName"] = it["spec"];
                    item["selected"] = 0;
                    item["categoryPosId"] = it["sort"];
                    salesitems.Add(item);
                }
            }
            // Tender names are mapped to the API's payment type codes, and any unlisted name is
            // sent as otherPay.
            if (js.ContainsKey("salestender") && js["salestender"] != null)
            {
                salestender = new List<xdic>();
                foreach (xdic it in js["salestender"] as object[])
                {
                    xdic item = new xdic();
                    switch (it.GetString("payment"))
                    {
                        case "微信":
                        case "微支付":
                            item["type"] = "weixinpay";
                            break;
                        case "支付宝":
                            item["type"] = "alipay";
                            break;
                        case "现金":
                            item["type"] = "cash";
                            break;
                        case "三方会员":
                            item["type"] = "card";
                            break;
                        case "信用卡":
                            item["type"] = "creditPay";
                            break;
                        default:
                            item["type"] = "otherPay";
                            break;
                    }

                    item["amount"] = it["sum_sell"];
                    salestender.Add(item);
                }
            }
            js["method"] = "POST";
            // Sets the relative path, the HTTP method (POST unless changed here) and ls_keys, the
            // list of body fields that survive the filter below. Matching is case-sensitive, hence
            // the paired spellings; an unmatched name leaves the path and key list empty.
            switch (ls_payway)
            {
                case "createandpay":
                    ls_cur_pay = js.GetItem("cur_pay");
                    // createandpay refuses an empty, non-numeric or non-positive cur_pay before
                    // any request is made.
                    if (ls_cur_pay == string.Empty || !ls_cur_pay.IsNumber())
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    double ldc_cur_pay = double.Parse(ls_cur_pay);
                    if (ldc_cur_pay <= 0)
                        throw new Exception("收银金额错误！");

                    ls_cur_pay = js.GetItem("cur_pay");
                    if (ls_cur_pay.IsNumber())
                        js["Total"] = ls_cur_pay;
                    uri = "/posapi/v4_1/trans/card_pay";
                    ls_keys = ",cardNo,password,amount,posSeq,";

                    break;
                case "GetCardMoney":
                case "getcardmoney":
                    // Placeholders in braces are filled from same-named body fields after the
                    // switch.
                    uri = "/posapi/v4_1/card/by/{cardCode}";
                    ls_method = "GET";
                    break;
                case "return":
                    uri = "/posapi/v4_1/trans/card_pay_cancel";
                    ls_keys = ",cardNo,posSeq,";
                    break;
                case "query":
                case "return_query":
                    uri = "/posapi/v4_1/trans/card_pay_record/{posSeq}";
                    ls_method = "GET";
                    break;
                case "PushReceiptInfo":
                case "pushreceiptinfo":
                    uri = "/posapi/v4_1/trans/mult_payment";
                    ls_keys = "cardNo,amount,total,expressFree,boxFree,posSeq,createdTime,products,coupons,promotions,payments";
                    break;
                case "Recharge":
                case "recharge":
                    uri = "/posapi/v4_1/recharge/create";
                    ls_keys = "cardNo,rechargeId,amount";
                    break;
                case "recharge_commit":
                    uri = "/posapi/v4_1/recharge/mult_payment";
                    ls_keys = "cardNo,rechargeOrderId,amount,payments";
                    break;
                case "recharge_query":
                    uri = "/posapi/v4_1/recharge/orders/{rechargeOrderId}";
                    ls_method = "GET";
                    break;

            }

            // Without sys_config the partner codes stay unset and url keeps its earlier value.
            if (sys_config != null)
            {
                partner["parentCode"] = sys_config["PartnerID"];
                partner["code"] = sys_config["AppID"];
                url = sys_config.GetString("parm");
            }

            xdic header = new xdic();
            header["accessToken"] = accessToken;
            header["parentCode"] = partner["parentCode"];
            header["code"] = partner["code"];

            // xd starts as the superset of fields for every operation. Later assignments overwrite
            // earlier ones, so cardNo ends as card_id and posSeq as order_sn.
            xdic xd = new xdic();
            xd["cardNo"] = "";//会员卡号或手机号
            xd["amount"] = js.GetDecimal("sum_pay");
            xd["total"] = js.GetDecimal("sum_pay");//消费金额(单位为分)
            xd["expressFree"] = 0;//快递费(单位为分)
            xd["boxFree"] = 0;//打包费(单位为分)
            xd["posSeq"] = "";//pos单号
            xd["createdTime"] = js["busdate"];//订单时间
            xd["products"] = salesitems;//商品信息,[]格式
            xd["coupons"] = null;//优惠券信息,[]格式
            xd["promotions"] = null;//优惠活动信息,[]格式
            xd["payments"] = salestender;//支付方式信息,[]格式
            xd["cardCode"] = js["card_id"];
            xd["posSeq"] = js["order_sn"];
            xd["cardNo"] = js["card_id"];
            xd["amount"] = "";

            xd["rechargeOrderId"] = js["order_sn"];
            xd["cardNo"] = js["card_id"];
            xd["password"] = js["password"];
            // amount prefers cur_pay: with cur_pay 0 and sum_pay 12.5 the body sends 12.5.
            xd["amount"] = (js.GetDecimal("cur_pay") <= 0) ? js.GetDecimal("sum_pay") : js.GetDecimal("cur_pay");
            xd["posSeq"] = js["order_sn"];
            // Refunds and refund queries address the original payment through the parm entry
            // rather than the order number.
            if (ls_payway == "return" || ls_payway == "return_query")
                xd["posSeq"] = js["parm"];
            // Substitution runs before the whitelist filter, so a field such as cardCode can fill
            // the path even though it is then dropped from the body. For example, GetCardMoney
            // with card_id 138 gives /posapi/v4_1/card/by/138.
            foreach (KeyValuePair<string, object> de in xd)
            {
                if (de.Value == null)
                {
                    continue;
                }
                uri = uri.Replace("{" + de.Key + "}", de.Value.ToString());
            }

            ls_url = url + uri;



            // Wrapping the list and each key in commas makes the match whole-word and
            // case-insensitive. Recharge keys become ,cardno,rechargeid,amount, so cardNo matches
            // but a key such as card would not. Operations with no list keep no fields, and null
            // or empty values are dropped in every case.
            ls_keys = "," + ls_keys.ToLower() + ",";
            foreach (string de in xd.Keys.ToList())
            {

                if (ls_keys.IndexOf("," + de.ToLower() + ",") < 0 || xd[de] == null || string.IsNullOrEmpty(xd.GetString(de)))
                {
                    xd.Remove(de);
                    continue;
                }
            }

            ret = new xdic();
            try
            {
                try
                {
                    ls_module = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(ls_module))
                        Directory.CreateDirectory(ls_module);
                    // GET requests send no body.
                    ls_post = ls_method == "GET" ? "" : xjson.to_string(xd);
                    ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_post, header, "application/json");
                    // For a recharge query, a reply containing this text after its first character
                    // is treated as an unfinished order, with data.status 0 and the raw reply as
                    // message.
                    if (ls_payway == "recharge_query" && ls_result.IndexOf("请确认调用接口和参数") > 0)
                    {
                        data = new xdic();
                        data["status"] = 0;
                        ret["data"] = data;
                        ret["message"] = ls_result;
                    }
                    else
                    {
                        ret = xjson.to_object(ls_result) as xdic;
                    }
                }
                catch (Exception e)
                {
                    ls_result = ls_result + "\r\n\r\n" + e.Message + "\r\n\r\n" + e.StackTrace;
                    // A name-resolution failure during payment becomes a code 0 reply, which later
                    // maps to FAIL, instead of an exception; single quotes are stripped from the
                    // message. Every other exception is rethrown after the finally block logs it.
                    if (ls_payway == "createandpay" && (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve")))
                    {
                        ret = new xdic();
                        ret["code"] = "0";
                        ret["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                        ret["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    }
                    else
                        throw e;
                }
            }
            finally
            {
                // The request log is named after the bill number and tick count; a failure to
                // write it is ignored so it cannot change the result.
                ls_module = ls_module + ls_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    File.WriteAllText(ls_module, ls_url + "\r\n\r\n" + to_log_string(js) + "\r\n\r\nStart:\r\n" + dtStart.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + to_log_string(header) + "\r\n\r\nbody:\r\n" + to_log_string(xd) + "\r\n\r\nresult:\r\n" + ls_result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {

                }
            }

            // The balance lookup returns data as an array and only its first entry is used; every
            // other reply carries a single object. A missing data value yields an empty
            // dictionary.
            if (ls_payway.ToLower() == "getcardmoney")
            {
                data = (ret["data"] as object[])?.FirstOrDefault() as xdic ?? new xdic();
            }
            else
            {
                data = ret["data"] as xdic ?? new xdic();
            }

            // For these operations the top-level code decides status: 200 means success, and for
            // receipt push 10005 is accepted as well. For queries, refunds and recharge_commit,
            // the status field sent by the server is used as is.
            if (ls_payway == "createandpay" || ls_payway.ToLower() == "getcardmoney" || ls_payway.ToLower() == "pushreceiptinfo" || ls_payway.ToLower() == "recharge")
            {
                if (ret.GetString("code") == "200")
                {
                    data["status"] = "1";
                }
                else if ((ls_payway.ToLower() == "pushreceiptinfo") && (ret.GetString("code") == "10005"))//推送小票没有会员信息!,返回成功
                {
                    data["status"] = "1";
                }
                else
                {
                    data["status"] = "0";
                }
            }

            // After a successful lookup the card password is checked with a second request, unless
            // the password holds the marker value 会员续款.
            if (ret.GetString("code") == "200" && ls_payway.ToLower() == "getcardmoney" && js.GetString("password") != "会员续款")
            {
                uri = url + "/posapi/v4_1/card/activateTokenNoStoreId";
                // The GET lookup's key list is empty, so xd is empty by now and this body holds
                // only mobile and password.
                xd["mobile"] = js["card_id"];
                xd["password"] = js["password"];
                ls_post = xjson.to_string(xd);

                try
                {
                    ls_result = n_httpobject.GetWebMethodResult(uri, "POST", null, ls_post, header, "application/json");
                }
                finally
                {
                    ls_module = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(ls_module))
                        Directory.CreateDirectory(ls_module);
                    ls_module = ls_module + ls_billid + "_" + DateTime.Now.Ticks.ToString() + "_activateTokenNoStoreId.txt";
                    try
                    {
                        File.WriteAllText(ls_module, uri + "\r\n\r\nStart:\r\n" + dtStart.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nheader:\r\n" + to_log_string(header) + "\r\n\r\nbody:\r\n" + to_log_string(xd) + "\r\n\r\nresult:\r\n" + ls_result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                    }
                    catch
                    {

                    }
                }

                // A non-200 reply aborts the lookup with the server message or a default
                // password-failure text.
                xdic r2 = xjson.to_object(ls_result) as xdic;

                if (r2.GetString("code") != "200")
                    throw new Exception(r2.GetString("message") == string.Empty ? "会员密码验证失败!" : r2.GetString("message"));
            }

            string ls_data_status = data.GetString("status");
            // Status 2 counts as success only for refunds and refund queries.
            if (ls_data_status == "1" || (ls_data_status == "2" && (ls_payway == "return" || ls_payway == "return_query")))
            {
                ls_status = "OK";
                ret["Status"] = "00";
                ret["order_status"] = "SUCCESS";
                ret["trade_status"] = "TRADE_SUCCESS";
                // Both card_all and card_money take the balance, and card_id, card_face and
                // customer_id all take cardNo.
                ret["name"] = data?.GetString("name");
                ret["mobile"] = data?.GetString("mobile");
                ret["card_id"] = data?.GetString("cardNo");
                ret["card_all"] = data?.GetDecimal("balance");
                ret["card_money"] = data?.GetDecimal("balance");
                ret["card_face"] = data?.GetString("cardNo");
                ret["customer_id"] = data?.GetString("cardNo");
            }
            else
            {
                ls_status = "FAIL";
                ret["order_status"] = "ORDER_FAIL";
                ret["trade_status"] = "ORDER_FAIL";
            }


            // A successful recharge create calls OnlinePay again at once on the same dictionary
            // with func set to recharge_commit. That call's result is returned in place of this
            // one.
            if (ls_payway.ToLower() == "recharge" && ls_status == "OK")
            {
                js["func"] = "recharge_commit";
                return OnlinePay(js);
            }

            // retcode is OK or FAIL; the server's message and the caller's posid, receid and
            // receipt are copied back.
            ret["retcode"] = ls_status;
            txt = ret.GetString("message");

            ret["posid"] = js["posid"];
            ret["receid"] = js["receid"];
            ret["receipt"] = js["receipt"];

            ret["Message"] = txt;
            ret["payment"] = string.Empty;

            // For cancel, success is reported as status 09 with a cancelled message instead of the
            // sale amount.
            if (ls_payway == "cancel")
            {
                if (ls_status == "OK")
                {
                    ret["Status"] = "09";
                    ret["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_status == "OK")
                    ret["SaleMoney"] = ret["total_amount"] = ls_sum_pay;
            }

            return ret;
        }

        /// <summary>
        /// Copies only top-level entries and replaces non-null password and accessToken values with
        /// asterisks, leaving the caller's dictionary unchanged. Nested values are serialized as
        /// they are.
        /// </summary>
        private static string to_log_string(xdic p)
        {
            xdic copy = new xdic();
            foreach (KeyValuePair<string, object> de in p)
            {
                if ((de.Key == "password" || de.Key == "accessToken") && de.Value != null)
                    copy[de.Key] = "******";
                else
                    copy[de.Key] = de.Value;
            }
            return xjson.to_string(copy);
        }

        /// <summary>
        /// Removes sign from the caller's dictionary and joins the remaining non-empty entries as
        /// key=value, sorted by key. It appends &amp;key= and the given nonce, then returns the
        /// upper-cased xapi.md5 of that text. For {b:2, a:1} and nonce N the input is
        /// a=1&amp;b=2&amp;key=N; with no usable entries it returns an empty string.
        /// </summary>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            StringBuilder sb = new StringBuilder();
            string tmp = string.Empty;
            string ls_sign = string.Empty;
            p.Remove("sign");
            var paramsArray = p.OrderBy(row => row.Key);

            foreach (KeyValuePair<string, object> g in paramsArray)
            {
                if (g.Value == null || g.Value.ToString() == string.Empty)
                {
                    continue;
                }

                tmp = g.Key + "=" + g.Value.ToString() + "&";

                sb.Append(tmp);
            }

            if (sb.Length > 0)
            {
                // Drops the trailing ampersand before the key is appended.
                sb.Length = sb.Length - 1;
                tmp = sb.ToString() + "&key=" + as_apb_nonce;
                ls_sign = xapi.md5(tmp).ToUpper();
                return ls_sign;
            }

            return ls_sign;
        }

        /// <summary>
        /// 查询支付结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            // Func decides the branch in OnlinePay, so return_query is kept when the caller set it
            // and anything else becomes query. order_sn is overwritten with billid, which fills
            // the posSeq path placeholder for a plain query.
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));

            var ret = OnlinePay(js);

            return ret;
        }

        public override object OnlineSupply(xdic js)
        {
            // Recharge creates the order and, on success, chains into recharge_commit inside
            // OnlinePay. billid becomes order_sn, which the commit sends as rechargeOrderId.
            js.SetItem("PayType", "recharge");
            js["Func"] = "recharge";
            js.SetItem("order_sn", js.GetItem("billid"));

            var ret = OnlinePay(js);

            return ret;
        }
        public override object GetOnlineSupplyResult(xdic js)
        {
            // billid becomes order_sn, which fills the {rechargeOrderId} path placeholder of the
            // recharge query.
            js.SetItem("PayType", "recharge_query");
            js["Func"] = "recharge_query";
            js.SetItem("order_sn", js.GetItem("billid"));

            var ret = OnlinePay(js);

            return ret;
        }

        public override object PushReceiptInfo(xdic js)
        {
            // Receipt push posts products, payments and totals built from salesitems and
            // salestender; OnlinePay replaces a bill number shorter than 10 characters.
            js.SetItem("PayType", "PushReceiptInfo");
            js["Func"] = "PushReceiptInfo";
            js.SetItem("order_sn", js.GetItem("billid"));

            var ret = OnlinePay(js);

            return ret;
        }
        #endregion

    }
}
