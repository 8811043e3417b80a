/*
 * Implements one online payment provider. OnlinePay takes a request dictionary and fills in
 * defaults. It picks an endpoint path and a field whitelist from the Func value, then signs the
 * pruned request with RSA SHA-256 over sorted key=value pairs. It posts the request as JSON and
 * maps the reply onto shared status fields such as retcode, Status and trade_status.
 * GetOnlinePayResult and OnlinePayCancel only set Func and order_sn and then call OnlinePay.
 * GenerateSign keeps the decoded private key in privateKey1 after its first call, so one instance
 * signs with that key for its whole lifetime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
/* Forst */
using Jalmevik.Forest;
using System.Security.Cryptography;
using System.IO;
using Jalmevik.Net;
using System.Web;
using g;
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Payment provider whose operations are chosen by the Func entry of the request dictionary.
    /// The merchant properties below are sent only when sys_config is null; otherwise the values
    /// come from sys_config keys.
    /// </summary>
    public class n_onlinepay_bmp : n_onlinepay
    {
        /// <summary>
        /// Besides being a fallback request field, mch_id must be non-empty for every Func except
        /// shoplist, even when sys_config supplies the value actually sent.
        /// </summary>
        internal string mch_id { get; set; }
        internal string mch_emp_id { get; set; }
        internal string terminal_id { get; set; }
        /// <summary>
        /// Holds the private key text handed to GenerateSign when sys_config is null.
        /// </summary>
        internal string AppSecret { get; set; }
        private string AddressInfo_ { get; set; }
        internal string AddressInfo
        {
            get
            {
                return AddressInfo_;
            }
            set
            {
                if (value?.IndexOf(",") > 0) {
                    var s = value.Split(',');
                }
                AddressInfo_ = value;
            }
        }
        /// <summary>
        /// Static, so one value is shared by every instance. It is the first source tried for the
        /// request body text.
        /// </summary>
        public static string Subject { get; set; }

        public string url { get; set; }
        /// <summary>
        /// Cache filled by GenerateSign on first use. After that, the key argument of later calls
        /// is ignored.
        /// </summary>
        private RSACryptoServiceProvider privateKey1=null;

        public n_onlinepay_bmp()
            : base()
        {
            InterFaceType = "农业银行";
        }

        /// <summary>
        /// Normalises js in place, so the caller sees the added entries. It then builds one request
        /// holding the fields of every operation and keeps only those named in the chosen
        /// whitelist. After signing and posting, it returns the parsed reply with status fields
        /// added.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string billid = string.Empty, pay_result = string.Empty,
                return_msg = string.Empty,
                ls_url = string.Empty,
                Method = "POST",
                ScanPayNo = string.Empty,
                ls_body = string.Empty, ls_key = string.Empty, ls_errtext = string.Empty,
                PayType = ForestJson.GetItem(js, "payment"),
                sendMsg = string.Empty, FuncPath = string.Empty, CurDir = string.Empty,
                funcName = string.Empty, PayUrl = string.Empty, WxCompany = string.Empty,
                SumMoney = string.Empty, retcode = string.Empty, Inauth_code = string.Empty,
                nonce_str = string.Empty, cur_pay = string.Empty, Func = String.Empty, sum_pay = string.Empty,
                organ = string.Empty, Sc = string.Empty, abcAppId = string.Empty, ls_subject = string.Empty;
            double dSalesMoney = 0;
            xdic req = new xdic(), res = new xdic();
            xdic res2 = null;
            DateTime dt1 = DateTime.Now;

            // Subject fallback order: the static Subject, then the WeiXin/subject option, then a
            // fixed literal.
            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && this.Options != null)
                ls_subject = this.Options.GetString("WeiXin", "subject");

            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";

            if (string.IsNullOrEmpty(url))
                url = "https://pay.gateway.example/abcpay/gateway";

            ForestJson.SetItem(js, "subject", ls_subject);
            // This nonce only goes into js for the log. The request sends a separate value from
            // xapi.nonce().
            ForestJson.SetItem(js, "nonce_str",
                (base_function.GenerateGUID().Replace("-", "") +
                DateTime.Now.Ticks.ToString()).Substring(0, 32));
            SumMoney = ForestJson.GetItem(js, "SaleMoney");
            // SumMoney is kept so SaleMoney can be restored after the call, once a reply has been
            // received.
            if (SumMoney == string.Empty || !base_function.IsNumber(SumMoney))
                SumMoney = ForestJson.GetItem(js, "sum_pay");

            billid = ForestJson.GetItem(js, "order_sn");
            // Only the value read from order_sn is length-checked. A billid taken as the fallback
            // below skips this check.
            if (billid.Length>20)
            {
                throw new Exception( "订单号长度超长!"  );
            }

            if (billid==string.Empty)
            {
                billid = ForestJson.GetItem(js, "billid");
                js["order_sn"] = billid;
            }

            Func = ForestJson.GetItem(js, "Func");
            if (Func == string.Empty)
                Func = ForestJson.GetItem(js, "PayType");
            // The amount fallback order is total_fee, SaleMoney, pay_total, then Total. The first
            // non-empty value wins.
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
            
            // When paying, short or missing order numbers are replaced by a 20-character id. If
            // Ticks has 18 digits, the first 2 characters of the yyyyMMddHHmmssfff stamp are
            // prefixed to make 20. If Ticks ever had more than 20 digits, Substring would throw.
            if (billid.Length<10 && Func=="createandpay")
            {
                billid = DateTime.Now.Ticks.ToString();
                ls_body = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - (billid.Length));
                billid = ls_body + billid;
                ForestJson.SetItem(js, "order_sn", billid);
            }

            organ = ForestJson.GetItem(js, "organ");
            // An organ found in Options is written back into js, so it goes into the logged data.
            if (organ == string.Empty && this.Options != null) { 
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            // organ now holds the Options value too, so "0000" is used only when neither the
            // request nor Options gives an organ.
            if (organ==string.Empty)
                ForestJson.SetItem(js, "organ", "0000");

            ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayNo!=string.Empty)
            {
                // The first two characters of the scanned code pick the wallet label. Only some
                // prefixes also set pay_type (1, 2 or 3); the others leave pay_type unchanged. A
                // one-character code makes Substring throw.
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        PayType = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        PayType = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        PayType = "翼支付";
                        break;
                    case "62":
                        PayType = "银联云闪付";
                        break;
                    case "01":
                        PayType = "数币";
                        break;
                    case "xx":
                        PayType = "百度";
                        js["pay_type"] = "3";
                        break;
                    default:
                        break;
                }
            }

            if (Func.ToLower() != "shoplist")
            {
                if (this.mch_id == null || this.mch_id == string.Empty)
                    throw new ServerWarningException("未能获取AppID，不能完成支付！");
            }

            // Each Func sets the endpoint suffix and the comma list of fields to keep. Any other
            // Func leaves both empty, so every field is pruned and the bare url is used.
            switch (Func)
            {
                case "createandpay":
                    cur_pay = ForestJson.GetItem(js, "cur_pay");
                    // A payment needs a numeric amount above zero. Zero, a negative or a
                    // non-numeric value stops the call before anything is sent.
                    if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay))
                    {
                        throw new Exception( "微支付不允许空刷！" );
                    }
                    dSalesMoney = double.Parse(cur_pay);
                    if (dSalesMoney <= 0)
                        throw new Exception( "收银金额错误！" );

                    cur_pay = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(cur_pay))
                        js["Total"] = cur_pay;

                    ls_key = "mch_id,mch_emp_id,device_info,out_trade_no,total_fee,pay_active_time,body,remarks,auth_code,attach,cert_type,cert_no,cert_name,nonce_str,sub_appid,pos_ga,terminal_id,sign";
                    FuncPath = "/micropay";
                    break;
                // 撤消
                case "cancel":
                case "close":
                    ls_key = "mch_id,mch_emp_id,device_info,out_reverse_no,out_trade_no,nonce_str,sign";
                    FuncPath = "/reverse";
                    break;
                case "return":
                    ls_key = "mch_id,mch_emp_id,device_info,out_refund_no,transaction_id,refund_fee,attach,nonce_str,sign";
                    FuncPath = "/refund";
                    break;
                case "query":
                case "refresh":
                    ls_key = "mch_id,sub_mch_id,mch_emp_id,out_trade_no,trade_no,nonce_str,sign";
                    FuncPath = "/orderquery";
                    break;
                case "return_query":
                    ls_key = "mch_id,mch_emp_id,out_refund_no,nonce_str,sign";
                    FuncPath = "/refundquery";
                    break;
            }

            // These copy values under other names inside js. The request below reads ScanPayNo and
            // cur_pay directly, not these copies.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];
            js["merchant_refund_sn"] = js["order_sn"];
            js["goods_tag"] = "示例科技";
            js["limit"] = 100;

            sum_pay = js.GetDecimal("sum_pay").ToString("0.00");

            var sc = new xdic();
            string privateKey = string.Empty;
            // The sys_config key names differ from the request fields: PartnerID, appid, OpenID
            // and LogPass feed mch_id, mch_emp_id, terminal_id and pos_ga.
            if (this.sys_config == null)
            {
                sc["mch_id"] = this.mch_id;
                sc["mch_emp_id"] = this.mch_emp_id;
                sc["terminal_id"] = this.terminal_id;
                sc["AddressInfo"] = this.AddressInfo;
                privateKey = this.AppSecret;
            }
            else
            {
                sc["mch_id"] = sys_config.GetString("PartnerID");
                sc["mch_emp_id"] = sys_config.GetString("appid");
                sc["terminal_id"] = sys_config.GetString("OpenID");
                sc["AddressInfo"] = sys_config.GetString("LogPass");
                privateKey = sys_config.GetString("private_key");
            }

            req["mch_id"] = sc["mch_id"];
            req["channel_no"] = "";
            req["mch_emp_id"] = sc["mch_emp_id"];
            req["device_info"] = js["posid"];
            req["out_trade_no"] = billid;
            // Amount in cents, truncated by the cast. For example, 12.34 becomes "1234" and 12.345
            // becomes 1234.5, which truncates to "1234".
            req["total_fee"] = ((Int32)(js.GetDecimal("cur_pay") * 100)).ToString();
            req["pay_active_time"] = "2";
            req["body"] = ls_subject;
            req["remarks"] = "";
            req["auth_code"] = js["ScanPayNo"];
            req["attach"] = "";
            req["cert_type"] = "";
            req["cert_no"] = "";
            req["cert_name"] = "";
            req["nonce_str"] = global::g.xapi.nonce();
            req["sub_appid"] = "";
            req["pos_ga"] = sc["AddressInfo"];
            req["terminal_id"] = sc["terminal_id"];
            req["sign"] = "";
            //退款
            req["sub_mch_id"] = "";
            req["trade_no"] = "";
            req["out_refund_no"] = billid;
            req["transaction_id"] = js["ScanPayNo"];
            req["refund_fee"] = ((Int32)(js.GetDecimal("cur_pay") * 100)).ToString();
            // A refund sends no out_trade_no. The empty value is pruned, so the refund is
            // identified by transaction_id and out_refund_no.
            req["out_trade_no"] = Func == "return" ? "" : req["out_trade_no"];
            // A 17-digit timestamp plus a number from 100 to 998 (Next excludes 999) gives a
            // 20-character reverse number.
            req["out_reverse_no"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + new Random().Next(100, 999).ToString();

            // Wrapping the list and each key in commas makes the match whole-name. ",mch_id," does
            // not match inside ",sub_mch_id," because an underscore, not a comma, comes before
            // "mch_id".
            ls_key = "," + ls_key + ",";
            var rs = req.Keys.ToList();
            foreach (var r in rs)
            {
                // Empty values go too, including the blank sign placeholder. Removing a key twice
                // is harmless.
                if (req[r] == null || req.GetString(r) == string.Empty)
                    req.Remove(r);
                if (ls_key.IndexOf("," + r + ",") < 0)
                    req.Remove(r); //不需要的个性化参数
            }

            // GenerateSign removes sign from req before building the signed string, so the
            // signature does not cover itself. It is then stored back under sign.
            abcAppId = GenerateSign(req, privateKey);

            req["sign"] = abcAppId;

            xdic hr = null;

            try
            {
                // Logs go to one folder per day, with one file per call named from billid and the
                // current ticks.
                CurDir = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!Directory.Exists(CurDir))
                    Directory.CreateDirectory(CurDir);
                CurDir = CurDir + billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                dt1 = DateTime.Now;
                sendMsg = global::g.xjson.to_string(req);

                FuncPath = url + FuncPath;
                return_msg = n_httpobject.GetWebMethodResult(FuncPath, "POST", null, sendMsg, "", "application/json");
            }
            catch (Exception ex)
            {
                return_msg = ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException?.ToString();

                // Only a failed name lookup during createandpay becomes a reply. It has no
                // trade_state and its code is not SUCCESS, so it falls through to ORDER_FAIL
                // below. Every other exception leaves the method.
                if ( Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")) ) {
                    hr = new xdic();
                    hr["code"] = "DNS Error!";
                    hr["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    hr["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    req["RspCd"]= "FFFFFF";
                }
                else
                    throw ex;
            }
            finally
            {
                try
                {
                    // Logging runs whether the call succeeded or not, and any write error is
                    // swallowed so the payment result is not affected.
                    System.IO.File.WriteAllText(
                        CurDir,
                        FuncPath + Environment.NewLine + Environment.NewLine +
                        global::g.xjson.to_string(js) + Environment.NewLine + Environment.NewLine +
                        "请求数据:" + Environment.NewLine + global::g.xjson.to_string(req) + Environment.NewLine +
                        Environment.NewLine + "Start:" + dt1.ToString("yyyy-MM-dd HH:mm:ss.fff") + Environment.NewLine + Environment.NewLine +
                        sendMsg + Environment.NewLine + Environment.NewLine + return_msg + Environment.NewLine + Environment.NewLine + "End:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                        Encoding.Default
                        );
                }
                catch
                {
                }
            }

            if (hr == null)
            {
                ForestJson.SetItem(js, "SaleMoney", SumMoney);
                // A reply shorter than 10 characters is treated as no result, and the user is
                // asked to retry.
                if (return_msg == null || return_msg.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                hr = global::g.xjson.to_object(return_msg) as xdic;
            }

            hr["Status"] = "01";

            // Refunds are judged by code, and other operations by trade_state. For example, a
            // query with code SUCCESS and trade_state PROCESSING ends as WAIT.
            if (Func == "return")
            {
                retcode = hr.GetString("code").ToUpper();
            }
            else
            {
                retcode = hr.GetString("trade_state").ToUpper();
            }

            // For these operations a code other than SUCCESS overrides trade_state. Cancel, close
            // and refresh rely on trade_state alone.
            if ((Func == "createandpay" || Func == "return" || Func == "return_query" || Func == "query") && hr.GetString("code") != "SUCCESS")
                retcode = "FAIL";

            // Status stays "01" except on success, which sets "00". A successful cancel or close
            // then becomes "09" below.
            switch (retcode)
            {
                case "FAIL":
                    retcode = "ORDER_FAIL";
                    hr["code"] = "ORDER_FAIL";
                    hr["order_status"] = "ORDER_FAIL";
                    hr["trade_status"] = "ORDER_FAIL";
                    break;
                case "SUCCESS":
                    retcode = "OK";
                    hr["code"] = "SUCCESS";
                    hr["Status"] = "00";
                    hr["order_status"] = "SUCCESS";
                    hr["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "PROCESSING":
                    retcode = "WAIT";
                    hr["result_message"] = "正在等待用户输入密码！";
                    hr["rspMsg"] = "正在等待用户输入密码！";
                    hr["code"] = "WAIT_BUYER_PAY";
                    hr["order_status"] = "TRADE_SUCCESS";
                    hr["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                default:
                    retcode = "FAIL";
                    hr["code"] = "FAIL";
                    hr["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    hr["trade_status"] = "ORDER_FAIL";
                    break;
            }

            hr["retcode"] = retcode;
            return_msg = hr.GetString("message");
            hr["Message"] = return_msg;
            hr["sub_msg"] = return_msg;
            hr["PayMent"] = PayType;
            // Both fields report the formatted sum_pay, for example "25.00", not the amount just
            // charged.
            hr["SaleMoney"] = hr["total_amount"] = sum_pay;

            if (Func == "cancel" || Func =="close")
            {
                if (retcode == "OK")
                {
                    hr["Status"] = "09";
                    hr["Message"] = "订单已取消!";
                }
            }

            return hr;
        }

        /// <summary>
        /// Builds "k1=v1&amp;k2=v2" from the entries sorted by key, then signs its UTF-8 bytes with
        /// the cached RSA key using SHA-256 and returns the signature as Base64. Removing the
        /// trailing '&amp;' throws if the dictionary had no entries besides sign.
        /// </summary>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string orignStr = string.Empty;
            var sb = new StringBuilder();
            string signature = string.Empty;

            rq.Remove("sign");
            var li = rq.OrderBy(row => row.Key);

            foreach (var kv in li)
            {
                sb.Append(kv.Key + "=" + kv.Value.ToString() + "&");
            }
            sb.Length--;


            if (privateKey1 == null) {
                privateKey1 = DecodePemPrivateKey(pfxFile);
            }

            orignStr = sb.ToString();

            byte[] data = Encoding.UTF8.GetBytes(orignStr);
            byte[] signdata = privateKey1.SignData(data, "SHA256");
            String s = Convert.ToBase64String(signdata);
            string ls_signature = s;
            return ls_signature;
        }

        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // Keeps return_query when the caller already asked for it; any other Func becomes
            // query. order_sn is always replaced by billid.
            js["Func"] = js.GetString("Func")== "return_query"? "return_query": "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem( js,  "billid"));

            var hr = OnlinePay(js);

            return hr;
        }

        public override object OnlinePayCancel(xdic js)
        {
            // Cancel maps to the /reverse path, and the reverse number is generated fresh inside
            // OnlinePay.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn",  ForestJson.GetItem(js,  "billid"));
            var hr = OnlinePay(js);
            return hr;
        }

        /// <summary>
        /// Produces two lines, for example "FAIL\nStatus:01,Message:timeout" for an exception whose
        /// message is "timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_output = string.Empty;
            ls_output = "FAIL\n";
            ls_output += "Status:01,Message:" + ex.Message;
            return ls_output;
        }

        public override string ExecFunction(Object ls_input)
        {
            // Only forwards the input to DllExecuteOnlinePay and returns its string.
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
