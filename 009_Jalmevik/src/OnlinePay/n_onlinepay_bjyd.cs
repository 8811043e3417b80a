/*
 * Runs payment-code (scanned barcode) payments, queries, cancels and refunds against a remote
 * gateway, with OnlinePay doing all the work and the other entry points only rewriting Func,
 * PayType and order_sn in the input before calling it. OnlinePay picks the channel from the code's
 * first two digits or the payment name, picks a field list and TranId by Func, and fills a flat
 * request dictionary. It then keeps only listed, non-empty fields, signs them through GenerateSign
 * and posts them as JSON. It logs the exchange to a dated file and maps the gateway's response
 * code to a status dictionary. The input dictionary is changed in place, and the static Subject is
 * shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// 付款码支付：支付宝、微信、银联云闪付
    /// </summary>
    public class n_onlinepay_bjyd : n_onlinepay
    {
        /// <summary>
        /// 接口地址
        /// </summary>
        internal string url { get; set; } = "https://pay.lcsw.cn/lcsw";
        /// <summary>
        /// 商户编码
        /// </summary>
        internal string merchant_no { get; set; }
        /// <summary>
        /// 终端号
        /// </summary>
        internal string terminal_id { get; set; }
        /// <summary>
        /// 终端密钥
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// 终端实地位置
        /// </summary>
        internal string terminal_location { get; set; }
        /// <summary>
        /// 子商户号，启用三方支付时填写
        /// </summary>
        internal string sub_appid { get; set; }
        /// <summary>
        /// 商品描述
        /// </summary>
        public static string Subject { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public n_onlinepay_bjyd()
        {
            // Only the interface label is set here; the credential properties stay null until
            // assigned, and OnlinePay reads them only when sys_config is null.
            this.InterFaceType = "扫呗支付";
        }

        /// <summary>
        /// Changes js in place (subject, nonce_str, order_sn, cur_pay, Total, organ, SaleMoney) and
        /// returns a new xdic with Status, code, order_status, trade_status, retcode, Message,
        /// sub_msg and PayMent. It throws on an order number over 20 characters, on an empty,
        /// non-numeric or non-positive amount in createandpay, and on a missing or very short
        /// gateway reply.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ls_mac = string.Empty;
            string ls_sign = string.Empty;
            string ls_rq = string.Empty;
            string ls_rt = string.Empty;
            string ls_result = string.Empty;
            string ls_method = @"POST";
            string ls_request = string.Empty;
            string ls_response = string.Empty;
            string ls_subject = string.Empty;
            string msg = string.Empty;
            string ls_payment = ForestJson.GetItem(js, "payment");
            string ls_openid = string.Empty;
            string ls_deviceinfo = string.Empty;
            string ls_merchantid = string.Empty;
            string ls_terminalid = string.Empty;
            string ls_authcode = string.Empty;
            string ls_amount = string.Empty;
            string ls_out_trade_no = string.Empty;
            string retcode = string.Empty;
            string ls_newbill = string.Empty;
            double ldc_fee = 0;
            string cur = string.Empty;
            xdic ret = null;
            string old_out_trade_no = string.Empty;
            string ls_func = string.Empty;
            string ls_prepaid = string.Empty;
            string sn = string.Empty;
            string ls_organ = string.Empty;
            xdic data = null;
            xdic data_c = null;
            xdic js_result = null;
            string ls_msgext = string.Empty;
            string ls_billid = string.Empty;
            string ls_debugpath = string.Empty;
            xdic sendcontent = new xdic();
            xdic req = new xdic();
            xdic req_msg = null;
            string ls_notify_path = string.Empty;
            string ls_notify_rq = string.Empty;
            double fee = 0;
            string rate = string.Empty;
            DateTime kssj = DateTime.Now;
            // The subject comes from the static Subject first, then the WeiXin/subject option,
            // then a fixed default text.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && this.Options != null)
                ls_subject = this.Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = @"微信支付付款";

            ForestJson.SetItem(js, "subject", ls_subject);
            // A dash-free GUID is already 32 characters, so taking the first 32 characters keeps
            // just that GUID.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-","") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // This amount is returned as total_amount on success and is written back into js as
            // SaleMoney once a real reply arrives.
            ls_amount = ForestJson.GetItem(js, "SaleMoney");
            if (ls_amount == string.Empty || ! base_function.IsNumber(ls_amount))
                ls_amount = ForestJson.GetItem(js, "sum_pay");
            ls_out_trade_no = ForestJson.GetItem(js, "order_sn");
            // Order numbers over 20 characters are rejected. When paying, a number shorter than 10
            // characters is replaced below with a generated 20-character one.
            if (ls_out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            // The billid fallback is applied after the length check, so a long billid is not
            // rejected at this point.
            if (ls_out_trade_no == string.Empty)
            {
                ls_out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_trade_no;
            }

            // Func takes priority over PayType; the query and cancel entry points set both.
            ls_func = ForestJson.GetItem(js, "Func");
            if (ls_func == string.Empty) ls_func = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled only when empty, from the first non-empty of total_fee, SaleMoney,
            // pay_total and Total, in that order.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["pay_total"];
                }
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) {
                    js["cur_pay"] = js["Total"];
                }
            }
            // The generated number is tick digits prefixed with the start of a yyyyMMddHHmmssfff
            // timestamp, cut so the total is 20; an 18-digit tick count takes 2 timestamp
            // characters.
            if (ls_out_trade_no.Length < 10 && ls_func == "createandpay")
            {
                ls_out_trade_no = System.DateTime.Now.Ticks.ToString();
                ls_rq = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = ls_rq + ls_out_trade_no;
                ForestJson.SetItem(js, "order_sn", ls_out_trade_no);
            }
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && this.Options != null) {
                ls_organ = this?.Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            // ls_organ now holds the Options value too, so "0000" is used only when neither
            // the request nor Options gives an organ.
            if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");


            // A ScanPayNo shorter than two characters makes Substring throw. An unmatched prefix
            // leaves ls_payment as read from js and sets no payType here.
            ls_authcode = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_authcode != string.Empty)
            {
                switch (ls_authcode.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        req["payType"] = "ZFBA";
                        req["TranId"] = "201001";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微支付";
                        req["payType"] = "WEIX";
                        req["TranId"] = "201002";
                        break;
                    case "62":
                        ls_payment = "银联云闪付";
                        req["payType"] = "UPAY";
                        req["TranId"] = "201012";
                        break;
                }//付款码前2位
            }
            // OldTranId starts as the prefix-derived TranId, and the payment-name switch below
            // overwrites it for any of the known names.
            req["OldTranId"] = req["TranId"];
            // Both 微信 and 微支付 map to the same channel codes; any other name leaves the values from
            // the prefix switch unchanged.
            switch (ls_payment)
            {
                case "支付宝":
                    req["OldTranId"] = "201001";
                    req["payType"] = "ZFBA";
                    req["OldPayType"] = "ZFBA";
                    break;
                case "微信":
                case "微支付":
                    req["OldTranId"] = "201002";
                    req["OldPayType"] = "WEIX";
                    req["payType"] = "WEIX";
                    break;
                case "银联云闪付":
                    req["OldTranId"] = "201012";
                    req["OldPayType"] = "UPAY";
                    req["payType"] = "UPAY";
                    break;
            }
            // Each Func picks the comma-separated list of fields that survive the filter below. A
            // Func matching no case leaves ls_mac empty, and the filter then removes every key.
            switch (ls_func)
            {
                case "createandpay":
                    cur = ForestJson.GetItem(js, "cur_pay");
                    // The condition reduces to "empty or not numeric"; either case stops the
                    // payment before anything is sent.
                    if (cur == string.Empty || !(cur != string.Empty && base_function.IsNumber(cur)))
                    {
                        throw new Exception(@"微支付不允许空刷！");
                    }
                    ldc_fee = double.Parse(cur);
                    if (ldc_fee <= 0) throw new Exception(@"收银金额错误！");
                    cur = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(cur))
                        js["Total"] = cur;
                    ls_mac = @"MagVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StarNo,PayLs,TraceNo,BatchNo,PayType,AuthCode,TranAmt,CcyCode,Body,MerOrderNo,PayValidTime,DeviceType,EncryptRandom,SecretText,NetworkLicense,Attach,Sign";
                    break;
                case "query":
                case "refresh":
                    ls_mac = @"MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,OldPayType,OldTranId,OldPayLs,OldTranAmt,OldCcyCode,RespCode,OperNo,Sign,";
                    req["TranId"] = "201006";
                    break;
                case "close":
                case "cancel":
                    ls_mac = @"MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,MerOrderNo,OldPayType,OldTranId,OldOrderNo,OldPayVounum,OperNo,Attach,Sign";
                    req["TranId"] = "201004";
                    break;
                case "return":
                    ls_mac = @"MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,MerOrderNo,OldPayType,OldBankDate,OldOrderNo,OldPayVounum,RefundOrderNo,RefundAmt,OperNo,Attach,Sign";
                    req["TranId"] = "201005";
                    break;
                case "return_query":
                    ls_mac = @"MsgVer,InDate,InTime,TranId,BussId,MerTp,Drctn,MerId,TermId,StorNo,PayLs,TraceNo,BatchNo,OldPayType,OldTranId,OldPayLs,OldTranAmt,OldCcyCode,RespCode,RespMsg,OperNo,Sign,";
                    req["TranId"] = "201007";
                    break;
            }

            // With sys_config set, BussId, MerId, TermId and both keys come from it; otherwise the
            // instance properties are used and BussId stays unset.
            xdic options = new xdic();
            if (sys_config == null)
            {
                options["MerId"] = this.merchant_no;
                options["TermId"] = this.terminal_id;
                options["terminal_location"] = this.terminal_location;
                options["sub_appid"] = this.sub_appid;
                ls_sign = AppSecret;
                options["private_key"] = AppSecret;
            }
            else
            {
                options["BussId"] = sys_config["appid"];
                options["MerId"] = sys_config["PartnerID"];
                options["TermId"] = sys_config["AgentID"];
                options["public_key"] = sys_config["public_key"];
                options["private_key"] = sys_config["private_key"];
            }

            // Keys left empty are dropped by the filter before signing, so these blanks matter
            // only where a later line gives the key a value.
            req["MsgVer"] = "";
            req["InDate"] ="";
            req["InTime"] ="";

            req["BussId"] ="";
            req["MerTp"] = "";
            req["Drctn"] = "";
            req["MerId"] ="";
            req["TermId"] = "";
            req["StorNo"] = "";
            req["PayLs"] ="";
            req["TraceNo"] ="";
            req["BatchNo"] = "";
            req["MerOrderNo"] ="";
            req["OldPayType"] = req["PayType"] ?? "";
            req["OldTranId"] = req["OldTranId"] ?? "";
            req["OldOrderNo"] = "";
            req["OldPayVounum"] = "";
            req["OperNo"] ="";
            req["Attach"] ="";
            req["Sign"] ="";







            req["MsgVer"] = "";
            req["InDate"] ="";
            req["InTime"] ="";

            req["BussId"] ="";
            req["MerTp"] = "";
            req["Drctn"] = "";
            req["MerId"] ="";
            req["TermId"] = "";
            req["StorNo"] = "";
            req["PayLs"] ="";
            req["TraceNo"] ="";
            req["BatchNo"] = "";


            // MerOrderNo is overwritten with ls_out_trade_no in the final block, and cleared again
            // for return.
            req["MerOrderNo"] = js["ScanPayNo"];
            req["OldPayType"] = req["PayType"] ?? "";
            if (ls_func == "return")
            {
                // The last four characters of ScanPayNo are read as month and day in the current
                // year. If that lies after today, the year before is used, and any parse failure
                // falls back to busdate. Only OldBankDate is in the return field list, so
                // Old_BankDate is dropped by the filter.
                try
                {
                    req["Old_BankDate"] = global::g.xapi.right(js.GetString("ScanPayNo"), 4);
                    req["Old_BankDate"] = DateTime.Now.Year.ToString() + "-" + req.GetString("Old_BankDate").Substring(0, 2) + "-" + global::g.xapi.right(req.GetString("Old_BankDate"), 2);
                    if (req.GetDateTime("Old_BankDate") > System.DateTime.Today) req["Old_BankDate"] = req.GetDateTime("Old_BankDate").AddYears(-1);
                    req["OldBankDate"] = req.GetDateTime("Old_BankDate").ToString("yyyyMMdd");
                }
                catch { req["OldBankDate"] = js.GetDateTime("busdate").ToString("yyyyMMdd"); }
            }
            req["OldOrderNo"] = "";
            req["OldPayVounum"] = "";
            req["RefundOrderNo"] = ls_out_trade_no;
            // Amounts are sent as whole cents, zero-padded to 12 characters: 12.5 becomes 1250 and
            // then 000000001250.
            req["RefundAmt"] = (js.GetDecimal("cur_pay") * 100M).ToString("0").PadLeft(12, '0');
            req["OperNo"] ="";
            req["Attach"] ="";
            req["Sign"] ="";

            // OldOrderNo keeps the scanned code unless Func is close or cancel, where billid
            // replaces it below.
            req["OldOrderNo"] = js["ScanPayNo"];





            req["MsgVer"] = "";
            req["InDate"] ="";
            req["InTime"] ="";

            req["BussId"] ="";
            req["MerTp"] = "";
            req["Drctn"] = "";
            req["MerId"] ="";
            req["TermId"] = "";
            req["StorNo"] = "";
            req["PayLs"] ="";
            req["TraceNo"] ="";
            req["BatchNo"] = "";
            req["OldPayType"] = req["PayType"] ?? "";
            req["OldTranId"] = req["OldTranId"] ?? "";
            // OldPayLs and OldTranAmt survive only in the query, refresh and return_query field
            // lists.
            req["OldPayLs"] = js["billid"];
            req["OldTranAmt"] = (js.GetDecimal("cur_pay") * 100M).ToString("0").PadLeft(12, '0');
            req["OldCcyCode"] = "156";
            req["RespCode"] = "";
            req["OperNo"] ="";
            req["Sign"] ="";




            req["MsgVer"] = "";
            req["InDate"] ="";
            req["InTime"] ="";

            req["BussId"] ="";
            req["MerTp"] = "";
            req["Drctn"] = "";
            req["MerId"] ="";
            req["TermId"] = "";
            req["StorNo"] = "";
            req["PayLs"] ="";
            req["TraceNo"] ="";
            req["BatchNo"] = "";
            req["OldPayType"] = req["PayType"] ?? "";
            req["OldTranId"] = req["OldTranId"] ?? "";
            req["OldPayLs"] = js["billid"];
            req["OldTranAmt"] = (js.GetDecimal("cur_pay") * 100M).ToString("0").PadLeft(12, '0');
            req["OldCcyCode"] = "156";
            req["RespCode"] = "";
            req["RespMsg"] = "";
            req["OperNo"] ="";
            req["Sign"] ="";




            // This final block overwrites the shared fields with real values. MagVer, not MsgVer,
            // is the version key that the createandpay list keeps.
            req["MagVer"] = "1000";
            req["InDate"] = js.GetDateTime("busdate").ToString("yyyyMMdd");
            req["InTime"] = js.GetDateTime("busdate").ToString("HHmmss");
            req["TranId"] = req["TranId"] ?? "";
            req["BussId"] = options["BussId"];
            req["MerTp"] = "01";
            req["Drctn"] = "11";
            req["MerId"] = options["MerId"];
            req["TermId"] = options["TermId"];
            req["StorNo"] = "";
            // The date-plus-nonce PayLs is kept only for the query, refresh, close and cancel
            // functions; createandpay and return replace it with billid below.
            req["PayLs"] = System.DateTime.Now.ToString("yyyyMMdd") + global::g.xapi.nonce();
            req["TraceNo"] = System.DateTime.Now.ToString("HHmmss");
            req["BatchNo"] = System.DateTime.Now.ToString("yyMMdd");
            req["PayType"] = req["PayType"] ?? "";
            req["AuthCode"] = js["ScanPayNo"];
            req["TranAmt"] = (js.GetDecimal("cur_pay") * 100M).ToString("0").PadLeft(12, '0');
            req["CcyCode"] = "156";
            req["Body"] = "";
            req["MerOrderNo"] = ls_out_trade_no;
            // The pay deadline is two minutes after busdate, stored as a DateTime and serialized
            // with the request.
            req["PayValidTime"] = js.GetDateTime("busdate").AddMinutes(2);
            req["DeviceType"] = "13";
            req["EncryptRandom"] = "";
            req["SecretText"] = "";
            req["NetworkLicense"] = "";
            req["Attach"] = "";
            req["OperNo"] = js["receid"];
            req["Sign"] = "";

            // billid goes into a different field per Func: PayLs when paying or refunding,
            // OldPayLs for queries, OldOrderNo for close and cancel. refresh gets none of these.
            if (ls_func == "createandpay" || ls_func=="return") {
                req["PayLs"] = js.GetString("billid");
            } else if (ls_func == "query" || ls_func=="return_query") {
                req["OldPayLs"] = js.GetString("billid");
            } else if (ls_func == "close" || ls_func=="cancel") {
                req["OldOrderNo"] = js.GetString("billid");
            }
            // Clearing MerOrderNo makes the filter drop it, so a refund carries RefundOrderNo and
            // OldOrderNo instead.
            if (ls_func == "return") {
                req["MerOrderNo"] = "";
            }

            // Keys are compared in lower case, so the list's spelling need not match the key's
            // case. A key is removed when it is not listed or its value is null or empty.
            string[] s_key = ls_mac.ToLower().Split(',');
            string[] keys = req.Keys.ToArray();
            foreach (var k in keys) {
               if (!s_key.Contains(k.ToLower())) req.Remove(k);
               if (req[k] == null || req[k].ToString() == string.Empty) req.Remove(k);
            }

            // The signature covers only MerId, TermId, Payls and TraceNo, joined with "|", and the
            // key comes from options["private_key"] (AppSecret when sys_config is null).
            ls_sign = GenerateSign(req, options.GetString("private_key"));

            // The signature is added after filtering, so it is neither removed nor part of its own
            // input.
            req["sign"] = ls_sign;
            // ls_response holds the endpoint address here, not a response; the log writes it on
            // its first line.
            ls_response = "https://www.yadapayment.com:10001/merfpay";
            try
            {
                // Each call writes its own file under ResultFiles\<yyyy-MM-dd>\, named from the
                // order number plus tick count so repeated calls for one order don't collide.
                ls_debugpath = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (! System.IO.Directory.Exists(ls_debugpath)) System.IO.Directory.CreateDirectory(ls_debugpath);
                ls_debugpath = ls_debugpath + ls_out_trade_no + "_" + DateTime.Now.Ticks.ToString()  +  ".txt";
                kssj = DateTime.Now;
                ls_request = xjson.to_string(req);
                // The request is posted as JSON and encoded as GBK.
                ls_result = n_httpobject.GetWebMethodResult(ls_response, ls_method, null, ls_request, "", "application/json", 2, System.Text.Encoding.GetEncoding("GBK"));
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
                // Only a failed DNS lookup during createandpay is turned into a DNSERROR result;
                // every other failure is rethrown after the log is written.
                if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    js_result = new xdic();
                    js_result["RespCode"] = "DNSERROR";
                    js_result["RespMsg"] = @"订单创建失败:" + ex.Message.Replace(@"'", "");
                }
                else
                {
                    throw ex;
                }
            }
            finally {
                // Write errors are swallowed so a logging failure cannot replace the payment
                // outcome or the rethrown exception.
                try {
                    System.IO.File.WriteAllText(ls_debugpath,
                  ls_response + "\r\n\r\ndata:\r\n" + xjson.to_string(js) + "\r\n\r\nStart:" + kssj.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\nRequest:\r\n" + ls_request + "\r\n\r\nResult:\r\n" + ls_result + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }
            if (js_result == null)
            {
                // SaleMoney is restored only on a real reply, not on the DNSERROR path.
                ForestJson.SetItem(js, "SaleMoney", ls_amount);
                // A reply under 10 characters is treated as no reply and raises a warning that
                // asks the user to retry.
                if (ls_result == null || ls_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                js_result = xjson.to_object(ls_result) as xdic;
            }
            ret = new xdic();
            ret["Status"] = "01";
            // Queries use OldRespCode (not upper-cased) in place of RespCode; when the chosen code
            // is empty, ErrorCode is used.
            retcode = js_result.GetString("RespCode").ToUpper();
            if (ls_func == "query") retcode = js_result.GetString("OldRespCode");
            if (string.IsNullOrEmpty(retcode)) retcode = js_result.GetString("ErrorCode");
            switch (retcode)
            {
                // 000000 is the only code mapped to success and the only one that sets Status to
                // 00.
                case @"000000":
                    retcode = "OK";
                    ret["code"] = "SUCCESS";
                    ret["Status"] = "00";
                    ret["order_status"] = "SUCCESS";
                    ret["trade_status"] = "TRADE_SUCCESS";
                    ret["total_amount"] = ls_amount;
                    ret["SaleMoney"] = ls_amount;
                    break;
                // result_message comes from return_msg with double quotes, backslashes and
                // apostrophes stripped, or a default failure text when return_msg is empty.
                case @"SP0050":
                case @"SP0010":
                case @"SP0027":
				case @"1000":
                case "DNSERROR":
                    retcode = "FAIL";
                    ret["code"] = "FAIL";
                    ret["order_status"] = "FAIL";
                    ret["order_status"] = "ORDER_FAIL";
                    ret["trade_status"] = "ORDER_FAIL";
                    js_result["result_message"] = js_result.GetString("return_msg") == string.Empty ? @"交易失败!" : (js_result.GetString("return_msg").Replace(@"""",@"").Replace(@"\",@"").Replace(@"'",@""));
                    break;
                // NOTFOUND reports ORDER_FAIL without a message of its own, so Message falls back
                // to ErrorMsg.
                case @"NOTFOUND":
                    retcode = "ORDER_FAIL";
                    ret["code"] = "ORDER_FAIL";
                    ret["order_status"] = "ORDER_FAIL";
                    ret["trade_status"] = "ORDER_FAIL";
                    break;
                // Any other code means still pending. A query whose busdate parses is turned into
                // a closed failure once three minutes have passed: with busdate at 10:00, a query
                // at 10:03 or later reports FAIL.
                default:
                    retcode = "WAIT";
                    if (ls_func == "query")  {
                        ls_msgext = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(ls_msgext)) {
                            if (DateTime.Now >= DateTime.Parse(ls_msgext).AddMinutes(3))
                            {
                                retcode = "FAIL";
                                ret["code"] = @"FAIL";
                                ret["order_status"] = @"FAIL";
                                ret["trade_status"] = @"TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    ret["code"] = "WAIT_BUYER_PAY";
                    ret["order_status"] = "TRADE_SUCCESS";
                    ret["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            ret["retcode"] = retcode;
            // Message and sub_msg prefer result_message, which is set above only for the failure
            // codes, and otherwise use the reply's ErrorMsg.
            ls_result = js_result.GetString("result_message") == string.Empty ? js_result.GetString("ErrorMsg"):  js_result.GetString("result_message");
            ret["Message"] = ls_result;
            ret["sub_msg"] = ls_result;
            ret["PayMent"] = ls_payment;
            // Only a successful cancel gets Status 09; a successful close keeps Status 00.
            if (ls_func == "cancel") {
                if (retcode == "OK") {
                    ret["Status"] = "09";
                    ret["Message"] = "订单已取消!";
                }
            }
            return ret;
        }

        /// <summary>
        /// Makes OnlinePay run a query: return_query stays as it is, and any other Func becomes
        /// query. billid becomes the order number, so a billid over 20 characters makes OnlinePay
        /// throw.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Forces Func and PayType to cancel and uses billid as the order number, then reads the
        /// outcome from OnlinePay; a successful cancel returns Status 09.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);
            return result;
        }

        /// <summary>
        /// Builds "FAIL" and a newline, then "Status:01,Message:" followed by the exception text; a
        /// timeout message "x" gives "FAIL\nStatus:01,Message:x".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string as_state = string.Empty;
            as_state = "FAIL\n";
            as_state = as_state + string.Format("Status:01,Message:{0}", ex.Message);
            return as_state;
        }

        /// <summary>
        /// All work is handed to the inherited DllExecuteOnlinePay with the raw input.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Joins four request values with "|" in a fixed order and signs that string by RSA with
        /// the key passed as as_apb_nonce. For values M1, T1, P9 and 101500 the signed text is
        /// M1|T1|P9|101500. No other fields enter the signature.
        /// </summary>
        public override string GenerateSign(xdic rq, string as_apb_nonce)
        {
            string as_sign = string.Empty;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            string ls_response = string.Empty;
            string[] items;
            as_sign = "MerId|TermId|Payls|TraceNo";
            items = as_sign.Split('|');
            foreach (string item in items)
            {
                sb.Append(rq.GetString(item)).Append("|");
            }
            // The field list always has four entries, so there is always a trailing "|" to remove.
            sb.Length--;
            ls_response = this.RSASign(sb.ToString(), as_apb_nonce, "RSA", @"");
            return ls_response;
        }
    }
}
