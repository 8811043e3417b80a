/*
 * Builds and sends signed JSON requests to a payment gateway and maps each reply to the status
 * fields the rest of the program reads. The requests cover payment creation from a scanned code,
 * order query, cancel, refund, merchant registration, shop listing and daily reconciliation.
 * OnlinePay does the work: it fills defaults into the caller's dictionary, picks the endpoint and
 * the allowed fields from Func or PayType, signs with GenerateSign, logs the exchange to a daily
 * file and interprets the reply. GetOnlinePayResult and OnlinePayCancel only preset the function
 * and order number before calling OnlinePay. A payment creation loops back into OnlinePay's own
 * query branch and polls until the order leaves its initial state or the retries run out, and
 * ResultToTable turns an order list into SQL text.
 */
using g;

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Text;
using Jalmevik.Forest;

using System.Threading; //线程
using System.Diagnostics; //操作进程
using System.Windows.Forms;
using System.IO;
using System.Data;

// JD.com, Inc. 京东支付

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Gateway adapter on the base online-pay class. The agent, customer and shop numbers and the
    /// key pair set on an instance are shared by every request that instance sends, and OnlinePay
    /// may reassign them from sys_config on each call.
    /// </summary>
    public class n_onlinepay_dlb : n_onlinepay
    {
        /// <summary>
        /// Sent in the Authorization header; it is chosen in the constructor and again in OnlinePay
        /// according to agentNum.
        /// </summary>
        internal string AccessKey = "YOUR_ACCESS_KEY_1"; /// 开发者供应商授权Key
        /// <summary>
        /// Used only inside GenerateSign as part of the hashed text and never sent itself.
        /// </summary>
        internal string SecretKey = "YOUR_SECRET_KEY_1"; /// 开发者供应商授权密钥

        /// <summary>
        /// Read from sys_config AppID in OnlinePay; a missing value stops every function except
        /// RegisterDLB and ShopList with a warning exception.
        /// </summary>
        internal string CustomerNum { get; set; } // 客户编号
        /// <summary>
        /// Read from sys_config store_id; when it is empty, OnlinePay returns a FAIL result instead
        /// of throwing, again except for RegisterDLB and ShopList.
        /// </summary>
        internal string ShopNum { get; set; } // 商户编号
        /// <summary>
        /// Posted as machineNum, which only the createandpay field list keeps.
        /// </summary>
        internal string MachineNum { get; set; } // 机具编号

        /// <summary>
        /// First choice for the subject; OnlinePay falls back to the WeiXin subject option and then
        /// to a fixed text.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Selects the key pair; a non-empty sys_config agentid overrides it.
        /// </summary>
        public string agentNum = "YOUR_AGENT_NUM_1";

        /// <summary>
        /// Picks the key pair that matches the initial agentNum. OnlinePay repeats this choice once
        /// sys_config may have changed agentNum.
        /// </summary>
        public n_onlinepay_dlb()
        {
            InterFaceType = "哆啦宝";

            if (this.agentNum == "YOUR_AGENT_NUM_1")
            {
                AccessKey = "YOUR_ACCESS_KEY_1";
                SecretKey = "YOUR_SECRET_KEY_1";
            }
            else if (this.agentNum == "YOUR_AGENT_NUM_2")//测试账号
            {
                AccessKey = "YOUR_ACCESS_KEY_2";
                SecretKey = "YOUR_SECRET_KEY_2";
            }
        }


        // 在线支付
        public override object OnlinePay(xdic js)
        {
            string ls_result = string.Empty;
            string ls_error = string.Empty;

            string as_action = "POST"; // POST
            string as_input = string.Empty;

            string ls_subject = string.Empty;
            string ls_sign_type = string.Empty;
            string ls_busdate = string.Empty;
            string ls_str = string.Empty;
            string str_ate = string.Empty;
            string ls_order_sn = string.Empty;
            string ls_prefix = string.Empty;
            string ls_url = string.Empty;
            string ls_mount = string.Empty;
            string ls_organ = string.Empty;

            string ls_opt3 = string.Empty;
            int li = 0;

            // Starting payment name; it is replaced below when ScanPayNo begins with a known
            // two-character prefix.
            string ls_paytype = Jalmevik.Forest.ForestJson.GetItem(js, "payment");

            xdic userjs = null, postjs = new xdic();

            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";

            if (sys_config != null)
            {
                CustomerNum = ForestJson.GetItem(sys_config, "AppID");
                ShopNum = sys_config.GetString("store_id");
                if (sys_config.GetString("agentid") != string.Empty) agentNum = sys_config.GetString("agentid");

                // Repeated here because agentid may have replaced agentNum; a value that matches
                // no branch keeps the pair set by the constructor or by an earlier call on this
                // instance.
                if (agentNum == "YOUR_AGENT_NUM_1")
                {
                    AccessKey = "YOUR_ACCESS_KEY_1";
                    SecretKey = "YOUR_SECRET_KEY_1";
                }
                else if (agentNum == "YOUR_AGENT_NUM_2")//测试账号
                {
                    AccessKey = "YOUR_ACCESS_KEY_2";
                    SecretKey = "YOUR_SECRET_KEY_2";
                }
                else if (agentNum == "YOUR_AGENT_NUM_3")
                {
                    AccessKey = "YOUR_ACCESS_KEY_3";
                    SecretKey = "YOUR_SECRET_KEY_3";
                }
                else if (agentNum == "YOUR_AGENT_NUM_4")
                {
                    AccessKey = "YOUR_ACCESS_KEY_4";
                    SecretKey = "YOUR_SECRET_KEY_4";
                }
                else if (agentNum == "YOUR_AGENT_NUM_5")
                {
                    AccessKey = "YOUR_ACCESS_KEY_5";
                    SecretKey = "YOUR_SECRET_KEY_5";
                }
            }

            ForestJson.SetItem(js, "subject", ls_subject);
            // The nonce is the GUID text without dashes followed by the current ticks, cut to its
            // first 32 characters.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // This amount is echoed back as SaleMoney and total_amount in the result; sum_pay is
            // used when SaleMoney is missing or not numeric.
            ls_mount = ForestJson.GetItem(js, "SaleMoney");
            if (ls_mount == string.Empty || !base_function.IsNumber(ls_mount))
                ls_mount = ForestJson.GetItem(js, "sum_pay");

            ls_order_sn = ForestJson.GetItem(js, "order_sn");
            // The length check runs before the billid fallback, so only a caller-supplied order_sn
            // longer than 20 characters is rejected at this point.
            if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_order_sn == string.Empty)
            {
                ls_order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }

            // Func takes priority over PayType; GetOnlinePayResult and OnlinePayCancel set both,
            // so for them the Func value decides.
            ls_url = ForestJson.GetItem(js, "Func");
            if (ls_url == string.Empty) ls_url = ForestJson.GetItem(js, "PayType");

            // cur_pay becomes the posted amount; when it is empty, it takes the first non-empty
            // value of total_fee, SaleMoney, pay_total and Total, in that order.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["SaleMoney"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["pay_total"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["Total"];
            }

            // Except for queries and cancels, numbers shorter than 10 characters are replaced by a generated 20-character one:
            // timestamp prefix plus ticks. With 18 tick digits, the prefix is the first 2
            // characters of the timestamp, so the total is always 20.
            if (ls_order_sn.Length < 10 && ls_url != "query" && ls_url != "refresh" && ls_url != "close" && ls_url != "cancel")
            {
                ls_order_sn = DateTime.Now.Ticks.ToString();
                ls_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = ls_prefix + ls_order_sn;
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }

            ls_organ = ForestJson.GetItem(js, "organ");
            // organ falls back to the Main Organ option and then to 0000; the last fallback writes
            // only into js, and ls_organ itself stays empty.
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if (string.IsNullOrEmpty(ls_organ)) ForestJson.SetItem(js, "organ", "0000");

            /* 判断是否反扫付款 */
            /*
                 * 支付宝条码支付	28
                 * 微信付款码支付	13
                 * QQ 钱包线下付款 91
                 * 易极付   62
                 * 翼支付	JD
                 * 数币 01
                 * 百度	xx
                 *
                 */
            string ls_scan_value = ForestJson.GetItem(js, "ScanPayNo");

            // Only the first two characters decide. An unknown prefix keeps the payment name from
            // js, and 62 and 01 set no bankType. A one-character ScanPayNo makes Substring throw.
            if (ls_scan_value != string.Empty)
            {
                switch (ls_scan_value.Substring(0, 2))
                {
                    case "28":
                        ls_paytype = "支付宝"; js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_paytype = "微信"; js["bankType"] = "WX"; break;
                    case "91":
                        ls_paytype = "QQ"; js["bankType"] = "QQ"; break;
                    case "62":
                        ls_paytype = "银联云闪付"; break;
                    case "JD":
                        ls_paytype = "翼支付"; js["bankType"] = "JS"; break;
                    case "01":
                        ls_paytype = "数币"; break;
                    case "xx":
                        ls_paytype = "百度"; js["bankType"] = "3"; break;
                    default: break;
                }
            }


            if ((CustomerNum == null || CustomerNum == string.Empty) && ls_url != "RegisterDLB" && ls_url != "ShopList")
                throw new ServerWarningException("未能获取customerNum，不能完成支付！");

            // Jumps straight to the status mapping with status FAIL, so the caller gets a result
            // with retcode FAIL rather than an exception.
            if ((ShopNum == null || ShopNum == string.Empty) && ls_url != "RegisterDLB" && ls_url != "ShopList")
            {
                userjs = new xdic("status", "FAIL", "result_message", "未能获取ShopNum，不能完成支付！");
                goto status;
            }

        // Re-entered after a payment creation, with ls_url switched to query, and again on each
        // INIT retry; ls_order_sn, js and postjs keep their values across passes, so every query
        // targets the order just created.
        call_json:

            switch (ls_url)
            {
                //订单创建-主扫
                case "createandpay":

                    string ls_tz_pay = ForestJson.GetItem(js, "cur_pay");
                    if (ls_tz_pay == string.Empty || !base_function.IsNumber(ls_tz_pay))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }

                    // Zero and negative amounts are rejected before any request is sent.
                    if (double.Parse(ls_tz_pay) <= 0) throw new Exception("收银金额错误！");

                    if (base_function.IsNumber(ls_tz_pay))
                        js["Total"] = ls_tz_pay;

                    // Comma-separated whitelist of postjs keys to send; it is matched without
                    // regard to case after being wrapped in commas below.
                    ls_str = "agentNum,customerNum,authCode,machineNum,shopNum,requestNum,amount,source,tableNum";

                    str_ate = "/v1/agent/passive/create";
                    break;

                //订单查询
                case "query":
                case "refresh":
                case "return_query":
                    // For query, the POST path set here is replaced below by a GET path that
                    // carries the numbers, so only refresh and return_query post this field list.
                    ls_str = "agentNum,customerNum,shopNum,orderNum,requestNum,tradeNum,refundRequestNum"; //查询订单需要传的参数

                    str_ate = "/v1/agent/order/payresult";
                    break;

                case "close":
                case "cancel":
                    // Cancel identifies the order only by requestNum, which OnlinePayCancel sets
                    // from billid.
                    ls_str = "agentNum,customerNum,requestNum";

                    str_ate = "/v2/agent/order/cancel";
                    break;

                case "return":
                    ls_str = "agentNum,customerNum,shopNum,requestNum,refundRequestNum";

                    str_ate = "/v1/agent/order/refund";
                    break;

                /*
                 * RegisterDLB
                 */
                case "RegisterDLB":
                    ls_str = "agentNum,fullName,shortName,industry,province,city,email,linkMan,linkPhone,customerType,certificateType,certificateCode,district,certificateName,organizationCode,taxCertification,accountOpenLicense,certificateStartDate,certificateEndDate";

                    str_ate = "/v2/agent/declare/customerinfo/create";

                    // postjs becomes the same object as js, so every caller field can pass the
                    // whitelist, and the standard fields written below also land in js.
                    postjs = js;

                    break;

                case "reconciliation":


                    // The range runs from busdate's own time of day to 23:59:59 of that day; a
                    // busdate at 08:15 gives startTime 08:15:00 and endTime 23:59:59. The Status
                    // key passes the whitelist entry status because the match ignores case.
                    ls_busdate = ForestJson.GetItem(js, "busdate");
                    if (!base_function.IsDateTime(ls_busdate))
                        throw new ServerWarningException("查询日期无效");

                    postjs["Status"] = "SUCCESS";
                    postjs["startTime"] = DateTime.Parse(ls_busdate).ToString("yyyy-MM-dd HH:mm:ss");
                    postjs["endTime"] = DateTime.Parse(ls_busdate).ToString("yyyy-MM-dd 23:59:59");
                    postjs["pageNum"] = js["page"];

                    ls_str = "agentNum,customerNum,shopNum,status,startTime,endTime,pageNum";
                    str_ate = "/v1/agent/order/customer/batch/query";
                    break;

            }

            // Rewrites each salesitems entry in place into goodsId, goodsName, quantity and price.
            // Price is sum_sell divided by amount and rounded to two places, so 10 for 3 units
            // gives 3.33. Any exception, such as a zero amount or an entry that is not an xdic,
            // stops the remaining entries and is ignored.
            try
            {
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] ls_items = js["salesitems"] as object[];
                    foreach (object goods_item in ls_items)
                    {
                        xdic goods = goods_item as xdic;
                        goods["goodsId"] = goods["code"];
                        goods["goodsName"] = goods.GetString("name") == string.Empty
                            ? "无名"
                            : goods.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        goods["quantity"] = goods["amount"];
                        goods["price"] = Math.Round(goods.GetDecimal("sum_sell") / goods.GetDecimal("amount"), 2);
                        goods.Remove("barcode");
                        goods.Remove("name");
                        goods.Remove("amount");
                        goods.Remove("sum_sell");
                        goods.Remove("code");
                    }
                }
            }
            catch
            {
            }

            // Every request gets the same standard fields, and the whitelist then keeps only those
            // its function needs; authCode and amount, for example, are sent only by createandpay.
            postjs["agentNum"] = agentNum;
            postjs["customerNum"] = CustomerNum;
            postjs["authCode"] = js["ScanPayNo"];
            postjs["machineNum"] = MachineNum;
            postjs["shopNum"] = ShopNum;

            postjs["requestNum"] = ls_order_sn;
            postjs["amount"] = js["cur_pay"];
            postjs["source"] = "API";
            postjs["tableNum"] = js["posid"];

            // Wrapping the list in commas makes each name match whole: the key shopNum is found as
            // ,shopnum, and a shorter key such as num cannot match inside another name.
            ls_str = "," + ls_str.Trim() + ",";

            xdic jspost = new xdic();
            foreach (var item in postjs)
            {
                if (ls_str.ToLower().IndexOf("," + item.Key.ToLower() + ",") >= 0)
                    jspost[item.Key] = item.Value;

            }

            // This exact text is both the request body and the body part of the signature, so it
            // must not change after signing.
            as_input = xjson.to_string(jspost);

            // One timestamp, derived from busdate, goes into both the signature and the
            // Authorization header, so the two always agree.
            string as_type = xapi.unixtime(js.GetDateTime("busdate")).ToString();
            // Query is sent as GET with the agent, customer, shop and order numbers in the path
            // and no body, and it is signed without a body part.
            if (ls_url == "query")
            {
                // 查询 
                str_ate = string.Format("/v1/agent/order/payresult/{0}/{1}/{2}/{3}",
                    postjs["agentNum"],
                    CustomerNum,
                    ShopNum,
                    ls_order_sn
                );
                as_input = null;
                as_action = "GET";

                ls_sign_type = GenerateSign(as_input, str_ate, as_type, "");
            }
            else if (ls_url == "ShopList")
            {
                // 查询商户
                str_ate = string.Format("/v1/customer/shop/list/{0}",
                    js.GetString("customerNum")
                );
                // ShopList takes the customer number from js rather than from CustomerNum, so it
                // does not depend on sys_config.
                as_input = null;
                as_action = "GET";

                ls_sign_type = GenerateSign(as_input, str_ate, as_type, "");
            }
            else
            {
                ls_sign_type = GenerateSign(as_input, str_ate, as_type, "");
            }

            // The endpoint path is appended to the fixed API host; ls_str is reused here and no
            // longer holds the field list.
            ls_str = string.Format("https://openapi.duolabao.com{0}",
                str_ate
                );

            // The header carries the access key, the shared timestamp and the signature as token.
            string ls_Authorization = string.Format("accessKey={0}&timestamp={1}&token={2}",
                    AccessKey,
                    as_type,
                    ls_sign_type
                );

            // Each call writes one log file under ResultFiles in a folder for that day, named from
            // the order number and the current ticks. It holds the URL, the caller's dictionary,
            // the body and the reply, and failures to write it are ignored.
            string txt = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";

            if (!Directory.Exists(txt))
                Directory.CreateDirectory(txt);

            try
            {
                txt = txt
                  + ls_order_sn + "_"
                  + DateTime.Now.Ticks.ToString()
                  + ".txt";

                ls_result = n_httpobject.GetWebMethodResult(
                                        ls_str,
                                        as_action,
                                        null,
                                        as_input,
                                        ls_Authorization,
                                        "application/json"
                                        );

                try
                {
                    File.WriteAllText(txt, ls_str + "\r\n\r\n"
                    + xjson.to_string(js) + "\r\n\r\n"
                        + as_input + "\r\n\r\n"
                        + ls_result, Encoding.Default);
                }
                catch
                {

                }

            }
            catch (Exception ex)
            {
                try
                {
                    File.WriteAllText(txt, ls_str + "\r\n\r\n"
                   + xjson.to_string(js) + "\r\n\r\n"
                       + as_input + "\r\n\r\n"
                       + ls_result + "\r\n\r\n\r\n"
                       + ex.Message + "\r\n\r\n\r\n"
                       + ex.StackTrace, Encoding.Default);
                }
                catch { }

                // Only a name-resolution failure during payment creation becomes a result, with
                // status DNSERROR; the message is matched in both its localized and English forms.
                // Every other exception is rethrown after it is logged.
                if (ls_url == "createandpay"
                    && (ex.Message.IndexOf("未能解析此远程名称") >= 0
                    || ex.Message.IndexOf("The remote name could not be resolve") >= 0
                    ))
                {
                    userjs = new xdic();
                    userjs["code"] = "DNS Error!";
                    userjs["status"] = "DNSERROR";
                    userjs["err_msg"] = ex.Message.Replace("'", "");
                    goto status;
                }
                throw ex;
            }

            // Writes the amount chosen at the start back into SaleMoney.
            ForestJson.SetItem(js, "SaleMoney", ls_mount);


            // A missing reply, or one under 10 characters, is raised as a warning so the caller
            // can fetch the result again.
            if (ls_result == null || ls_result.Length < 10)
                throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

            // 读取返回数据判断

            xdic jsret = xjson.to_object(ls_result) as xdic;

            //
            // 获取返回值
            //
            if (ls_url == "RegisterDLB"
                || ls_url == "ShopList")
            {
                // Registration and shop list replies go back to the caller as parsed, without
                // status mapping.
                return jsret;
            }
            else if (ls_url == "createandpay")
            {
                // After creation the method waits 500 ms and then polls with query, with li set to
                // 1 so that INIT replies retry. Traced: li 1 through 6 each retry and li 7 stops,
                // so at most seven queries follow a creation. The WAIT_BUYER_PAY set here is
                // replaced by the query reply.
                userjs = jsret["data"] as xdic;

                System.Threading.Thread.Sleep(500);
                ls_url = "query";

                if (userjs == null) userjs = new xdic();

                userjs["Status"] = "WAIT_BUYER_PAY";

                li = 1; //一次重试失败后执行订单查询

                goto call_json;

            }
            else
            {
                // An empty or non-object data part counts as revoked only for a query whose result
                // is success; in every other case it counts as waiting.
                if (!(jsret["data"] is xdic))
                {
                    if (ls_url == "query" && jsret.GetString("result") == "success")
                    {
                        userjs = new xdic("Status", "REVOKED");
                    }
                    else
                    {
                        userjs = new xdic("Status", "WAIT_BUYER_PAY");
                    }
                }
                else
                {
                    userjs = jsret["data"] as xdic;

                    if (!(userjs.Keys.Count > 0))
                    {
                        if (ls_url == "query" && jsret.GetString("result") == "success")
                        {
                            userjs = new xdic("Status", "REVOKED");
                        }
                        else
                        {
                            userjs = new xdic("Status", "WAIT_BUYER_PAY");
                        }
                    }

                }

            }

        //判断状态码
        status:

            string ls_retcode = userjs.GetString("status").ToUpper();

            // Status starts as 01 and becomes 00 only for SUCCESS, or 09 for a successful cancel,
            // while ls_retcode is reduced to WAIT, OK or FAIL.
            userjs["Status"] = "01";

            switch (ls_retcode)
            {
                // Pending states and an empty status count as waiting. For a query, a busdate
                // string at least three minutes old turns the wait into a failure through default:
                // with busdate 10:00, a call at 10:03 fails and one at 10:02 still waits. A
                // busdate held as a non-string value reads as null here, and the check is skipped.
                case "USERPAYING":
                case "REVOKING":
                case "REVOKED_ERROR":
                case "REFUNDING":
                case ""://异常访问
                    ls_retcode = "WAIT";

                    // 存款使用，如正在支付并且超过指定时间，下次支付即拒绝支付
                    if (ls_url == "query")
                    {
                        ls_busdate = js["busdate"] as string;
                        if (ls_busdate != null
                            && ls_busdate != string.Empty
                            && ls_busdate != "null"
                            && base_function.IsDateTime(ls_busdate)
                            )
                        {
                            if (DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                            {
                                userjs["result_message"] = "订单支付超时失败！";
                                userjs["result_message"] = "订单支付超时失败！";
                                ls_opt3 = "ORDER_FAIL";
                                goto default;
                            }
                        }
                    }

                    userjs["result_message"] = "正在等待用户输入密码！";

                    // 微信展示的代码
                    userjs["code"] = "WAIT_BUYER_PAY";

                    userjs["order_status"] = "TRADE_SUCCESS";
                    userjs["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                // INIT retries only during the poll that follows a creation (li from 1 to 6) and
                // only for query. The three-minute timeout applies only when li is 0, that is,
                // outside that poll.
                case "INIT":

                    ls_retcode = "WAIT";


                    if (li <= 6 && li != 0 && ls_url == "query")
                    {
                        /// 这个状态是操作的重试次数
                        System.Threading.Thread.Sleep(500);
                        li++;

                        goto call_json;
                    }

                    ls_busdate = ForestJson.GetItem(js, "busdate");

                    if (base_function.IsDateTime(ls_busdate))
                    {
                        if ( li == 0 && DateTime.Now >= DateTime.Parse(ls_busdate).AddMinutes(3))
                        {
                            userjs["result_message"] = "订单支付超时失败！";
                            userjs["result_message"] = "订单支付超时失败！";
                            ls_opt3 = "ORDER_FAIL";
                            goto default;
                        }
                    }

                    userjs["result_message"] = "正在等待用户输入密码！";

                    // 微信展示的代码
                    userjs["code"] = "WAIT_BUYER_PAY";

                    userjs["order_status"] = "TRADE_SUCCESS";
                    userjs["trade_status"] = "WAIT_BUYER_PAY";

                    break;
                // Only SUCCESS yields retcode OK and Status 00; the raw status and payRecordList
                // are removed from the result.
                case "SUCCESS":
                    ls_retcode = "OK";

                    userjs["code"] = "SUCCESS";

                    userjs.Remove("status");
                    userjs.Remove("payRecordList");

                    userjs["Status"] = "00";

                    userjs["order_status"] = "SUCCESS";
                    userjs["trade_status"] = "TRADE_SUCCESS";
                    break;
                // Cancelled, refunded and revoked orders all count as failed, with trade_status
                // TRADE_CLOSED.
                case "CANCEL":
                case "REFUND":
                case "REVOKED":
                    ls_retcode = "FAIL";

                    userjs["code"] = "FAIL";
                    userjs["order_status"] = "FAIL";
                    userjs["order_status"] = "ORDER_FAIL";
                    userjs["trade_status"] = "TRADE_CLOSED";

                    userjs["result_message"] = "订单已撤销";
                    break;
                // Set only by the name-resolution branch above; subMsg is filled so that it
                // reaches Message and sub_msg below.
                case "DNSERROR":
                    ls_retcode = "FAIL";

                    userjs["code"] = "FAIL";
                    userjs["order_status"] = "FAIL";
                    userjs["order_status"] = "ORDER_FAIL";
                    userjs["trade_status"] = "ORDER_FAIL";
                    userjs["result_message"] = "支付服务器无法访问!";
                    userjs["subMsg"] = "支付服务器无法访问!";
                    break;
                case "FAIL":
                    ls_retcode = "FAIL";
                    userjs["code"] = "FAIL";
                    userjs["order_status"] = "ORDER_FAIL";
                    userjs["trade_status"] = "ORDER_FAIL";
                    userjs["order_status"] = "ORDER_FAIL";
                    break;
                // Reached for unknown statuses and by the timeout jumps; order_status ends as
                // ORDER_FAIL for createandpay or a timeout, and as FAIL otherwise.
                default:
                    ls_retcode = "FAIL";
                    userjs["code"] = "FAIL";
                    userjs["order_status"] = "ORDER_FAIL";
                    userjs["trade_status"] = "ORDER_FAIL";
                    userjs["order_status"] = ls_url == "createandpay" || ls_opt3 == "ORDER_FAIL" ? "ORDER_FAIL" : "FAIL";
                    break;
            }

            // These fields are common to every result; Message and sub_msg copy the reply's
            // subMsg, which is empty when the reply has none.
            userjs["InterFace"] = "京东支付";
            userjs["retcode"] = ls_retcode;
            userjs["SaleMoney"] = ls_mount;
            userjs["total_amount"] = ls_mount;

            ls_error = userjs.GetString("subMsg");

            userjs["Message"] = ls_error;
            userjs["sub_msg"] = ls_error;

            userjs["PayMent"] = ls_paytype;

            // A cancel whose reply status was SUCCESS is marked 09 with a cancelled message.
            if (ls_url == "cancel")
            {
                if (ls_retcode == "OK")
                {
                    userjs["Status"] = "09";
                    userjs["Message"] = "订单已取消!";
                }

            }

            return userjs;
        }

        #region 微支付签名
        // 微支付签名
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {

            // secretKey={密钥}&timestamp={时间戳}&path={url path}&body={请求body体}

            string ls_signstr = string.Empty;

            /// 获取timestamp

            string as_timestamp = as_type;

            string as_appid = as_apb_nonce;



            // The text to hash is secretKey, timestamp and path, plus body only when a body
            // exists; GET requests pass null and so sign without the body part. The parameters
            // serve as body, path and timestamp whatever their names. The upper-cased result of
            // xapi.sha1 becomes the token in the Authorization header.
            if (string.IsNullOrEmpty(ls_str)) // 这种情况是没有传输bady相应的信息
            {
                ls_signstr = string.Format("secretKey={0}&timestamp={1}&path={2}", SecretKey, as_timestamp, as_appid, ls_str);
                
            }
            else
            {
                ls_signstr = string.Format("secretKey={0}&timestamp={1}&path={2}&body={3}", SecretKey, as_timestamp, as_appid, ls_str);
 
            }

            return xapi.sha1(ls_signstr).ToUpper();
        }
        #endregion

        #region 实时查询订单状态
        // 实时查询订单状态
        public override object GetOnlinePayResult(xdic js)
        {
            // Presets query unless Func is already return_query, which is kept, and takes the
            // order number from billid; because the function is a query, a short order number is
            // kept rather than replaced.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            var ret = OnlinePay(js);
            return ret;
        }
        #endregion

        #region 撤单方法
        // 撤单方法
        public override object OnlinePayCancel(xdic js)
        {
            // Cancel goes through OnlinePay with the order number taken from billid; a billid
            // longer than 20 characters is rejected by the length check there.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var ret = OnlinePay(js);
            return ret;
        }
        #endregion

        #region 错误返回值
        /// <summary>
        /// 错误返回值
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_input = string.Empty;

            // The error text is FAIL, a newline, and then comma-separated key:value pairs:
            // Status:01 and Message with the exception text.
            ls_input = "FAIL\n";

            // 第二部分 Key=Value,由半角逗号隔开


            ls_input += "Status:01,Message:" + ex.Message;

            return ls_input;
        }
        #endregion

        #region 返回功能之前执行函数
        /// <summary>
        /// 执行调用之前的函数
        /// </summary>
        // 执行函数
        public override string ExecFunction(object ls_input)
        {
            // Delegates unchanged to DllExecuteOnlinePay.
            return DllExecuteOnlinePay(ls_input);
        }

        #endregion

        #region 把返回的json数据转化为p_sy_order
        /// <summary>
        /// Expects an xdic whose OrderList is an array of xdic rows. Each row is rewritten in place
        /// into the columns named in the to_sql call, and the whole list becomes one SQL text keyed
        /// on order_sn, using replace-style inserts for MariaDB. Returns null when OrderList is
        /// missing or empty, and a StringBuilder otherwise.
        /// </summary>
        public override object ResultToTable(object obj)
        {
            StringBuilder sb = new StringBuilder();
            string ls_sql_head = string.Empty;

            object[] yy = (obj as xdic)["OrderList"] as object[];

            string ls_paytype = string.Empty;

            int select = 1;
            int li = 0;
            int li_pay_type = 0;

            if (yy == null) return null;

            string ls_organ = ForestJson.GetItem(obj as xdic, "organ");

            foreach (xdic js in yy)
            {
                // WX maps to pay_type 1, AL or ALIPAY to 2, and anything else to 9.
                switch (js.GetString("payWay"))
                {
                    case "WX":
                        ls_paytype = "微信";
                        li_pay_type = 1;
                        break;
                    case "AL":
                    case "ALIPAY":
                        ls_paytype = "支付宝";
                        li_pay_type = 2;
                        break;
                    default:
                        ls_paytype = "其它";
                        li_pay_type = 9;
                        break;
                }

                // A returngoods value below 1 becomes 1.
                select = js.GetInt32("returngoods");
                select = select <= 0 ? 1 : select;

                // completeTime becomes busdate, requestNum the order number and orderNum the
                // online number; orderAmount fills both sum_sell and sum_paid.
                js["busdate"] = js["completeTime"];
                js["order_sn"] = js["requestNum"];
                js["online_sn"] = js["orderNum"];
                js["organ"] = ls_organ;
                js["posid"] = js.GetString("posid");
                js["receid"] = js.GetString("receid");
                js["receipt"] = js.GetString("receipt");
                js["payment"] = ls_paytype;
                js["returngoods"] = select;
                js["sum_sell"] = js.GetDecimal("orderAmount");
                js["sum_paid"] = js.GetDecimal("orderAmount");
                js["sum_fee"] = js.GetDecimal("fee");
                js["income"] = js.GetDecimal("income");
                js["store_id"] = ForestJson.GetItem(js, "shopNum");
                // paytime records when this conversion ran, not a time taken from the row.
                js["paytime"] = DateTime.Now;
                // The status is 1 only for SUCCESS and 0 for anything else.
                js["status"] = js.GetString("status") == "SUCCESS" ? 1 : 0;
                js["pay_type"] = li_pay_type;

                li++;
            }

            // li counts the rows, so an empty list returns null rather than an empty statement.
            if (li > 0)
            {
                ls_sql_head = ForestJson.to_sql(yy, "order_sn", "dbms=mariadb&insertfs=replace",
                    "busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type",
                    "", ";", 0);
                sb.AppendLine(ls_sql_head);
            }
            else
            {
                return null;
            }

            return sb;
        }
        #endregion
    }
}
