/*
 * Builds, signs and posts scanned-code payment, query and cancel requests to a bank payment
 * gateway, then turns the gateway's JSON reply into one common status dictionary. OnlinePay fills
 * missing fields in the caller's js dictionary (subject, amount, order number, organ) and takes
 * credentials from sys_config or the instance properties. It picks a transaction code and a field
 * whitelist for the action, signs the parameters with GenerateSign (MD5, then DES, then Base64),
 * posts them and writes a dated log file. Finally it maps RESULT onto code, order_status and
 * trade_status. GetOnlinePayResult and OnlinePayCancel only preset Func and order_sn before
 * calling OnlinePay. Each subclass copies its own static __config into sys_config when
 * constructed, so that static must be set before instances are created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Jalmevik.Forest;
using g;
using System.Reflection;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Credentials come from the instance properties only while sys_config is null; otherwise
    /// sys_config keys PartnerID, Public_KEY, AppID and AgentID supply MERCHANTID, AppSecret,
    /// BRANCHID and POSID.
    /// </summary>
    public class n_onlinepay_ccb : n_onlinepay
    {
        //商品名称 0 不允许空
        public string Subject { get; set; }
        //商户号15位 0 不允许空
        public string MERCHANTID { get; set; }
        //省分代码9位 1 不允许空、null
        public string BRANCHID { get; set; }
        //商户柜台代码，9 位 1 不允许空、null
        public string POSID { get; set; }
        //终端代码1 8位 1 不允许空、null
        public string TERMNO1 { get; set; }
        //终端代码2 8 位
        public string TERMNO2 { get; set; }
        /// <summary>
        /// Becomes the DES key source in the dictionary overload of GenerateSign, which keeps at
        /// most 8 characters of it.
        /// </summary>
        internal string AppSecret { get; set; }
        /// <summary>
        /// Appended to the parameter string before MD5 hashing; when null or empty, a fixed literal
        /// is appended instead.
        /// </summary>
        internal string MD5Key { get; set; }

        /// <summary>
        /// Shared by every instance and subclass: created once from the external DLL on the first
        /// call to the string overload of GenerateSign and kept for the life of the process.
        /// </summary>
        static object sobj;
        static MethodInfo __make;

        public n_onlinepay_ccb()
        {
            // Label identifying this gateway to the n_onlinepay base.
            InterFaceType = "建行支付";
        }

        /// <summary>
        /// js :order_sn
        ///     付款 = createandpay
        ///     查询 = query
        ///     冲正 = cancel
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string url = string.Empty, http_method = "POST", returnValue = string.Empty, jgCode = string.Empty, sign = string.Empty, paystring = string.Empty, errmsg = string.Empty;
            string appid = string.Empty, secret = string.Empty, stime = string.Empty, subject = string.Empty, order_sn = string.Empty, transaction_id = string.Empty, actType = string.Empty, isOk = string.Empty, err_msg = string.Empty;
            string mch_id = string.Empty, method = string.Empty, odr_state = string.Empty, pay_cost = string.Empty, OrderNo = string.Empty, orderReq = string.Empty;
            string reqSign = string.Empty, rsasj = string.Empty, Query = string.Empty, passWord = string.Empty, reqSign1 = string.Empty, buyerId = string.Empty, refundAmount = string.Empty;
            double cur_pay_c = 0;
            string Total = string.Empty, rctcde = string.Empty;
            string organ = string.Empty;
            // Starting wallet label from "payment"; a recognised ScanPayNo prefix below overwrites
            // it, and the final value is returned as PayMent.
            string PayType = ForestJson.GetItem(js, "payment");
            string ScanPayNo = string.Empty;
            string ResultFilesDir = string.Empty;
            SortedDictionary<string, object> prt = new SortedDictionary<string, object>();
            xdic rs = new xdic();
            string originRqqq = string.Empty;

            //重点，输入、输出数据均先保存！！！
            StringBuilder outstring = new StringBuilder();
            StringBuilder inputString1 = new StringBuilder();
            xdic rqd = new xdic();
            // Start time written to the log file in the finally block.
            DateTime dt1 = DateTime.Now;

            // Subject falls back in order: the Subject property, then Options section WeiXin key
            // subject, then a fixed default text; the result is sent as PROINFO.
            subject = this.Subject == null ? string.Empty : this.Subject;
            if (subject == string.Empty && this.Options != null) subject = this.Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            // Total is echoed into the result's total_amount and SaleMoney; sum_pay is used when
            // SaleMoney is empty or not numeric.
            Total = ForestJson.GetItem(js, "SaleMoney");
            if (Total == string.Empty || !base_function.IsNumber(Total)) Total = ForestJson.GetItem(js, "sum_pay");

            order_sn = ForestJson.GetItem(js, "order_sn");
            // Any order_sn longer than 20 characters is rejected before a request is built.
            if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                // Written back because prt reads ORDERID from js, not from the local variable.
                js["order_sn"] = order_sn;
            }
            // GetOnlinePayResult and OnlinePayCancel set both Func and PayType, so either key
            // selects the action.
            actType = ForestJson.GetItem(js, "Func");
            if (actType == string.Empty) actType = ForestJson.GetItem(js, "PayType");

            //cur_pay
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
            // 防止生成中文，使用全 19 位
            if (order_sn.Length < 10 && actType == "createandpay")
            {
                order_sn = DateTime.Now.Ticks.ToString();
                stime = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = stime + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }
            // Organ falls back to Options section Main key Organ, and then to "0000" in js when
            // that is empty too.
            organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty)
            {
                organ = this.Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            // The first two characters of the scanned code choose the wallet label and, for some
            // prefixes, QRCODETYPE. Prefixes without a QRCODETYPE leave it unset, so it is left
            // out of the signature and the body. A one-character code makes Substring throw.
            ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ScanPayNo != string.Empty)
            {
                //微信识别码是10至15开头(期间号段)，支付宝指纹码为 25-30
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        PayType = "支付宝";
                        prt["QRCODETYPE"] = "3";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        PayType = "微信";
                        prt["QRCODETYPE"] = "2";
                        break;
                    case "51":
                        PayType = "翼支付";
                        break;
                    case "62":
                        PayType = "银联云闪付";
                        prt["QRCODETYPE"] = "4";
                        break;
                    case "01": //不确定的
                        PayType = "数币";
                        break;
                    case "xx"://不确定的
                        PayType = "百度";//百度钱包(收银宝ios app)
                        prt["QRCODETYPE"] = "3";
                        break;
                }
            }
            // Only the instance-property path checks the values; on this path a missing
            // MERCHANTID, AppSecret or BRANCHID stops the payment with a ServerWarningException.
            if (this.sys_config == null)
            {
                if (this.MERCHANTID == null || this.MERCHANTID == string.Empty) throw new ServerWarningException("未能获取MERCHANTID，不能完成支付！");
                if (this.AppSecret == null || this.AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
                if (this.BRANCHID == null || this.BRANCHID == string.Empty) throw new ServerWarningException("未正确配置BRANCHID，不能完成支付！");
                rqd["MERCHANTID"] = this.MERCHANTID;
                rqd["AppSecret"] = this.AppSecret;
                rqd["BRANCHID"] = this.BRANCHID;
                rqd["POSID"] = this.POSID;
                rqd["TERMNO1"] = this.TERMNO1;
                rqd["TERMNO2"] = this.TERMNO2;
            }
            else
            {
                rqd["MERCHANTID"] = this.sys_config["PartnerID"];
                rqd["AppSecret"] = this.sys_config["Public_KEY"];
                rqd["BRANCHID"] = this.sys_config["AppID"];
                rqd["POSID"] = this.sys_config["AgentID"];
            }
            // A query whose busdate is more than 2 minutes old becomes "refresh". It sends the
            // same PAY102 request, but the HTML fallback and the "order not found" mapping below
            // apply only to "query".
            if (actType == "query" && js.GetDateTime("busdate") < DateTime.Now.AddMinutes(-2))
            {
                actType = "refresh";
            }
            switch (actType)
            {
                case "createandpay":
                    pay_cost = ForestJson.GetItem(js, "cur_pay");
                    // Rejects a missing, non-numeric, zero or negative amount before anything is
                    // sent.
                    if (pay_cost == string.Empty || !base_function.IsNumber(pay_cost))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    cur_pay_c = double.Parse(pay_cost);
                    if (cur_pay_c <= 0) throw new Exception("收银金额错误！");
                    pay_cost = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(pay_cost)) js["Total"] = pay_cost;

                    url = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODE,AMOUNT,PROINFO,REMARK1,REMARK2,FZINFO1,FZINFO2";
                    prt["TXCODE"] = "PAY100";
                    break;
                case "queryxxx":
                    url = "MERFLAG,MERCHANTID,POSID,TERMNO1,TERMNO2,BRANCHID,ORDERID,QRYTIME,QRCODETYPE,TXCODE,REMARK1,REMARK2";
                    prt["TXCODE"] = "PAY101";
                    break;
                case "query":
                case "refresh":
                    url = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODETYPE";
                    prt["TXCODE"] = "PAY102";
                    break;
                case "cancel":
                    url = "MERFLAG,MERCHANTID,POSID,BRANCHID,GROUPMCH,ccbParam,TXCODE,MERFLAG,TERMNO1,TERMNO2,ORDERID,QRCODETYPE";
                    prt["TXCODE"] = "PAY103";
                    break;
            }
            // prt is a SortedDictionary, so signing and body building walk the keys in the same
            // sorted order; null or empty values are skipped in both.
            prt["MERFLAG"] = "2";//商户标识符,“1”表示委托商户（接入大商户或中间 机构：大商户、分润商户或服务商） “2”表示特约商户（一级商户） “3”表示二级商户
            prt["MERCHANTID"] = rqd["MERCHANTID"];//客户端传入
            prt["POSID"] = rqd["POSID"];
            prt["BRANCHID"] = rqd["BRANCHID"];
            prt["GROUPMCH"] = "";
            prt["MERFLAG"] = "1";//商户标识符,“1”表示委托商户（接入大商户或中间 机构：大商户、分润商户或服务商） “2”表示特约商户（一级商户） “3”表示二级商户
            prt["TERMNO1"] = rqd["TERMNO1"];
            prt["TERMNO2"] = rqd["TERMNO2"];
            prt["QRYTIME"] = 1;
            prt["ORDERID"] = js["order_sn"];
            prt["QRCODE"] = js["ScanPayNo"];
            // Amount rounded to 2 decimals, e.g. 12.345 becomes 12.34 under the default banker's
            // rounding.
            prt["AMOUNT"] = Math.Round(js.GetDecimal("cur_pay"), 2);
            prt["PROINFO"] = subject;
            prt["REMARK1"] = "";
            prt["REMARK2"] = "";
            prt["FZINFO1"] = "";
            prt["FZINFO2"] = "";
            // Empty at signing time, so the signature leaves ccbParam out; the signed result is
            // stored in it afterwards.
            prt["ccbParam"] = "";

            url = "," + url.ToLower() + ",ccbParam,".ToLower();
            sign = GenerateSign(prt, rqd.GetString("AppSecret"));
            prt["ccbParam"] = sign;
            string payUrl = "https://ibsbjstar.ccb.com.cn/CCBIS/B2CMainPlat_00_BEPAY";
            outstring = new StringBuilder();
            foreach (KeyValuePair<string, object> prti in prt)
            {
                // Only whitelisted, non-empty entries go into the URL-encoded body, joined by "&";
                // the trailing "&" is removed below.
                if (url.IndexOf("," + prti.Key.ToLower() + ",") < 0) continue;
                if (prti.Value == null) continue;
                if (prti.Value.ToString() == string.Empty) continue;
                outstring.Append(prti.Key).Append("=").Append(n_httpobject.urlencode(prti.Value.ToString())).Append("&");
            }
            if (outstring.Length > 0) outstring.Length--;
            paystring = outstring.ToString();
            string rs_tmp = string.Empty;
            xdic xdic = null;
            bool isErrorResult = false;
            try
            {
                // The reply is expected to be JSON; a reply under 10 characters is thrown inside
                // the try, so it reaches the catch like a transport error.
                returnValue = n_httpobject.GetWebMethodResult(payUrl, http_method, null, paystring);
                ResultFilesDir = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (returnValue == null || returnValue.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

                // Line breaks and tabs are removed before parsing; rs_tmp is also logged as
                // Result1.
                rs_tmp = returnValue == null ? string.Empty : returnValue.Replace("\r\n", "").Replace("\t", "").Replace("\n", "");//返回结果
                xdic = xjson.to_object(rs_tmp) as xdic;
            }
            catch (Exception ex)
            {
                // A DNS failure during payment becomes a synthetic result with no RESULT key, so
                // the mapping below treats it as the empty case and reports failure instead of
                // throwing.
                if (actType == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    //DNS解析失败要开启对应分项重试!
                    returnValue = ex.Message;
                    xdic = new xdic();
                    xdic["code"] = "DNS Error!";
                    xdic["err_msg"] = ex.Message.Replace("'", "");
                    isErrorResult = true;
                }
                else if (actType == "query" && returnValue.IndexOf("!DOCTYPE") >= 0)
                {
                    returnValue = returnValue + Environment.NewLine + ex.Message;
                    xdic = new xdic();
                    xdic["RESULT"] = js.GetDateTime("busdate") < DateTime.Now.AddSeconds(-30) ? "N" : "Q";
                    xdic["ERRMSG"] = "建行老毛病HTML";
                    isErrorResult = true;
                }
                else
                {
                    // Other errors are rethrown, with the message appended first so the log file
                    // records it.
                    returnValue = returnValue + Environment.NewLine + ex.Message;
                    throw;
                }
            }
            finally
            {
                // The log (input, parameters, body, raw and cleaned reply, start and end times) is
                // written even when an exception is propagating; errors while writing it are
                // swallowed so they never replace the payment result. Each file name adds the tick
                // count so repeated calls do not overwrite each other.
                try
                {
                    if (!Directory.Exists(ResultFilesDir)) Directory.CreateDirectory(ResultFilesDir);
                    ResultFilesDir = ResultFilesDir + order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                    File.WriteAllText(ResultFilesDir, xjson.to_string(js)
                        + Environment.NewLine + Environment.NewLine + "Start:" + dt1.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + Environment.NewLine + Environment.NewLine + "Data:" + Environment.NewLine + xjson.to_string(prt)
                        + Environment.NewLine + Environment.NewLine + "Req:" + Environment.NewLine + paystring
                        + Environment.NewLine + Environment.NewLine + "Result:" + Environment.NewLine + returnValue
                        + Environment.NewLine + Environment.NewLine + "Result1:" + Environment.NewLine + rs_tmp
                        + Environment.NewLine + Environment.NewLine + "End:" + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                                        Encoding.Default);
                }
                catch { }
            }

            // SaleMoney is reset to Total only when the result came from the gateway, not from the
            // catch branches.
            if (!isErrorResult) ForestJson.SetItem(js, "SaleMoney", Total);

            #region // 处理 返回 run_query
            // Status stays "01" unless RESULT is Y ("00") or a cancel succeeds ("09").
            xdic["Status"] = "01";
            rsasj = xdic.GetString("RESULT").ToUpper();
            err_msg = xdic.GetString("ERRMSG");
            switch (rsasj)
            {
                // Q and U mean still pending. For query or refresh, a parseable busdate at least 3
                // minutes old turns this into ORDER_FAIL, and the break skips the waiting fields.
                // Example: busdate 10:00 checked at 10:03:05 gives ORDER_FAIL.
                case "Q"://发往建行待完成 
                case "U":
                    rsasj = "WAIT";
                    if (actType == "query" || actType == "refresh")
                    {
                        transaction_id = js.GetString("busdate");
                        if (base_function.IsDateTime(transaction_id))
                        {
                            if (DateTime.Now >= DateTime.Parse(transaction_id).AddMinutes(3))
                            {
                                rsasj = "ORDER_FAIL";
                                xdic["code"] = "ORDER_FAIL";
                                xdic["order_status"] = "ORDER_FAIL";
                                xdic["trade_status"] = "ORDER_FAIL";
                                xdic["result_message"] = "订单支付超时失败！";
                                break;
                            }
                        }
                    }
                    xdic["result_message"] = "正在等待用户输入密码！";
                    xdic["code"] = "WAIT_BUYER_PAY";
                    xdic["order_status"] = "TRADE_SUCCESS";
                    xdic["trade_status"] = "WAIT_BUYER_PAY";

                    break;
                case "Y"://支付成功
                    rsasj = "OK"; // 返回状态请参考状态定义!
                    xdic["code"] = "SUCCESS";
                    xdic["Status"] = "00";
                    xdic["order_status"] = "SUCCESS";
                    xdic["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "N"://支付被拒绝  
                    rsasj = "ORDER_FAIL";
                    xdic["code"] = "ORDER_FAIL";
                    xdic["order_status"] = "ORDER_FAIL";
                    xdic["trade_status"] = "ORDER_FAIL";
                    break;
                // An empty RESULT is ORDER_FAIL only for a query whose ERRMSG says the order was
                // not found. Otherwise it is FAIL, and order_status is overwritten to ORDER_FAIL
                // for createandpay.
                case "":
                    if (actType == "query" &&
                        err_msg.IndexOf("未查询到该订单") >= 0)//限query
                    {
                        rsasj = "ORDER_FAIL";
                        xdic["code"] = "ORDER_FAIL";
                        xdic["order_status"] = "ORDER_FAIL";
                        xdic["trade_status"] = "ORDER_FAIL";
                    }
                    else
                    {
                        rsasj = "FAIL";
                        xdic["code"] = "FAIL";
                        xdic["order_status"] = "FAIL";
                        xdic["order_status"] = actType == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        xdic["trade_status"] = "ORDER_FAIL";
                    }
                    break;
                default:
                    rsasj = "FAIL";
                    xdic["code"] = "FAIL";
                    xdic["order_status"] = "FAIL";
                    xdic["order_status"] = actType == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    xdic["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // These fields are set for every outcome, so callers always get the amount, wallet
            // label and mapped retcode.
            xdic["total_amount"] = Total;
            xdic["SaleMoney"] = Total;
            xdic["retcode"] = rsasj;
            xdic["Message"] = xdic["ERRMSG"];
            xdic["sub_msg"] = err_msg;
            xdic["PayMent"] = PayType;
            #endregion
            // A cancel that comes back Y is reported as Status "09" with a cancelled message.
            if (actType == "cancel")
            {
                if (rsasj == "OK")
                {
                    xdic["Status"] = "09";// 09-已经取消订单
                    xdic["Message"] = "订单已取消!";
                }
            }
            return xdic;
        }

        /// <summary>
        /// Query entry point: keeps Func "return_query" if given, otherwise sets "query", and
        /// overwrites order_sn with billid before delegating to OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            //return_ OnOnlinePay（同timeout_ OnOnlinePay，Query）
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var rs = OnlinePay(js);
            return rs;
        }

        /// <summary>
        /// Cancel entry point: sets both Func and PayType to "cancel" and copies billid into
        /// order_sn, so OnlinePay sends PAY103.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            //OnOnlinePayCancel
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var rs = OnlinePay(js);
            return rs;
        }

        /// <summary>
        /// Error text is "FAIL", a newline, then "Status:01,Message:" followed by the exception
        /// message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string returnstring = string.Empty;
            //返回错误值
            returnstring = "FAIL\n";
            //返回错误描述
            returnstring += "Status:01,Message:" + ex.Message;

            return returnstring;
        }


        /// <summary>
        /// Hands the raw input to the base class's DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {


            return DllExecuteOnlinePay(ls_input);
        }

        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            string Returns = string.Empty;
            string ls_apb_nonce = as_apb_nonce.Length > 8 ? as_apb_nonce.Substring(0, 8) : as_apb_nonce;
            byte[] ls_temp = this.DESEncrypt("utf-16BE", ls_str, "ISO-8859-1", ls_apb_nonce);

            string dllname = NoName.ApplicationPath + "\\CCB_B2CPay_Util.dll";
            if (!File.Exists(dllname)) throw new Exception("系统运行库文件不存在!");
            if (sobj == null)
            {
                Assembly asmb = Assembly.LoadFile(dllname);
                Type mytype = asmb.GetType("CCB_B2CPay_Util.CCBPayUtil");

                sobj = Activator.CreateInstance(mytype);
                __make = mytype.GetMethod("makeCCBParam");
            }
            if (sobj == null || __make==null)throw new Exception("系统运行库加载失败!");

            return __make.Invoke(sobj, new object[] { ls_str, as_apb_nonce }) as string;
        }

        public string GenerateSign(SortedDictionary<string, object> rs, string pubkey)
        {
            string returnstring = string.Empty;
            StringBuilder stringBuilder = new StringBuilder();
            string tosigns = string.Empty;
            returnstring = string.IsNullOrEmpty(this.MD5Key) ? "YOUR_MD5_KEY" : this.MD5Key;

            foreach (KeyValuePair<string, object> prt in rs)
            {
                if (prt.Value == null) continue;
                if (prt.Value.ToString() == string.Empty) continue;
                stringBuilder.Append(prt.Key + "=" + prt.Value.ToString()).Append("&");
            }
            stringBuilder.Length--;
            tosigns = stringBuilder.ToString(); 
            string sign = xapi.md5(tosigns+ returnstring);

            // Key slicing: 30 or more characters keep the last 30 and then the first 8 of those,
            // so a 40-character key uses characters 10 to 17. 8 to 29 characters keep the first 8,
            // and shorter keys are used whole.
            if (pubkey.Length >= 30)
            {
                pubkey = pubkey.Substring(pubkey.Length - 30);
            }
            if (pubkey.Length >= 8)
            {
                pubkey = pubkey.Substring(0, 8);
            }
            string temp2 = tosigns + "&SIGN=" + sign;
            string key= pubkey.Length > 8 ? pubkey.Substring(0, 8) : pubkey;

            byte[] ls_temp = this.DESEncrypt("utf-16BE", temp2, "ISO-8859-1", key);
            string ls_temp64 = System.Convert.ToBase64String(ls_temp);
            ls_temp64 = ls_temp64.Replace("+", ",");
            return (n_httpobject.urlencode(ls_temp64));
        }
    }

    /// <summary>
    /// Each numbered subclass has its own static __config, so up to four gateway configurations can
    /// coexist; the constructor copies it, and a null config falls back to the instance properties.
    /// </summary>
    public class n_onlinepay_ccb1 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }

        public n_onlinepay_ccb1()
        {
            sys_config = __config;
        }
    }

    public class n_onlinepay_ccb2 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }

        public n_onlinepay_ccb2()
        {
            sys_config = __config;
        }
    }

    public class n_onlinepay_ccb3 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }

        public n_onlinepay_ccb3()
        {
            sys_config = __config;
        }
    }
    public class n_onlinepay_ccb4 : n_onlinepay_ccb
    {
        internal static xdic __config { get; set; }

        public n_onlinepay_ccb4()
        {
            sys_config = __config;
        }
    }
}
