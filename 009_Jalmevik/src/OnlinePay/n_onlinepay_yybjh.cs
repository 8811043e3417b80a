/*
 * Sends payment, cancel and status queries to another gateway as signed GET query strings, and
 * maps the JSON reply onto the same result fields that n_onlinepay_yst produces. OnlinePay
 * normalises the incoming dictionary much as that class does, but keeps the amount in its original
 * units. It chooses an endpoint and a placeholder template from Func or PayType and fills the
 * {name} placeholders from js. It signs a sorted, lower-cased copy with GenerateSign and sends a
 * URL-encoded copy. The request and the reply or exception go to a dated log file, and the reply's
 * code, or data.status for queries, decides retcode, code, order_status and trade_status.
 * GetOnlinePayResult and OnlinePayCancel only rewrite Func, PayType and order_sn before
 * re-entering OnlinePay with the same dictionary.
 */
using System;
using System.Text;
using System.IO;
using g;
using System.Web;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yybjh : n_onlinepay
    {
        /// <summary>
        /// Sent as merno in every request. An empty value stops OnlinePay before the request is
        /// built.
        /// </summary>
        internal string AppID { get; set; }
        /// <summary>
        /// Passed only to the inherited GenerateSign; it is not sent and not checked for emptiness.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// First choice for both the subject stored in js and the remark sent with a payment. It
        /// falls back to the WeiXin/subject option and then to a fixed text.
        /// </summary>
        public string Subject { get; set; }
        /*
         * 优友宝聚合支付
         * 
         */ 
        public n_onlinepay_yybjh()
        {
            InterFaceType = "优友宝聚合支付";
        }

        /// <summary>
        /// SaleMoney is not converted to cents here, and amt carries the amount in its original
        /// units.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string lstr_parms = string.Empty;
            string lstr_requrl = string.Empty;
            string lstr_sign = string.Empty;
            string lstr_Message = string.Empty;
            string lstr_ApplicationPath = string.Empty;
            string lstr_connectstring_manager = string.Empty;
            string lstr_httpverb = "GET";
            string lstr_datasql = string.Empty;
            string lls_parameters = string.Empty;
            string lstr_jsonsql = string.Empty;
            string lstr_jsonAPI = string.Empty;
            string lstr_busType = string.Empty;
            string lstr_WebFuncAPI = string.Empty;
            string lstr_selleraccount = string.Empty;
            string lstr_DsSubject = string.Empty;
            string lstr_request = string.Empty;
            string lstr_requestUrl = string.Empty;
            string lstr_result = string.Empty;
            string lstr_grouptype = string.Empty;
            string lstr_func = string.Empty;
            string lstr_Total = string.Empty;
            double lstr_Moneyp = 0;
            string lstr_PosID = string.Empty;
            string lstr_billid = string.Empty;
            string lstr_acc = string.Empty;
            string lstr_paymodel = string.Empty;
            string lstr_cardno = string.Empty;
            string lstr_payuseridentity_id = string.Empty;
            string lstr_status = string.Empty;
            string lstr_biddata = string.Empty;
            string lstr_payment = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            string lstr_ScanPayNo = string.Empty;
            string lstr_tempFileName = string.Empty;
            int pos = 0;
            string lstr_keyItem = string.Empty;
            string lstr_keyValue = string.Empty;
            string lstr_requestUrl2 = string.Empty;
            string lstr_requestLog = string.Empty;

            lstr_DsSubject = (Subject == null) ? string.Empty : Subject;
            if (lstr_DsSubject == string.Empty) lstr_DsSubject = Options.GetString("WeiXin", "subject");
            if (lstr_DsSubject == string.Empty) lstr_DsSubject = "微信支付付款";

            Jalmevik.Forest.ForestJson.SetItem(js, "subject", lstr_DsSubject);
            // The amount comes from SaleMoney, or from sum_pay when SaleMoney is empty or not
            // numeric.
            lstr_Total = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");
            if (lstr_Total == string.Empty || !Jalmevik.Forest.base_function.IsNumber(lstr_Total)) lstr_Total = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");

            //交易码查询
            lstr_billid = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");
            // Only order_sn as received is limited to 20 characters; billid is used when order_sn
            // is empty.
            if (lstr_billid.Length > 20) throw new Exception("订单号长度超长!");
            if (lstr_billid == string.Empty)
            {
                lstr_billid = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = lstr_billid;
            }

            lstr_busType = Jalmevik.Forest.ForestJson.GetItem(js, "Func");
            if (lstr_busType == string.Empty) lstr_busType = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");

            // A new payment with an order number under 10 characters gets a 20-character one: an
            // 18-digit tick count prefixed with the first 2 characters of the yyyyMMddHHmmssfff
            // timestamp. lstr_ScanPayNo only holds scratch text here and is reassigned from js
            // below.
            if (lstr_billid.Length < 10 && lstr_busType == "createandpay")
            {
                lstr_billid = System.DateTime.Now.Ticks.ToString();
                lstr_ScanPayNo = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - lstr_billid.Length);
                lstr_billid = lstr_ScanPayNo + lstr_billid;
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", lstr_billid);
            }

            lstr_acc = Jalmevik.Forest.ForestJson.GetItem(js, "organ");
            if (lstr_acc == string.Empty)
            {
                lstr_acc = Options.GetString("Main", "Organ");
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", lstr_acc);
            }

            if (lstr_acc == string.Empty) Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");

            // Channel codes come from the first two characters of the scan code, which needs at
            // least two characters. Refunds are mapped too, an unlisted prefix falls back to
            // channel 55, and prefix 01 only sets the payment name.
            lstr_ScanPayNo = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");
            if (lstr_ScanPayNo != string.Empty)
            {
                switch (lstr_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        lstr_payment = "支付宝";
                        js["channel"] = "1";//支付宝
                        break;
                    case "13":
                        lstr_payment = "微信";
                        js["channel"] = "2";//微信
                        break;
                    case "91":
                        lstr_payment = "QQ";
                        js["channel"] = "3";//QQ钱包
                        break;
                    case "20":
                    case "30":
                        lstr_payment = "优友宝"; 
                        js["channel"] = "55";//推荐码
                        break;
                    case "62":
                        lstr_payment = "银联云闪付"; 
                        js["channel"] = "4";//银联云闪付
                        break;
                    case "01":
                        lstr_payment = "数币";
                        break;
                    default:
                        lstr_payment = "优友宝";
                        js["channel"] = "55";//推荐码
                        break;
                }
            }


            // Only AppID is checked; a missing AppSecret reaches GenerateSign as is.
            if (AppID == null || AppID == string.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");

            // Each business type picks an endpoint and a query template whose {name} placeholders
            // are filled from js, and return_query is folded into query. Any other Func leaves the
            // template empty; the split loop below then throws, because the single empty pair has
            // no "=".
            switch (lstr_busType)
            {
                case "createandpay":
                    lls_parameters = "merno={merno}&channel={channel}&orderNo={orderNo}&amt={amt}&barCode={barCode}&remark={remark}&callback={callback}&extendParams={extendParams}";
                    lstr_jsonAPI = "https://www.uutianfu.com/proxy/third/merPay";
                    lstr_func = lstr_Total;
                    if (lstr_func == string.Empty || !base_function.IsNumber(lstr_func)) throw new Exception("微支付不允许空刷！");
                    else lstr_Moneyp = double.Parse(lstr_func);

                    //收银金额不为空
                    if (lstr_Moneyp <= 0) throw new Exception("收银金额错误！");
                    break;
                case "cancel":
                    lls_parameters = "merno={merno}&orderNo={orderNo}";
                    lstr_jsonAPI = "https://www.uutianfu.com/proxy/third/cancel";
                    break;
                case "return_query":
                case "query":
                    lstr_busType = "query";
                    lls_parameters = "merno={merno}&orderNo={orderno}";
                    lstr_jsonAPI = "https://www.uutianfu.com/proxy/third/query";
                    break;
            }

            // The host name in the chosen endpoint is replaced with a fixed numeric address before
            // the call.
            lstr_jsonAPI = lstr_jsonAPI.Replace("www.uutianfu.com", "203.0.113.10");


            // Placeholder values are written into js itself, so they stay in the caller's
            // dictionary and appear in the log. callback and extendParams are sent empty.
            js["merno"] = AppID;
            js["orderNo"] = js["order_sn"];
            js["amt"] = lstr_Total;
            js["barCode"] = js["ScanPayNo"];
            js["remark"] = lstr_DsSubject;
            js["callback"] = "";
            js["extendParams"] = "";

            // Two copies are filled: lls_parameters with raw values for the signature, and
            // lstr_request with URL-encoded values for sending. A remark containing a space, for
            // example, is signed raw and sent encoded.
            lstr_request = lls_parameters;

            string[] arrs = lls_parameters.Split('&');
            foreach (string obj in arrs)
            {
                pos = obj.IndexOf("=");
                lstr_keyItem = obj.Substring(0, pos);
                lstr_keyValue = obj.Substring(pos + 1);
                // Only values written as {name} are substituted, and the name inside the braces is
                // the key looked up in js.
                if (lstr_keyValue.StartsWith("{") && lstr_keyValue.EndsWith("}"))
                {
                    lstr_keyItem = lstr_keyValue.Replace("{", "").Replace("}", "");
                    lstr_keyValue = ForestJson.GetItem(js, lstr_keyItem);
                    lls_parameters = lls_parameters.Replace("{" + lstr_keyItem + "}", lstr_keyValue);
                    lstr_request = lstr_request.Replace("{" + lstr_keyItem + "}", n_httpobject.urlencode(lstr_keyValue));
                }
            }
            // The raw string is passed through base_function.QueryStringSort and lower-cased, so
            // the signature covers lower-cased text while the sent values keep their case.
            lls_parameters = base_function.QueryStringSort(lls_parameters, "WithOutNullItem").ToLower();

            lstr_sign = GenerateSign(lls_parameters, AppSecret, "", "");
            // sign is appended last and is not part of the signed text.
            lstr_request = lstr_request + "&sign=" + lstr_sign;

            g.xdic ldic_Result = null;
            //挂载到远程服务器上获取结果。
            try
            {
                // Logs go to a per-day ResultFiles folder under the application path; the file
                // name is the order number plus a tick count.
                lstr_ApplicationPath = NoName.ApplicationPath;
                lstr_ApplicationPath = lstr_ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(lstr_ApplicationPath)) System.IO.Directory.CreateDirectory(lstr_ApplicationPath);
                lstr_tempFileName = lstr_ApplicationPath + lstr_billid + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";

                // Sends the filled query string with GET.
                lstr_result = n_httpobject.GetWebMethodResult(lstr_jsonAPI, lstr_httpverb, lstr_request, null);
                //将资讯写入文档
                try
                {                    
                    // The request and reply are logged, and write errors are swallowed so logging
                    // cannot change the outcome.
                    System.IO.File.WriteAllText(lstr_tempFileName, xjson.to_string(js) + "\r\n\r\n" + 
                        lstr_request + "\r\n\r\n" +  
                        lstr_result, Encoding.Default);
                }
                catch (Exception ex)
                {
                }

            }
            catch (Exception ex)
            {
                try
                {
                    // Failures are logged with message and stack trace before deciding whether to
                    // rethrow.
                    System.IO.File.WriteAllText(lstr_tempFileName, xjson.to_string(js) + "\r\n\r\n" +
                        lstr_request + "\r\n\r\n" +
                        ex.Message + "\r\n\r\n" +
                        ex.StackTrace, Encoding.Default);
                }
                catch (Exception _ex)
                {
                }
                // Only a name-resolution failure during a new payment becomes a result. Its code
                // "DNS Error!" falls to the default branch below and is reported as FAIL; any
                // other error is rethrown.
                if (lstr_busType == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ldic_Result = new g.xdic();
                    ldic_Result["code"] = "DNS Error!";
                    ldic_Result["err_msg"] = ex.Message.Replace("'", "");
                }
                else throw ex;
            }

            // SaleMoney is written back as the amount chosen above. A reply shorter than 10
            // characters raises a warning asking for a retry; otherwise line breaks are removed
            // and the JSON is read into the result.
            if (ldic_Result == null)
            {
                Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", lstr_Total);

                if (lstr_result == null || lstr_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                lstr_result = lstr_result.Replace("\r\n", "");
                ldic_Result = xjson.to_object(lstr_result) as g.xdic;
            }

            // Status starts at 01 and changes only to 00 on success or to 09 on a successful
            // cancel.
            ldic_Result["Status"] = "01";
            // Query replies carry status and msg in a nested data object. They are lifted into
            // code and msg so that the single switch below handles every reply; a missing data
            // object leaves code as returned.
            if (lstr_busType == "query")
            {
                xdic ldic = ldic_Result["data"] as xdic;
                if (ldic == null) { }
                else
                {
                    lstr_status = ldic.GetString("status").ToUpper();
                    lstr_Message = ldic.GetString("msg");
                    ldic_Result["code"] = lstr_status;
                    ldic_Result["msg"] = lstr_Message;
                }
            }
            lstr_status = ldic_Result.GetString("code").ToUpper();
            Console.WriteLine("retcode:" + lstr_status);
            // 201, 00 and 03 mean waiting; 01 and 200 mean success; 500, 09, 02 and any other code
            // mean failure. retcode therefore ends as WAIT, OK or FAIL.
            switch (lstr_status)
            {
                case "201":
                case "00":
                case "03"://处理中
                    //WAIT_BUYER_PAY，订单交易中
                    lstr_status = "WAIT";
                    // A query still waiting 3 minutes after busdate fails, for example busdate
                    // 10:00:00 checked at 10:03:00. Without a parsable busdate the order stays
                    // waiting.
                    if (lstr_busType == "query")
                    {
                        lstr_biddata = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(lstr_biddata))
                        {
                            if (DateTime.Now >= DateTime.Parse(lstr_biddata).AddMinutes(3))
                            {
                                ldic_Result["retmsg"] = "订单支付超时失败！";
                                ldic_Result["order_status"] = "ORDER_FAIL";
                                lstr_status = "FAIL";
                                ldic_Result["code"] = "FAIL";
                                ldic_Result["trade_status"] = "ORDER_FAIL";
                                break;
                            }
                        }
                    }
                    ldic_Result["code"] = "WAIT_BUYER_PAY";
                    ldic_Result["order_status"] = "TRADE_SUCCESS";
                    ldic_Result["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "01"://明确交易处理成功
                case "200"://成功
                    lstr_status = "OK";
                    ldic_Result["code"] = "SUCCESS";
                    ldic_Result["Status"] = "00";
                    ldic_Result["order_status"] = "SUCCESS";
                    ldic_Result["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "500":
                    // A query whose subCode is ORDER_NOT_FOUND gets ORDER_FAIL. Other 500 replies
                    // give ORDER_FAIL for a new payment and FAIL otherwise.
                    if (Jalmevik.Forest.ForestJson.GetItem(ldic_Result, "subCode") == "ORDER_NOT_FOUND" && lstr_busType == "query")
                    {
                        lstr_status = "FAIL";
                        ldic_Result["code"] = "FAIL";
                        ldic_Result["order_status"] = "FAIL";
                        ldic_Result["order_status"] = "ORDER_FAIL";
                        ldic_Result["trade_status"] = "ORDER_FAIL";
                        break;
                    }
                    ldic_Result["order_status"] = "FAIL";
                    ldic_Result["order_status"] = (lstr_busType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    lstr_status = "FAIL";
                    ldic_Result["code"] = "FAIL";
                    ldic_Result["trade_status"] = "ORDER_FAIL";
                    break;
                // Code 09 sets TRADE_CLOSED rather than ORDER_FAIL as trade_status.
                case "09":
                    lstr_status = "FAIL";
                    ldic_Result["code"] = "FAIL";
                    ldic_Result["order_status"] = "FAIL";
                    ldic_Result["order_status"] = (lstr_busType == "createandpay") ? "ORDER_FAIL" : "FAIL";
                    ldic_Result["trade_status"] = "TRADE_CLOSED";
                    ldic_Result["result_message"] = "订单已撤销";
                    break;
                case "02":
                    lstr_status = "FAIL";
                    ldic_Result["code"] = "FAIL";
                    ldic_Result["order_status"] = "ORDER_FAIL";
                    ldic_Result["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    ldic_Result["order_status"] = "FAIL";
                    ldic_Result["order_status"] = (lstr_busType == "createandpay") ? "ORDER_FAIL" : "FAIL";                    
                    lstr_status = "FAIL";
                    ldic_Result["code"] = "FAIL";
                    ldic_Result["trade_status"] = "ORDER_FAIL";
                    break;
            }

            // Message and sub_msg copy msg, and total_amount always carries the original amount
            // text.
            lstr_Message = ldic_Result.GetString("msg");
            ldic_Result["retcode"] = lstr_status;
            ldic_Result["Message"] = lstr_Message;
            ldic_Result["sub_msg"] = lstr_Message;
            ldic_Result["PayMent"] = lstr_payment;
            ldic_Result["total_amount"] = lstr_Total;
            // A successful cancel reports Status 09; any other success sets SaleMoney to the
            // original amount.
            if (lstr_busType == "cancel")
            {
                if (lstr_status == "OK")
                {
                    ldic_Result["Status"] = "09";
                    ldic_Result["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (lstr_status == "OK") ldic_Result["SaleMoney"] = lstr_Total;
            }


            return ldic_Result;
        }

        /// <summary>
        /// Re-routes to a status query on the same dictionary. return_query is kept in Func but
        /// handled as query, and order_sn comes from billid.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }

        /// <summary>
        /// Re-routes to a cancel. The cancel request sends only merno and orderNo, and orderNo is
        /// taken from billid.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }

        /// <summary>
        /// Produces "FAIL" on one line and "Status:01,Message:" plus the exception message on the
        /// next.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string lstr_returnResult = string.Empty;

            //把消息加进去。
            lstr_returnResult = "FAIL\n";
            lstr_returnResult += "Status:01,Message:" + ex.Message;
            return lstr_returnResult;

        }

        /// <summary>
        /// Hands the raw input to the inherited DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

    }
}
