/*
 * Builds, signs and posts JSON payment requests to a remote order service, then turns its reply
 * into the status fields callers read. OnlinePay does the work. It fills defaults into the
 * caller's js dictionary (order number, amount, organ) and picks an endpoint path and field list
 * from Func. It then builds ld_data, drops fields that are not listed or are empty, signs the rest
 * with GenerateSign, posts the body and logs request and reply to a dated file. GetOnlinePayResult
 * and OnlinePayCancel set Func, PayType and order_sn and then call OnlinePay. js is changed in
 * place, so callers see the filled-in values afterward.
 */
using Jalmevik.Forest;
using Jalmevik.Net;
using g;
using System;
using System.IO;
using System.Text;
using System.Web;
using Velvovio;
using System.Linq;
using System.Collections.Generic;
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Payment channel that overrides the n_onlinepay hooks; per-request state lives in locals of
    /// OnlinePay, and across calls only url and the inherited sys_config and Options are read.
    /// </summary>
    public class n_onlinepay_zgyl21 : n_onlinepay
    {
        internal string mer_no { get; set; }
        internal string mer_code { get; set; }
        internal string term_code { get; set; }
        internal string organiz_no { get; set; }
        internal string public_key { get; set; }
        internal string private_key { get; set; }
        internal string AppSecret { get; set; }
        internal string deviceKey { get; set; }
        internal string EncryptType { get; set; }
        /// <summary>
        /// Base address; each Func case supplies only the path, and the two are joined just before
        /// the request is sent.
        /// </summary>
        internal string url { get; set; } = "";
        /// <summary>
        /// Sets the default base address; assigning url after construction changes it for every
        /// later request.
        /// </summary>
        public n_onlinepay_zgyl21() {
            url = @"https://www.koudailingqian.com/MerchantPayTest";
        }
        /// <summary>
        /// Func, or PayType when Func is empty, picks the endpoint. The returned xdic is the
        /// service reply with retcode set to OK, FAIL or WAIT, plus order_status, trade_status and
        /// echo fields added. Exceptions while signing or posting propagate unless createandpay hit
        /// a failed name lookup.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string as_cmd = string.Empty;
            string as_apb_nonce = string.Empty;
            string ls_mac = string.Empty;
            string ls_url = string.Empty;
            string ls_p = string.Empty;
            string ls_httpmethod = "POST";
            string ls_data = string.Empty;
            string ls_subject = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_code = string.Empty;
            string ls_message = string.Empty;
            string ls_Func = string.Empty;
            double num_pay_amount = 0;
            string ls_extra = string.Empty;
            string ls_money = string.Empty;
            string ls_organiz_no = string.Empty;
            string ls_payType = string.Empty;
            DateTime ldt_Est = DateTime.Now;
            string ls_FilePath = string.Empty;
            xdic inParams = new xdic();


            // ls_subject is always empty at this point, so subject in js is always overwritten
            // with the fixed text.
            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);

            // The nonce is the first 32 characters of the dashless GUID text followed by the tick
            // count; when the GUID part alone has 32 characters, the ticks are cut off entirely.
            ForestJson.SetItem(js, "nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // The amount echoed back as SaleMoney on success comes from SaleMoney, or from sum_pay
            // when SaleMoney is empty or not numeric.
            ls_money = ForestJson.GetItem(js, "SaleMoney");
            if (ls_money == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_money))
                ls_money = ForestJson.GetItem(js, "sum_pay");
            //添加订单
            ls_out_trade_no = ForestJson.GetItem(js, "order_sn");
            // An order number longer than 20 characters throws before anything is built or sent.
            if (ls_out_trade_no.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_out_trade_no == string.Empty)
            {
                // With no order_sn, billid is used and written back so the request fields built
                // later read the same value.
                ls_out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_no;
            }
            as_apb_nonce = js.GetString("nonce_str");
            // Func takes precedence over PayType; the wrapper methods below set both.
            ls_Func = ForestJson.GetItem(js, "Func");
            if (ls_Func==string.Empty)
                ls_Func = ForestJson.GetItem(js, "PayType");
            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total; it later drives both the charged amount and the refund amount.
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
            // When paying, any order number shorter than 10 characters, including an empty one, is
            // replaced by a generated 20-character number, which is written back to order_sn.
            if (ls_out_trade_no.Length < 10 && ls_Func == "createandpay")
            {
                ls_out_trade_no = DateTime.Now.Ticks.ToString();

                // With an 18-digit tick count, Substring takes only the first 2 characters of the
                // timestamp, and prefixing them gives 20 digits; a shorter tick count would take
                // more of the timestamp.
                ls_p = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = ls_p + ls_out_trade_no;
                ForestJson.SetItem(js, "order_sn", ls_out_trade_no);
            }

            // organ falls back to the Main/Organ option and then to "0000", so later code always
            // sees a value.
            ls_organiz_no = ForestJson.GetItem(js, "organ");
            if (ls_organiz_no == string.Empty && Options != null)
            {
                ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ"));
                ls_organiz_no = ForestJson.GetItem(js, "organ");
            }
            if (ls_organiz_no == string.Empty)
                ForestJson.SetItem(js, "organ", "0000");
            xdic ld_data = new xdic();
            //判断该扫码属于哪个支付平台
            ls_p = ForestJson.GetItem(js, "ScanPayNo");
            // The first two characters of ScanPayNo choose the label returned in payment; prefixes
            // not listed leave it empty.
            if (ls_p!=string.Empty)
            {
                switch(ls_p.Substring(0,2))
                {
                    case "28":
                        ls_payType = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payType = "微支付";
                        break;
                    case "62":
                        ls_payType = "银联云闪付";
                        break;
                    case "01":
                        ls_payType = "数币";
                        break;
                }
            }

            // Each sales line gains goods_id, goods_name, quantity and price in place. price is
            // sum_sell / amount rounded to 2 places with the default to-even midpoint rule: 10 / 3
            // gives 3.33, and 4.69 / 2 = 2.345 gives 2.34.
            object[] items = js["salesitems"] as object[];
            if (items!=null)
            {
                foreach(xdic row in items)
                {
                    row["goods_id"] = row["barcode"];
                    row["goods_name"] = row["name"];
                    row["quantity"] = row.GetDecimal("amount");
                    row["price"] = Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount"), 2);
                }
            }
            // Each case sets the endpoint path and ls_mac, the comma-separated list of field names
            // kept in the body. A Func matching no case leaves ls_mac empty, so every field is
            // dropped and the bare base address is called.
            switch (ls_Func)
            {
                case "createandpay":
                    // createandpay refuses a missing, non-numeric or non-positive cur_pay, and
                    // copies a numeric cur_pay into Total.
                    ls_extra = ForestJson.GetItem(js, "cur_pay");
                    if (ls_extra==string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_extra))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    num_pay_amount = double.Parse(ls_extra);
                    if (num_pay_amount <=0)
                        throw new Exception("收银金额错误！");
                    ls_extra = ForestJson.GetItem(js,"cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ls_extra))
                        js["Total"] = ls_extra;
                    ls_mac = ",version,encoding,certId,signature,signMethod,txnType,txnSubType,bizType,channelType,backUrl,accessType,acclnsCode,merId,qrNo,subMerId,subMerName,subMerAbbr,orderId,txnTime,txnAmt,currencyCode,termId,reqReserved,reserved,riskRateInfo,termInfo,accSplitData,ctrlRule,acqAddnData,";
                    ls_httpmethod = "POST";
                    ls_url = "/epay/order/unifiedOrder";
                    // A txnType set here is kept by the ?? default applied further down.
                    ld_data["txnType"]="01";
                    break;
                case "query":
                    ls_mac = ",systemCode,version,reqtime,rancode,sign,payment,merchantNo,outTradeNo,outChannelNo";
                    ls_httpmethod = "POST";
                    ls_url = "/epay/order/orderQuery";
                    break;
                case "cancel":
                    ls_mac = "organiz_no,mer_no,order_id,mer_order_id,trade_no,cancel_type,efund_amt,refund_notifyurl,r_mer_order_id";
                    ls_httpmethod = "POST";
                    ls_url = "/industrial/cancel/order";
                    break;
                case "close":
                    ls_mac = "organiz_no,mer_no,order_id,mer_order_id,trade_no,cancel_type,efund_amt,refund_notifyurl,r_mer_order_id";
                    ls_httpmethod = "POST";
                    ls_url = "/industrial/cancel/order";
                    break;
                case "return":
                    ls_mac = "systemCode,version,reqtime,rancode,sign,payment,merchantNo,loginNo,outTradeNo,outChannelNo,refundNo,refundAmount,outRefundNo";
                    ls_httpmethod = "POST";
                    ls_url = "/epay/order/refund";
                    break;
                case "return_query":
                    ls_mac = ("systemCode,version,reqtime,rancode,sign,payment,merchantNo,refundNo");
                    ls_httpmethod = "POST";
                    ls_url = "/epay/order/refundQuery";
                    break;
            }

            // Credentials come from sys_config; SecretKey becomes the key that GenerateSign
            // appends to the sign string.
            if (sys_config != null)
            {
                inParams["systemCode"] = sys_config["OpenID"];
                inParams["payment"] = sys_config["agentID"];
                inParams["merchantLoginNo"] = sys_config["AppID"];
                inParams["merchantNo"] = sys_config["PartnerID"];
                inParams["AppSecret"] = sys_config["SecretKey"];
            }


            // ld_data receives the union of fields used by all operations, several of them set
            // more than once. Later assignments overwrite earlier ones, and the filter below keeps
            // only what the current Func lists.
            ld_data["organiz_no"] = "";
            ld_data["mer_no"] = "";
            ld_data["order_id"] = "";
            ld_data["mer_order_id"] = "";
            ld_data["trade_no"] = "";
            ld_data["refund_notifyurl"] = "";

            ld_data["systemCode"] = "";
            ld_data["version"] = "";
            ld_data["reqtime"] = "";
            ld_data["rancode"] = "";
            ld_data["sign"] = "";
            ld_data["payment"] = "";
            ld_data["merchantNo"] = "";
            ld_data["outTradeNo"] = js["order_sn"];
            ld_data["outChannelNo"] = "";

            ld_data["systemCode"] = "";
            ld_data["version"] = "";
            ld_data["reqtime"] = "";
            ld_data["rancode"] = "";
            ld_data["sign"] = "";
            ld_data["payment"] = "";
            ld_data["merchantNo"] = "";
            ld_data["loginNo"] = inParams["merchantLoginNo"];
            ld_data["outTradeNo"] = js["order_sn"];
            ld_data["outChannelNo"] = "";
            // Refund requests reuse ScanPayNo as refundNo and cur_pay as refundAmount.
            ld_data["refundNo"] = js["ScanPayNo"];
            ld_data["refundAmount"] = js["cur_pay"];
            ld_data["outRefundNo"] = "";

            ld_data["systemCode"] = inParams["systemCode"];
            ld_data["version"] = "";
            ld_data["reqtime"] = "";
            ld_data["rancode"] = "";
            ld_data["sign"] = "";
            ld_data["payment"] = inParams["payment"];
            ld_data["merchantNo"] = inParams["merchantNo"];
            ld_data["refundNo"] = js["ScanPayNo"];
            ld_data["outRefundNo"] = "";


            // Fields for createandpay. For that Func the filter leaves encoding, signMethod,
            // txnType, txnSubType, accessType, orderId, txnTime, txnAmt and currencyCode, because
            // every other listed field is empty.
            ld_data["version"] = "";
            ld_data["encoding"] = "UTF-8";
            ld_data["certId"] = "";
            ld_data["signature"] = "";
            ld_data["signMethod"] = "01";
            ld_data["txnType"] = ld_data["txnType"] ?? "01";
            ld_data["txnSubType"] = "06";
            ld_data["bizType"] = "";
            ld_data["channelType"] = "";
            ld_data["backUrl"] = "";
            ld_data["accessType"] = "0";
            ld_data["acclnsCode"] = "";
            ld_data["merId"] = "";
            ld_data["qrNo"] = "";
            ld_data["subMerId"] = "";
            ld_data["subMerName"] = "";
            ld_data["subMerAbbr"] = "";
            ld_data["orderId"] = js["order_sn"];
            ld_data["txnTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // txnAmt is cur_pay in hundredths with the fraction dropped: 12.345 becomes 1234.5 and
            // then 1234.
            ld_data["txnAmt"] = Math.Truncate(js.GetDecimal("cur_pay") * 100);
            ld_data["currencyCode"] = "156";
            ld_data["termId"] = "";
            ld_data["reqReserved"] = "";
            ld_data["reserved"] = "";
            ld_data["riskRateInfo"] = "";
            ld_data["termInfo"] = "";
            ld_data["accSplitData"] = "";
            ld_data["ctrlRule"] = "";
            ld_data["acqAddnData"] = "";


            // Wrapping the list and each key in commas and lowering both makes the match exact and
            // case-insensitive, so "sign" does not match "signMethod". Keys are copied to a list
            // first so removals do not alter the collection being enumerated. Null or empty values
            // are removed too, so the empty sign set above never reaches GenerateSign.
            ls_mac = "," + ls_mac.ToLower() + ",";
            var keysToDel = ld_data.Keys.ToList();
            foreach (var key in keysToDel)
            {
                if (ls_mac.IndexOf("," + key.ToLower() + ",") < 0 || ld_data[key] == null || string.IsNullOrEmpty(ld_data.GetString(key)))
                {
                    ld_data.Remove(key);
                }
            }
            ls_url = url + ls_url;
            xdic response = new xdic();
            xdic args1 = new xdic();
            try
            {
                //签名
                string strsign = GenerateSign(ld_data, inParams.GetString("AppSecret"));
                ld_data["sign"] = strsign;
                //向总平台上送数据
                ls_FilePath = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_FilePath)) Directory.CreateDirectory(ls_FilePath);
                ldt_Est = DateTime.Now;
                ls_data = global::g.xjson.to_string(ld_data);

                // The body is the filtered, signed ld_data as JSON, posted with a JSON content
                // type and UTF-8 encoding.
                ls_p = Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_url, ls_httpmethod, null, ls_data, null, "application/json", 2, System.Text.Encoding.UTF8);
                response = global::g.xjson.to_object(ls_p) as xdic;
            }
            catch (Exception ex)
            {
                // ls_p holds the error text so the log records it as the result.
                ls_p = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // A failed host lookup while creating an order becomes a code 01 reply, which the
                // code check below turns into payStatus F and so FAIL. Every other error is
                // rethrown, and the finally block still writes the log.
                if (ls_Func== "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    response = new xdic();
                    response["code"] = "01";
                    response["message"] = "订单创建失败:"+ex.Message.Replace("'","");
                }
                else
                    throw ex;
            }
            finally
            {
                // The file name is the order number plus ticks, so repeated calls for one order
                // get separate files; write failures are ignored so logging cannot change the
                // result.
                ls_FilePath = ls_FilePath + ls_out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    System.IO.File.WriteAllText(ls_FilePath, ls_url + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:\r\n" + ldt_Est.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\ndata:\r\n" + ls_data + "\r\n\r\nparm:\r\n" + global::g.xjson.to_string(ld_data) + "\r\n\r\nresult:\r\n" + ls_p + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch
                {
                }
            }
            // For createandpay and return, any code other than 00 forces payStatus F, replacing a
            // data value that is not an xdic.
            ls_code = response.GetString("code");
            xdic data = response["data"] as xdic ?? new xdic();
            if ((ls_Func == "createandpay" || ls_Func == "return") && ls_code != "00")
            {
                data["payStatus"] = "F";
                response["data"] = data;
            }
            // payStatus decides retcode: P is OK; F, T and N are FAIL; E is FAIL with trade_status
            // TRADE_CLOSED; anything else, including a missing value, is WAIT.
            ls_code = g.xdic_ext.query(response, "data.payStatus") as string;
            switch (ls_code)
            {
                case "P":
                    ls_code = "OK";
                    response["Status"] = "00";
                    response["order_status"] = "SUCCESS";
                    response["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "F":
                case "T":
                case "N":
                    ls_code = "FAIL";
                    response["order_status"] = "ORDER_FAIL";
                    response["trade_status"] = "ORDER_FAIL";
                    // sub_msg is copied from the top-level transStatusDesc, not from data.
                    response["sub_msg"] = response["transStatusDesc"];
                    break;
                case "E":
                    ls_code = "FAIL";
                    response["code"] = "FAIL";
                    response["order_status"] = "FAIL";
                    // This second assignment is the one that remains: ORDER_FAIL for createandpay,
                    // FAIL otherwise.
                    response["order_status"] = ls_Func == "createandpay"?"ORDER_FAIL":"FAIL";
                    response["trade_status"] = "TRADE_CLOSED";
                    response["result_message"] = "订单已撤销";
                    break;
                case "O":
                case "R":
                case "I":
                default:
                    ls_code = "WAIT";
                    response["order_status"] = "TRADE_SUCCESS";
                    response["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            // Request fields are echoed back so callers can match the reply to their receipt.
            response["retcode"] = ls_code;
            ls_message = response.GetString("message");
            response["posid"] = js["posid"];
            response["receid"] = js["receid"];
            response["receipt"] = js["receipt"];
            response["Message"] = ls_message;
            response["payment"] = ls_payType;
            // A successful cancel reports Status 09; other successful calls carry SaleMoney from
            // the amount read at the start.
            if (ls_Func=="cancel")
            {
                if (ls_code == "OK")
                {
                    response["Status"] = "09";
                    response["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_code=="OK")
                    response["SaleMoney"] = ls_money;
            }
            return response;
        }
        /// <summary>
        /// Looks up a payment, or a refund when Func is already return_query. order_sn is always
        /// replaced by billid, so billid must hold the order number being queried and must not
        /// exceed 20 characters.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js,"PayType", "query");
            js["Func"] = js.GetString("Func")== "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var rc = OnlinePay(js);
            return rc;
        }
        /// <summary>
        /// Cancels by billid through the cancel case of OnlinePay; success shows as Status 09 in
        /// the reply.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js,"PayType", "cancel");
            ForestJson.SetItem(js,"Func", "cancel");
            ForestJson.SetItem(js,"order_sn", ForestJson.GetItem(js,"billid"));
            var rc = OnlinePay(js);
            return rc;
        }
        /// <summary>
        /// Error text for the host: a FAIL line, then Status:01 and the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string xml = string.Empty;
            xml = "FAIL\n";
            xml += "Status:01,Message:" + ex.Message;
            return xml;
        }
        /// <summary>
        /// Passes the raw input to DllExecuteOnlinePay unchanged.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// Builds the sign string from every non-empty entry of p except sign. Entries are ordered
        /// by key with the default string comparer and joined as key=value&amp;, then key= and the
        /// second argument are appended, and the md5 result is upper-cased. Example: orderId=A1 and
        /// txnAmt=1234 with key S hash orderId=A1&amp;txnAmt=1234&amp;key=S.
        /// </summary>
        public override string GenerateSign(xdic p, string as_apb_nonce)
        {
            StringBuilder sb = new System.Text.StringBuilder();
            string as_string = string.Empty;
            string as_mac = string.Empty;
            // Removing sign changes the caller's dictionary, not a copy.
            p.Remove("sign");
            var distIgnore = p.OrderBy(row => row.Key);
            foreach (var item in distIgnore)
            {
                if (item.Value == null || item.Value.ToString() == "")
                    continue;
                switch (item.Key)
                {
                    // biz_content is written as JSON text rather than with ToString.
                    case "biz_content":
                        as_string = item.Key + "=" + global::g.xjson.to_string(item.Value) + "&";
                        break;
                    default:
                        as_string = item.Key + "=" + item.Value.ToString() + "&";
                        break;
                }
                sb.Append(as_string);
            }
            as_string = sb.ToString() + "key=" + as_apb_nonce;
            as_mac = (g.xapi.md5(as_string).ToUpper());

            return as_mac;
        }
    }
}
