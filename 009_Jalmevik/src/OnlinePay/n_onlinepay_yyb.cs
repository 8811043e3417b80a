/*
 * Runs pay, query and cancel calls for one order against a payment gateway and folds each reply
 * into a common result dictionary. OnlinePay does all the work. It fills defaults into the request
 * dictionary, picks the endpoint by Func, fills a parameter template from that dictionary and
 * signs it with AppSecret. It then posts the request, writes the exchange to a dated log file, and
 * maps the gateway's order status to OK, WAIT or FAIL. GetOnlinePayResult and OnlinePayCancel only
 * set Func, PayType and order_sn (from billid) before calling OnlinePay. AppID, AppSecret and
 * Merno must be set first, and an empty AppID throws.
 */
using System;
using System.Text;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yyb : n_onlinepay
    {
        /// <summary>
        /// Set by the caller before any call: AppID is checked in OnlinePay and sent as app_id,
        /// AppSecret keys the signature, and Merno is sent as merno.
        /// </summary>
        internal string AppID { get; set; }
        internal string AppSecret { get; set; }
        internal string Merno { get; set; }
        public string Subject { get; set; }

        public n_onlinepay_yyb() : base()
        {
            this.InterFaceType = "优友宝";
        }

        /// <summary>
        /// js is both input and scratch space. The method writes order_sn, subject, organ,
        /// SaleMoney and every request field into it, so the caller sees these values afterwards.
        /// Func, or PayType when Func is empty, selects createandpay, cancel or query.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            #region Parameter
            string lscon = string.Empty;
            string lspwd = string.Empty;
            string lsProdid = string.Empty;
            string lstoken = string.Empty;
            string lsCharSet = string.Empty;
            string lsURL = string.Empty;
            string lsMethod = "POST";
            string lsMethodParameter = string.Empty;
            string lsParm = string.Empty;
            string lsAppID = string.Empty;
            string lsAppID_Key = string.Empty;
            string lsScanPayNo = string.Empty;
            string return_code = string.Empty;
            string lsResult = string.Empty;
            string result_code = string.Empty;
            string payment = string.Empty;
            string Path = string.Empty;
            string busdate = string.Empty;
            xdic lamNameValue = null;
            double lfModifyMoney = 0;
            int nFind = 0;
            string lsSign = string.Empty;//签名
            string nm = string.Empty;
            string vl = string.Empty;
            string Func = string.Empty;
            string lsBarcodeType = string.Empty;
            string lsSubject = string.Empty;
            string lsSumPay = string.Empty;
            string lsOut_trade_no = string.Empty;
            string lsorgan = string.Empty;
            string lsMsg = string.Empty;
            xdic lamResult = null;
            #endregion


            payment = ForestJson.GetItem(js, "payment");

            // The subject falls back to the WeiXin subject option and then to a fixed text.
            lsSubject = (this.Subject == null ? string.Empty : this.Subject);
            if (lsSubject == string.Empty)
                lsSubject = Options.GetString("WeiXin", "subject");
            if (lsSubject == string.Empty)
                lsSubject = "微信支付付款";
            ForestJson.SetItem(js, "subject", lsSubject);

            // The amount comes from SaleMoney, or from sum_pay when SaleMoney is empty or not
            // numeric.
            lsSumPay = ForestJson.GetItem(js, "SaleMoney");
            if (lsSumPay == string.Empty || !base_function.IsNumber(lsSumPay))
                lsSumPay = ForestJson.GetItem(js, "sum_pay");

            //先取appid，后取key
            lsAppID = this.AppID;
            lsAppID_Key = this.AppSecret;
            lsOut_trade_no = ForestJson.GetItem(js, "order_sn");
            // An order_sn longer than 20 characters is refused before any fallback. An empty
            // order_sn is replaced by billid, which is written back to js.
            if (lsOut_trade_no.Length > 20)
                throw new Exception("订单号长度超长!");

            if (lsOut_trade_no == string.Empty)
            {
                lsOut_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = lsOut_trade_no;
            }
            //检查生成支付单号
            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty)
                Func = ForestJson.GetItem(js, "PayType");
            // When paying, order numbers shorter than 10 characters are replaced. Ticks (18 digits
            // today) are prefixed with the first 20 - 18 = 2 characters of the timestamp, which
            // gives a 20-character number.
            if (lsOut_trade_no.Length < 10 && Func == "createandpay")
            {
                lsOut_trade_no = DateTime.Now.Ticks.ToString();
                Path = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - lsOut_trade_no.Length);
                lsOut_trade_no = Path + lsOut_trade_no;
                ForestJson.SetItem(js, "order_sn", lsOut_trade_no);
            }

            // 取组织号
            lsorgan = ForestJson.GetItem(js, "organ");
            // The organ fallback is written to js and lsorgan. The "0000" check below only fires
            // when no organ is configured either.
            if (lsorgan == string.Empty)
            {
                lsorgan = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", lsorgan);
            }

            //"0000"无效代码
            if (lsorgan == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            lsScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            // Only the first two characters of the scan code are checked, so a non-empty code must
            // have at least two. A code starting with 20 renames the payment; any other code
            // leaves it as passed in.
            if (lsScanPayNo != string.Empty)
            {
                switch (lsScanPayNo.Substring(0, 2))
                {
                    case "20":
                        payment = "邮政支付";
                        break;
                    default:
                        break;
                }
            }


            // This check runs after the defaults are written, so js already holds them when it
            // throws.
            if (this.AppID == null || this.AppID == string.Empty)
                throw new ServerWarningException("未能获取AppID，不能完成支付！");

            switch (Func)
            {
                case "createandpay":
                    if (lsSumPay == string.Empty || !base_function.IsNumber(lsSumPay))
                        throw new Exception("微支付不允许空刷！");

                    // Only createandpay checks the amount. Query and cancel may run without a
                    // numeric amount; txamt is then 0.
                    lfModifyMoney = double.Parse(lsSumPay);
                    if (lfModifyMoney <= 0)
                        throw new Exception("收银金额错误！");

                    // Each template lists the fields its endpoint takes, as name={key} pairs whose
                    // keys are looked up in js below.
                    lsMethodParameter = "app_id={app_id}&merno={merno}&out_order_no={out_order_no}&auth_code={auth_code}&trandt={trandt}&txamt={txamt}&third_type={third_type}&discount_amt={discount_amt}&undiscount_amt={undiscount_amt}&remark={remark}&callback={callback}&operator_id={operator_id}&store_id={store_id}&terminal_id={terminal_id}&extend_params={extend_params}";
                    lsURL = "https://www.uutianfu.com/thirdpay/pay/order";
                    break;
                case "cancel":
                    lsMethodParameter = "out_order_no={out_order_no}&prd_ord_no={prd_ord_no}&app_id={app_id}";
                    lsURL = "https://www.uutianfu.com/thirdpay/pay/cancelOrder";
                    break;
                case "query":
                    lsMethodParameter = "out_order_no={out_order_no}&prd_ord_no={prd_ord_no}&app_id={app_id}";
                    lsURL = "https://www.uutianfu.com/thirdpay/pay/query";
                    break;
                default:
                    break;
            }
            // Every request field is written into js whatever Func is, so the templates can find
            // them. txamt is the amount times 100, so 12.34 becomes 1234.00; a non-numeric amount
            // becomes 0.
            js["app_id"] = lsAppID;
            js["merno"] = Merno;
            js["out_order_no"] = js["order_sn"];
            js["auth_code"] = js["ScanPayNo"];
            js["trandt"] = DateTime.Now.ToString("yyyyMMdd");
            js["txamt"] = base_function.IsNumber(lsSumPay) ? decimal.Parse(lsSumPay) * 100 : 0m;
            js["third_type"] = "09";
            js["remark"] = lsSubject;
            js["callback"] = "";
            js["operator_id"] = js["receid"];
            js["store_id"] = js["organ"];
            js["terminal_id"] = ForestJson.GetItem(js, "posid").ToLower();
            js["extend_params"] = "";
            lsParm = lsMethodParameter;
            // For each {key} placeholder, lsParm gets the raw value for signing and
            // lsMethodParameter gets the value through n_httpobject.urlencode for sending. The key
            // is taken from inside the braces, not from the name before =.
            var splist = lsMethodParameter.Split('&');
            foreach (var p in splist)
            {
                nFind = p.IndexOf("=");
                nm = p.Substring(0, nFind);
                vl = p.Substring(nFind + 1);
                if (vl.StartsWith("{") && vl.EndsWith("}"))
                {
                    nm = vl.Replace("{", "").Replace("}", "");
                    vl = ForestJson.GetItem(js, nm);

                    lsParm = lsParm.Replace("{" + nm + "}", vl);
                    lsMethodParameter = lsMethodParameter.Replace("{" + nm + "}", n_httpobject.urlencode(vl));
                }
            }

            // The signed text is the raw string after QueryStringSort with the WithOutNullItem
            // option, lower-cased as a whole, values included. The sign is appended last and is
            // not part of the signed text.
            lsParm = base_function.QueryStringSort(lsParm, "WithOutNullItem").ToLower();
            Path = GenerateSign(lsParm, lsAppID_Key, "", "");
            lsMethodParameter = lsMethodParameter + "&sign=" + Path;
            lamNameValue = null;
            try
            {
                lsResult = n_httpobject.GetWebMethodResult(lsURL, lsMethod, null, lsMethodParameter);

                // Each call's request and reply are written to
                // ApplicationPath\ResultFiles\<yyyy-MM-dd>\<order>_<ticks>.txt. The empty catch
                // swallows any failure while writing, so logging cannot stop the payment path.
                busdate = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                try
                {
                    if (!System.IO.Directory.Exists(busdate))
                        System.IO.Directory.CreateDirectory(busdate);
                    busdate = busdate + lsOut_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    System.IO.File.WriteAllText(busdate, "优友宝\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + lsMethodParameter + "\r\n\r\n" + lsResult, Encoding.Default);
                }
                catch
                {
                }
            }
            catch (Exception se)
            {
                // A DNS failure during createandpay, recognized by its message text, becomes a
                // result with code "DNS Error!". The code check below turns that into WAIT rather
                // than an error. Any other exception, and the same failure during query or cancel,
                // is rethrown.
                if (Func == "createandpay" && (se.Message.StartsWith("未能解析此远程名称:") || se.Message.StartsWith("The remote name could not be resolve")))//网络断开时
                {
                    lamResult = new xdic();
                    lamResult["code"] = "DNS Error!";
                    lamResult["err_msg"] = se.Message.Replace("'", "");
                }
                else
                    throw se;
            }

            // Only a real reply reaches this block: SaleMoney is written back, replies shorter
            // than 10 characters are rejected so the caller can retry, and line breaks are
            // stripped before parsing.
            if (lamResult == null)
            {
                ForestJson.SetItem(js, "SaleMoney", lsSumPay);

                if (lsResult == null || lsResult.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                lsResult = lsResult.Replace("\r\n", "");
                lamResult = xjson.to_object(lsResult) as xdic;
            }

            result_code = ForestJson.GetItem(lamResult, "code");

            // A code other than 200 keeps the whole reply but forces ord_status to 00, which maps
            // to WAIT. Code 200 uses the data object, and a missing data object also ends up as
            // 00.
            if (result_code != "200")
            {
                lamNameValue = lamResult;
                lamNameValue["ord_status"] = "00";
            }
            else
                lamNameValue = lamResult["data"] as xdic;


            if (lamNameValue == null)
            {
                lamNameValue = new xdic();
                lamNameValue["ord_status"] = "00";
            }

            return_code = lamNameValue.GetString("ord_status").ToUpper();

            // Gateway statuses map as follows: 201, 00, 03 or empty become WAIT; 200, 01 or
            // SUCCESS become OK; anything else becomes FAIL.
            switch (return_code)
            {
                case "201":
                case "00":
                case "03":
                case "":
                    return_code = "WAIT";
                    // A query still waiting three minutes after busdate is failed. With busdate
                    // 10:00:00, a query at 10:03:00 jumps to the FAIL branch and one at 10:02:59
                    // stays WAIT. A busdate that is not a date never times out.
                    if (Func == "query")
                    {
                        lsURL = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(lsURL))
                        {
                            if (DateTime.Now >= DateTime.Parse(lsURL).AddMinutes(3))
                            {
                                lamNameValue["msg"] = "订单支付超时失败！";
                                goto default;
                            }
                        }
                    }

                    lamNameValue["code"] = "WAIT_BUYER_PAY";
                    lamNameValue["order_status"] = "TRADE_SUCCESS";
                    lamNameValue["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "200":
                case "01":
                case "SUCCESS":
                    return_code = "OK";
                    lamNameValue["code"] = "SUCCESS";
                    lamNameValue["Status"] = "00";
                    lamNameValue["order_status"] = "SUCCESS";
                    lamNameValue["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    return_code = "FAIL";
                    lamNameValue["code"] = "FAIL";
                    lamNameValue["order_status"] = "FAIL";
                    // The second order_status assignment wins, giving ORDER_FAIL for createandpay
                    // and FAIL for the other operations.
                    lamNameValue["order_status"] = (Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    lamNameValue["trade_status"] = "ORDER_FAIL";
                    lamNameValue["msg"] = "支付失败!";
                    break;
            }

            // msg, whether it came from the gateway or was set above, is copied to Message and
            // sub_msg; retcode carries OK, WAIT or FAIL to the caller.
            lsMsg = lamNameValue.GetString("msg");
            lamNameValue["retcode"] = return_code;
            lamNameValue["Message"] = lsMsg;
            lamNameValue["sub_msg"] = lsMsg;
            lamNameValue["PayMent"] = payment;
            lamNameValue["total_amount"] = lsSumPay;
            // A successful cancel reports Status 09 and a cancelled message in place of the
            // gateway text. For pay and query, only a success sets SaleMoney.
            if (Func == "cancel")
            {
                if (return_code == "OK")
                {
                    lamNameValue["Status"] = "09";
                    lamNameValue["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (return_code == "OK")
                    lamNameValue["SaleMoney"] = lsSumPay;
            }

            return lamNameValue;
        }


        /// <summary>
        /// Keeps return_query when the caller asked for it and otherwise sets query; the order is
        /// always looked up by billid.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query") ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object lsResult = OnlinePay(js);
            return lsResult;
        }
        /// <summary>
        /// Cancels by billid; this Func does not require an amount.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object lsResult = OnlinePay(js);
            return lsResult;
        }

        /// <summary>
        /// Produces FAIL, a newline, then Status:01 followed by the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string successMsg = string.Empty;
            successMsg = "FAIL\n";
            successMsg += "Status:01,Message:" + ex.Message;
            return successMsg;
        }

        /// <summary>
        /// Hands the raw input to DllExecuteOnlinePay unchanged.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
