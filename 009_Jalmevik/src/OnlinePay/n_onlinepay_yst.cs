/*
 * Sends payment, cancel, refund and status requests to one gateway as an encrypted, signed XML
 * envelope, and maps the reply onto the common result fields that callers read. OnlinePay does all
 * of the work. It first normalises the incoming dictionary: subject, amount in cents, order
 * number, organ, and a channel taken from the scan code. It then picks a request type and the
 * allowed fields from Func or PayType, builds a plain data document, AES-encrypts it with
 * AppSecret and signs it with MD5 digests. The reply's data element is decrypted with part of the
 * dsn digest, logged to a dated file together with the request, and translated from result and
 * status codes into retcode, code, order_status and trade_status. GetOnlinePayResult and
 * OnlinePayCancel only rewrite Func, PayType and order_sn on the same dictionary before calling
 * OnlinePay, so js is mutated and shared across the whole call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using g;
using System.Web;
using System.Xml;
using System.Security.Cryptography;
using Jalmevik.Forest;


namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_yst : n_onlinepay
    {
        /// <summary>
        /// Serves as both the AES key and the IV for the request data, and feeds both MD5 digests.
        /// RijndaelManaged only accepts a 16-byte IV here, so it must encode to exactly 16 UTF-8
        /// bytes.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Sent as the envelope's account element and as the cancel request's account field, and
        /// forms the first part of the dsn digest. An empty value stops OnlinePay before any
        /// request is made.
        /// </summary>
        internal string cusid { get; set; }
        /// <summary>
        /// Used only through its upper-cased MD5 digest inside the dsn value; it is never sent as
        /// is.
        /// </summary>
        internal string LogPass { get; set; }
        /// <summary>
        /// First choice for the subject written into js. When it is null or empty, the
        /// WeiXin/subject option is used, and then a fixed text.
        /// </summary>
        public string Subject { get; set; }


        public n_onlinepay_yst()
        {
            InterFaceType = "赢商通支付";
        }

        /// <summary>
        /// Every step writes into js, so afterwards the caller sees the normalised subject,
        /// order_sn, organ, channel and SaleMoney. SaleMoney holds cents until the success path
        /// writes the original amount back.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string lstr_parms = string.Empty;
            string lstr_requrl = string.Empty;
            string lstr_sign = string.Empty;
            string lstr_Message = string.Empty;
            string lstr_ApplicationPath = string.Empty;
            string lstr_connectstring_manager = string.Empty;
            string lstr_httpverb = "POST";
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
            string ls_amountStr = string.Empty;
            string ls_createdate = string.Empty;
            string lstr_requestLog = string.Empty;
            DateTime ldt_begindate = DateTime.Now;
            StringBuilder xml = new StringBuilder();

            lstr_DsSubject = (Subject == null) ? string.Empty : Subject;
            if (lstr_DsSubject == string.Empty) lstr_DsSubject = Options.GetString("WeiXin", "subject");
            if (lstr_DsSubject == string.Empty) lstr_DsSubject = "微信支付付款";

            Jalmevik.Forest.ForestJson.SetItem(js, "subject", lstr_DsSubject);
            // The amount comes from SaleMoney, or from sum_pay when SaleMoney is empty or not
            // numeric. lstr_Total keeps that original text, while SaleMoney is rewritten in cents:
            // for example "12.5" becomes "1250", because ToString("0") rounds to a whole number.
            lstr_Total = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");
            if (lstr_Total == string.Empty || !Jalmevik.Forest.base_function.IsNumber(lstr_Total)) lstr_Total = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");
            if (lstr_Total != string.Empty) Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", ((double.Parse(lstr_Total) * 100)).ToString("0"));

            //交易码查询
            lstr_billid = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");
            // Only order_sn as received is held to 20 characters; the billid fallback below is
            // taken without this check.
            if (lstr_billid.Length > 20) throw new Exception("订单号长度超长!");
            if (lstr_billid == string.Empty)
            {
                lstr_billid = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = lstr_billid;
            }

            lstr_busType = Jalmevik.Forest.ForestJson.GetItem(js, "Func");
            if (lstr_busType == string.Empty) lstr_busType = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");

            // A new payment with an order number shorter than 10 characters gets a 20-character
            // one. The tick count (18 digits for current dates) is prefixed with the first 20 - 18
            // = 2 characters of the yyyyMMddHHmmssfff timestamp, for example "20" followed by the
            // ticks.
            if (lstr_billid.Length < 10 && lstr_busType == "createandpay")
            {
                lstr_billid = System.DateTime.Now.Ticks.ToString();
                ls_createdate = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - lstr_billid.Length);
                lstr_billid = ls_createdate + lstr_billid;
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", lstr_billid);
            }

            // organ falls back to the Main/Organ option and then to "0000". The value is written
            // into js only and is not placed in the request.
            lstr_acc = Jalmevik.Forest.ForestJson.GetItem(js, "organ");
            if (lstr_acc == string.Empty)
            {
                lstr_acc = Options.GetString("Main", "Organ");
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", lstr_acc);
            }

            if (lstr_acc == string.Empty) Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");

            // The payment name and channel letter are chosen from the first two characters of the
            // scan code, which must therefore have at least two characters. Returns skip this
            // step, so channel must already be in js for a refund. Prefix 01 or an unlisted prefix
            // leaves channel unchanged.
            lstr_ScanPayNo = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");
            if (lstr_ScanPayNo != string.Empty && js.GetString("resume") != "退货")
            {
                switch (lstr_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        lstr_payment = "支付宝";
                        js["channel"] = "A";//支付宝
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        lstr_payment = "微信";
                        js["channel"] = "W";//微信
                        break;
                    case "51":
                        lstr_payment = "翼支付";
                        js["channel"] = "Y";//翼支付
                        break;
                    case "01":
                        lstr_payment = "数币";
                        break;
                }
            }


            // A createandpay call marked with the 退货 resume becomes a refund. The key checks
            // follow, so no request is built without AppSecret and cusid.
            if (lstr_busType == "createandpay" && js.GetString("resume") == "退货") lstr_busType = "return";
            if (AppSecret == null || AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (cusid == null || cusid == string.Empty) throw new ServerWarningException("未正确配置cusid，不能完成支付！");

            // Each business type selects the request_type value and a comma list of the only
            // fields allowed in the data document. return_query sets no request_type, and an
            // unknown type leaves both empty, so the data element carries no fields.
            switch (lstr_busType)
            {
                case "createandpay":
                    lls_parameters = "request_type,pos_no,employeeNo,req_seq,total_fee,auth_code,discountable,prod_details,business_type";
                    lstr_jsonAPI = "unitive_pay_request";
                    lstr_func = lstr_Total;
                    // A new payment needs a numeric, positive amount; for example "0" or "abc"
                    // stops here before any request.
                    if (lstr_func == string.Empty || !base_function.IsNumber(lstr_func)) throw new Exception("微支付不允许空刷！");
                    else lstr_Moneyp = double.Parse(lstr_func);

                    //收银金额不为空
                    if (lstr_Moneyp <= 0) throw new Exception("收银金额错误！");
                    break;
                case "cancel":
                    lls_parameters = "request_type,account,req_seq,ori_seq";
                    lstr_jsonAPI = "unitive_revoke_request";
                    break;
                case "return":
                    lls_parameters = "request_type,pos_no,req_seq,trans_seq,refund_fee,channel,ori_seq,reason";
                    lstr_jsonAPI = "unitive_refund_request";
                    break;
                case "return_query":
                    lls_parameters = "request_type,req_seq,refund_seq,ori_seq";
                    break;
                case "query":
                    lls_parameters = "request_type,req_seq,ori_seq";
                    lstr_jsonAPI = "unitive_query_pay_request";
                    break;
            }

            // When js holds sales lines as an object array, they become product details. Each
            // price is the line total divided by the quantity, rounded to 2 places: sum_sell 10
            // and amount 3 give 3.33.
            List<g.xdic> ldic_prod_detail = null;
            object[] objs = js["salesitems"] as object[];
            if (objs != null && objs.Length > 0)
            {
                ldic_prod_detail = new List<xdic>();
                foreach (g.xdic ldic in objs)
                {
                    ldic_prod_detail.Add(new g.xdic("goodsId", ldic.GetString("barcode"),
                        "goodsName", ldic.GetString("name"),
                        "price", Math.Round(ldic.GetDecimal("sum_sell") / ldic.GetDecimal("amount"), 2),
                        "quantity", ldic.GetDecimal("amount"),
                        "goodsFee", ldic.GetDecimal("sum_sell")
                    ));
                }
            }

            // Every possible field is filled whatever the business type, and the allowed-name list
            // filters them when the XML is built. Adding a field here has no effect until its name
            // is also added to the list for that type.
            g.xdic ldic_parms = new g.xdic();
            ldic_parms["reason"] = "无条件退货";
            ldic_parms["trans_seq"] = js["ScanPayNo"];
            // Both refund_fee and total_fee come from sum_pay in cents, not from SaleMoney; for
            // example sum_pay 8.8 gives "880".
            ldic_parms["refund_fee"] = (js.GetDecimal("sum_pay") * 100).ToString("0");
            ldic_parms["refund_seq"] = js.GetString("order_sn");
            ldic_parms["ori_seq"] = js.GetString("order_sn");
            ldic_parms["request_type"] = lstr_jsonAPI;

            ldic_parms["pos_no"] = js["posid"];
            ldic_parms["employeeNo"] = js["receid"];
            // New payments and refunds reuse order_sn as req_seq. Queries and cancels get a fresh
            // tick count plus a random 4-digit number, so each of those requests has its own
            // sequence.
            ldic_parms["req_seq"] = (lstr_busType == "createandpay" || lstr_busType == "return") ? js.GetString("order_sn") : System.DateTime.Now.Ticks.ToString() + new Random().Next(1000, 9999).ToString();
            ldic_parms["total_fee"] = (js.GetDecimal("sum_pay") * 100).ToString("0");
            ldic_parms["auth_code"] = js["ScanPayNo"];
            ldic_parms["discountable"] = "Y";
            ldic_parms["prod_details"] = ldic_prod_detail;
            ldic_parms["business_type"] = "";
            // ori_seq ends up as the raw order_sn value from js, replacing the earlier string
            // assignment.
            ldic_parms["ori_seq"] = js["order_sn"];
            ldic_parms["account"] = cusid;
            ldic_parms["channel"] = js["channel"];


            // Wrapping the list and each key in commas makes the match whole-name and
            // case-insensitive: ",req_seq," is found in ",request_type,req_seq,ori_seq," while a
            // mere prefix of a name is not. Null or empty values are left out, and prod_details is
            // written as JSON text inside its element. Elements follow the dictionary's
            // enumeration order, not the order of the list.
            lls_parameters = "," + lls_parameters.ToLower() + ",";
            xml.AppendLine("<data>");
            foreach (var ldic_item in (Dictionary<string, object>)ldic_parms)
            {
                if (lls_parameters.IndexOf("," + ldic_item.Key.ToLower() + ",") < 0) continue;
                if (ldic_item.Value == null || ldic_item.Value.ToString() == string.Empty) continue;
                xml.Append("<" + ldic_item.Key + ">").Append(ldic_item.Key == "prod_details" ? xjson.to_string(ldic_item.Value) : ldic_item.Value.ToString()).AppendLine("</" + ldic_item.Key + ">");
            }
            xml.AppendLine("</data>");

            // The plain document is kept only for the log file.
            lstr_requestLog = xml.ToString();
            lstr_parms = AesEncrypt(xml.ToString(), AppSecret);
            // dsn is the upper-cased digest of cusid, AppSecret and the upper-cased digest of
            // LogPass. Its first 16 characters later serve as the reply's decryption key.
            lstr_requrl = xapi.md5(cusid + AppSecret + xapi.md5(LogPass).ToUpper()).ToUpper();
            // The signature digests AppSecret, dsn and the encrypted text in that order, so a
            // change to any of them changes the signature.
            lstr_sign = xapi.md5(AppSecret + lstr_requrl + lstr_parms).ToUpper();


            // The same builder is reused for the outer envelope, which carries request_type and
            // account in the clear next to the encrypted data.
            xml.Clear();
            xml.AppendLine("<request>");
            xml.AppendLine("<request_type>" + lstr_jsonAPI + "</request_type>");
            xml.AppendLine("<account>" + cusid + "</account>");
            xml.AppendLine("<dsn>" + lstr_requrl + "</dsn>");
            xml.AppendLine("<data>" + lstr_parms + "</data>");
            xml.AppendLine("<signature>" + lstr_sign + "</signature>");
            xml.AppendLine("</request>");

            g.xdic ldic_Result = null;

            try
            {
                lstr_jsonAPI = "http://api.ystpay.cn:8880/service/unitive.api";


                // Logs go to a per-day ResultFiles folder under the application path, created on
                // first use.
                lstr_ApplicationPath = NoName.ApplicationPath;
                lstr_ApplicationPath = lstr_ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(lstr_ApplicationPath)) System.IO.Directory.CreateDirectory(lstr_ApplicationPath);

                // The start time is taken again just before the call, so the log's Start and End
                // span the request itself.
                ldt_begindate = DateTime.Now;

                // lstr_parms now holds the whole envelope, which the log records as the sent
                // request.
                lstr_parms = xml.ToString();
                lstr_result = n_httpobject.GetWebMethodResult(lstr_jsonAPI, lstr_httpverb, null, lstr_parms, null, "text/xml");

                XmlDocument ldom_Doc = new XmlDocument();
                ldom_Doc.LoadXml(lstr_result);
                // The outer reply's data element is decrypted with the first 16 characters of dsn
                // rather than with AppSecret.
                g.xdic ldic_Data = ForestJson.ConvertXmlToJson(ldom_Doc.FirstChild);
                lls_parameters = ldic_Data.GetString("data");
                lstr_biddata = AesDecrypt(lls_parameters, lstr_requrl.Substring(0, 16));
                // Everything up to and including an XML declaration's "?>" is dropped, so
                // FirstChild below is the root element and not the declaration.
                int pos = lstr_biddata.IndexOf("?>");
                if (pos > 0) lstr_biddata = lstr_biddata.Substring(pos + 2);
                ldom_Doc.LoadXml(lstr_biddata);
                ldic_Result = ForestJson.ConvertXmlToJson(ldom_Doc.FirstChild);
            }
            catch (Exception ex)
            {
                // A non-empty lstr_Message marks the failed path. Only a name-resolution failure
                // during a new payment, matched by the start of the message in Chinese or English,
                // is turned into a result. Every other error is rethrown after the finally block
                // has logged it.
                lstr_Message = ex.Message + "\r\n\r\n" + ex.StackTrace;
                lstr_result = lstr_Message;
                if (lstr_busType == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ldic_Result = new g.xdic();
                    ldic_Result["code"] = "DNS Error!";
                    ldic_Result["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ldic_Result["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                // The log is written whether the call succeeded, failed or threw. The file name is
                // the order number plus a tick count, and write errors are swallowed so logging
                // cannot replace the outcome.
                lstr_tempFileName = lstr_ApplicationPath + lstr_billid + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                // 将资讯写入文档
                try
                {                    
                    System.IO.File.WriteAllText(lstr_tempFileName, lstr_jsonAPI + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" +
                        "Start:" + ldt_begindate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" +
                        "原始数据:" + "\r\n" + lstr_requestLog + "\r\n\r\n\r\n" +
                        "请求数据:" + "\r\n" + lstr_parms + "\r\n\r\n" +
                        "返回结果:" + "\r\n" + lstr_result + "\r\n\r\n" +
                        "End:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" +
                        "Temp:" + "\r\n" + lstr_biddata + "\r\n\r\n" +
                        "Result:" + "\r\n" + (ldic_Result == null ? "" : xjson.to_string(ldic_Result)), Encoding.Default);
                }
                catch (Exception ex)
                {
                }
            }

            // Only when no exception was caught does SaleMoney go back from cents to the original
            // amount. A reply shorter than 10 characters raises a warning that asks for a retry.
            if (lstr_Message == string.Empty)
            {
                Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", lstr_Total);

                if (lstr_result == null || lstr_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            // The first stage reads result. Y lets a cancel count as S at once and otherwise goes
            // on to read status. N keeps the returned status, or F when it is null. Anything else
            // fails immediately with errmsg taken from retmsg; the DNS result has no result field,
            // so it lands here.
            lstr_status = ldic_Result.GetString("result").ToUpper();
            bool lb_checkStatus = true;

            switch (lstr_status)
            {
                case "Y":
                    if (lstr_busType == "cancel")
                    {
                        lstr_status = "S";
                    }
                    break;
                case "N":
                    ldic_Result["status"] = ldic_Result["status"] ?? "F";                    
                    break;
                default:
                    lstr_status = "FAIL";
                    ldic_Result["code"] = "FAIL";
                    // New payments and refunds report ORDER_FAIL in order_status; queries and
                    // cancels report FAIL.
                    ldic_Result["order_status"] = (lstr_busType == "createandpay" || lstr_busType == "return") ? "ORDER_FAIL" : "FAIL";
                    ldic_Result["trade_status"] = "ORDER_FAIL";
                    ldic_Result["errmsg"] = ldic_Result["retmsg"];
                    lb_checkStatus = false;
                    break;
            }

            // The second stage is skipped after a first-stage failure.
            if (lb_checkStatus)
            {
                if (lstr_status != "S")
                {
                    // Except for a finished cancel, the returned total_fee is in cents and becomes
                    // the amount for both the result and js (1250 gives 12.50). The status field
                    // then decides the outcome.
                    ldic_Result["SaleMoney"] = ldic_Result.GetDecimal("total_fee") * 0.01M;
                    js["SaleMoney"] = ldic_Result.GetDecimal("total_fee") * 0.01M;

                    lstr_status = ldic_Result.GetString("status").ToUpper();
                }

                // W maps to WAIT, S to OK, F to ORDER_FAIL and any other value to FAIL. Together
                // with the first stage, retcode always ends as one of these four.
                switch (lstr_status)
                {
                    case "W":
                        //WAIT_BUYER_PAY，订单交易中
                        lstr_status = "WAIT";
                        // A query still waiting 3 minutes after busdate fails, for example busdate
                        // 10:00:00 checked at 10:03:00. The break leaves the switch before the
                        // waiting codes are set. A missing or unparsable busdate keeps the order
                        // waiting.
                        if(lstr_busType == "query") {
                            lstr_biddata = Jalmevik.Forest.ForestJson.GetItem(js,"busdate");
                            if (base_function.IsDateTime(lstr_biddata))
                            {
                                if(System.DateTime.Now>=System.DateTime.Parse(lstr_biddata).AddMinutes(3))
                                {
                                    ldic_Result["retmsg"] = "订单支付超时失败！";
                                    lstr_status = "FAIL";
                                    ldic_Result["code"] = "FAIL";
                                    ldic_Result["order_status"] = "FAIL";
                                    ldic_Result["trade_status"] = "ORDER_FAIL";
                                    break;
                                }
                            }
                        }
                        ldic_Result["code"] = "WAIT_BUYER_PAY";
                        ldic_Result["order_status"] = "TRADE_SUCCESS";
                        ldic_Result["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "S":
                        //交易成功
                        lstr_status = "OK";
                        ldic_Result["code"] = "SUCCESS";
                        ldic_Result["Status"] = "00";
                        ldic_Result["order_status"] = "SUCCESS";
                        ldic_Result["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "F":
                        lstr_status = "ORDER_FAIL";
                        ldic_Result["code"] = "ORDER_FAIL";
                        ldic_Result["order_status"] = "ORDER_FAIL";
                        ldic_Result["trade_status"] = "ORDER_FAIL";

                        ldic_Result["result_message"] = ldic_Result["msg"];
                        break;
                    default:
                        lstr_status = "FAIL";
                        ldic_Result["code"] = "FAIL";
                        ldic_Result["order_status"] = "FAIL";
                        ldic_Result["order_status"] = (lstr_busType == "createandpay" || lstr_busType == "return") ? "ORDER_FAIL" : "FAIL";
                        ldic_Result["trade_status"] = "ORDER_FAIL";
                        break;
                }
            }

            // Message and sub_msg copy the returned msg, and receipts is removed from the result.
            ldic_Result["retcode"] = lstr_status;
            lls_parameters = ldic_Result.GetString("msg");
            ldic_Result["Message"] = lls_parameters;
            ldic_Result["sub_msg"] = lls_parameters;
            ldic_Result["PayMent"] = lstr_payment;
            ldic_Result.Remove("receipts");

            // A successful cancel reports Status 09. Any other successful call replaces SaleMoney
            // and total_amount with the original amount text, overriding the value derived from
            // total_fee.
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
                if (lstr_status == "OK") ldic_Result["SaleMoney"] = ldic_Result["total_amount"] = lstr_Total;
            }


            return ldic_Result;
        }

        /// <summary>
        /// Turns the call into a status query on the same dictionary. A Func of return_query is
        /// kept and anything else becomes query; because OnlinePay reads Func before PayType, Func
        /// decides the route. order_sn is taken from billid.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }

        /// <summary>
        /// Turns the call into a cancel. Func and PayType both become cancel and order_sn comes
        /// from billid, so req_seq gets a fresh value while ori_seq names the order.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            return this.OnlinePay(js);
        }

        /// <summary>
        /// Produces two lines, FAIL and then Status:01 with the exception message, for example
        /// "FAIL\nStatus:01,Message:timeout".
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


        /// <summary>
        /// Aes加密 CBC Zeros
        /// </summary>
        /// <param name="plainStr">加密的字符串</param>
        /// <param name="key">长度为16的加密key，同时用作IV</param>
        /// <returns></returns>
        public override string AesEncrypt(string plainStr, string key)
        {
            // Zero padding fills the plaintext with zero bytes up to a multiple of 16, so 20 bytes
            // encrypt to 32, and the result is returned as Base64. The key text must encode to
            // exactly 16 UTF-8 bytes because it is also the IV.
            string strMi = string.Empty;
            string iv = key;
            byte[] bKey = Encoding.UTF8.GetBytes(key);
            byte[] bIV = System.Text.Encoding.UTF8.GetBytes(iv);
            byte[] byteEncry = Encoding.UTF8.GetBytes(plainStr);
            RijndaelManaged aes = new RijndaelManaged();
            aes.Key = bKey;
            aes.IV = bIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;//java版本是这个padding方式.net版本生成的byte不够16的倍数则会在前面还有加密后的结果补0字符，导致java端无法解密.
            ICryptoTransform transform = aes.CreateEncryptor();
            byte[] jiamiarray = transform.TransformFinalBlock(byteEncry, 0, byteEncry.Length);
            strMi = Convert.ToBase64String(jiamiarray, 0, jiamiarray.Length);
            aes.Clear();
            return strMi;
        }

        /// <summary>
        /// Aes解密 CBC Zeros
        /// </summary>
        /// <param name="encryptStr">待解密数据</param>
        /// <param name="key">长度为16的key，同时用作IV</param>
        public override string AesDecrypt(string encryptStr, string key)
        {
            // Base64-decodes the input and decrypts it with the key as IV, then trims NUL
            // characters from both ends of the text to undo the zero padding. Text that really
            // ends in NUL loses it too.
            string strDec = string.Empty;
            string iv = key;
            byte[] bKey = System.Text.Encoding.UTF8.GetBytes(key);
            byte[] bIV = System.Text.Encoding.UTF8.GetBytes(iv);
            byte[] byteMi = Convert.FromBase64String(encryptStr);
            RijndaelManaged aes = new RijndaelManaged();
            aes.Key = bKey;
            aes.IV = bIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;//java版本是这个padding方式.net版本生成的byte不够16的倍数则会在前面还有加密后的结果补0字符，导致java端无法解密.
            ICryptoTransform transform = aes.CreateDecryptor();
            byte[] decryptArray = transform.TransformFinalBlock(byteMi, 0, byteMi.Length);
            strDec = Encoding.UTF8.GetString(decryptArray).Trim('\0');
            aes.Clear();
            return strDec;
        }


    }
}
