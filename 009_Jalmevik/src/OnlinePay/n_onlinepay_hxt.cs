/*
 * Builds, signs and posts payment requests for card and QR-code transactions, then turns the reply
 * into the status fields the caller reads. OnlinePay does all the work: it fills defaults into the
 * incoming dictionary, picks an endpoint and an allowed field list from the operation name, and
 * trims the request to those fields. It then signs the request with a method loaded by reflection
 * from SMx.dll, posts it as JSON and writes a log file for each request. The query and cancel
 * entry points only rewrite the operation name and order number before calling OnlinePay. The
 * reflection handles are cached in static fields that every instance shares.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Jalmevik.Forest;	
using g;
namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Overrides the n_onlinepay entry points. Connection settings come from the inherited
    /// sys_config and Options, not from the properties below.
    /// </summary>
    public class n_onlinepay_hxt : n_onlinepay
    {
        #region "-- properties --"

        /// <summary>
        /// Object created by whichever SMx loader ran last. Each loader replaces it with an
        /// instance of its own type. All three methods are looked up with the Static flag, so
        /// Invoke ignores this target.
        /// </summary>
        static object sobj;

        /// <summary>
        /// Reflection handles are cached after the first successful lookup. A null handle makes the
        /// next call load the assembly and search again.
        /// </summary>
        static System.Reflection.MethodInfo __make;
        static System.Reflection.MethodInfo __post;
        static System.Reflection.MethodInfo __Encrypt;
        static System.Reflection.MethodInfo __Decrypt;
        internal String appCode { get; set; }
        internal String branchId { get; set; }
        internal String PfxFile { get; set; }
        internal String AppSecret { get; set; }
        internal String Password { get; set; }
        internal String MchtNo { get; set; }
        internal String SubMerchantId { get; set; }
        internal String AreaInfo { get; set; }
        /// <summary>
        /// Used by OnlinePay as the first choice for the request subject.
        /// </summary>
        public String Subject { get; set; }


        #endregion

        #region "-- extern define --"

        private System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;
        #endregion

        #region "-- signature define --"

        /// <summary>
        /// Sets the interface and provider labels that the base class exposes.
        /// </summary>
        public n_onlinepay_hxt()
        {
            this.InterFaceType = "和信通";
            this.sProvider = "商通支付";
        }


        #endregion

        #region "-- function define --"

        /// <summary>
        /// Turns the operation name in "Func" (or "PayType") into one signed POST and returns the
        /// reply dictionary with retcode, code, order_status, trade_status, Message and amount
        /// fields filled in. The js dictionary is changed in place along the way.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            var retcode = "";
            var message = "";
            var code = "";
            var errtext = string.Empty;
            var msg_code = "";
            var msg_text = string.Empty;
            var method = "POST";
            var url = string.Empty;
            var req = string.Empty;
            var appid = string.Empty;
            var total_fee = string.Empty;
            var out_trade_no = string.Empty;
            var device_info = string.Empty;
            var org_out_trade_no = string.Empty;
            var nonce_str = string.Empty;
            var sign = string.Empty;
            var re_badandmac = string.Empty;
            var Timestamp = string.Empty;
            var Signature = string.Empty;

            var TerminalCode = string.Empty;
            var OrgCode = string.Empty;
            var SysTraceNo = string.Empty;
            var Sign = string.Empty;
            var paymentmode = string.Empty;
            var resultpath = string.Empty;
            var cur_paysum = string.Empty;
            var saleamountyuan = 0d;
            var newtrace = string.Empty;
            var sResult = string.Empty;
            var result2 = string.Empty;
            var input_content = string.Empty;
            var rq_cfg = new xdic();
            var data = new xdic();
            var attach = string.Empty;
            var trade_status = string.Empty;
            var payment = ForestJson.GetItem(js, "payment");
            var trans_corp = "";
            var rs_transcorp = "";
            var othername = string.Empty;
            var rtime = string.Empty;
            var saleamouts = string.Empty;
            var addressInfo = string.Empty;
            var subject = string.Empty;

            // The subject falls back from the Subject property to the Options entry, then to a
            // fixed text, and is written back into js.
            subject = (Subject == null ? string.Empty : Subject);
            if (subject == string.Empty && this.Options != null) subject = this.Options.GetString("WeiXin", "subject");
            if (subject == string.Empty) subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", subject);

            // Joins a hyphen-free GUID with the current ticks and keeps the first 32 characters.
            // Substring throws if the joined text is shorter than 32.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + System.DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // A missing or non-numeric SaleMoney falls back to sum_pay. This value is written back
            // as SaleMoney and reported as the amount in the result.
            var cur_pay = ForestJson.GetItem(js, "SaleMoney");
            if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay)) cur_pay = ForestJson.GetItem(js, "sum_pay");

            var order_sn = ForestJson.GetItem(js, "order_sn");
            // The length limit applies only to an order number supplied as order_sn. A billid
            // copied in as a substitute is not checked here.
            if (order_sn.Length > 20) throw new System.Exception("订单号长度超长!");
            if (order_sn == string.Empty)
            {
                order_sn = ForestJson.GetItem(js, "billid");
                js["order_sn"] = order_sn;
            }

            var pay_way = ForestJson.GetItem(js, "Func");
            if (pay_way == string.Empty) pay_way = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from the first non-empty value among total_fee, SaleMoney,
            // pay_total and Total.
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) js["cur_pay"] = js["SaleMoney"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) js["cur_pay"] = js["pay_total"];
                if (ForestJson.GetItem(js, "cur_pay") == string.Empty) js["cur_pay"] = js["Total"];
            }

            // Order numbers of a new payment shorter than 10 characters are replaced with a 20-character value made
            // of a time prefix and the current ticks. For example, 18 tick digits leave room for 2
            // leading characters of the "yyyyMMddHHmmssfff" timestamp.
            if (order_sn.Length < 10 && (pay_way == "createandpay" || pay_way == "cardpay"))
            {
                order_sn = System.DateTime.Now.Ticks.ToString();
                appid = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                order_sn = appid + order_sn;
                ForestJson.SetItem(js, "order_sn", order_sn);
            }

            // organ falls back to the Main/Organ option, and then to "0000" if that is empty too.
            var organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty)
            {
                organ = this.Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            var scanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            // A scan code whose first two characters are "xx" relabels the payment channel
            // reported in PayMent.
            if (scanPayNo != string.Empty)
            {
                switch (scanPayNo.Substring(0, 2))
                {
                    case "xx":
                        payment = "和信通";
                        break;
                }
            }
            xdic rsdic = new xdic();
            // Each operation sets the comma list of request fields it may send and the endpoint
            // suffix. An operation not listed leaves both empty.
            switch (pay_way)
            {
                case "createandpay":
                    // A sale must have a numeric, positive cur_pay, and that value is copied to
                    // Total.
                    var submitmoney = ForestJson.GetItem(js, "cur_pay");
                    if (submitmoney == string.Empty || !base_function.IsNumber(submitmoney))
                    {
                        throw new System.Exception("微支付不允许空刷！");
                    }
                    saleamountyuan = double.Parse(submitmoney);
                    if (saleamountyuan <= 0) throw new System.Exception("收银金额错误！");
                    submitmoney = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(submitmoney)) js["Total"] = submitmoney;
                    req = "merchant,store,serial,qrcode,amount,goodsDetail,remark";
                    url = "/pay/qrcode";
                    break;
                case "query":
                case "refresh":
                case "return_query":
                    req = "merchant,store,serial,platformSerial";
                    url = "/pay/query";
                    break;
                case "close":
                case "cancel":
                case "return":
                    req = "merchant,store,amount,serial,originalSerial,qrcode,remark";
                    url = "/pay/reverse";
                    break;
                case "getcardmoney":
                    req = "merchant,store,cardNo,password";
                    url = "/pay/cardBalance";
                    break;
                case "cardpay":
                    req = "merchant,store,serial,cardNo,password,amount,goodsDetail,remark";
                    url = "/pay/card";
                    break;
                case "cardreturn":
                case "cardclose":
                case "cardcancel":
                    req = "store,amount,serial,cardNo,password,originalSerial,remark";
                    url = "/pay/cardReverse";
                    break;

            }

            List<xdic> list_banks = null;

            // Each sales item becomes one goods entry with quantity 1 and a price in whole fen,
            // where the int cast truncates: 3.5 yuan becomes 350. Quotes in names become "#", and
            // "&" and "=" are removed. Any failure, such as an element that is not an xdic, is
            // swallowed, leaving list_banks null or partly built.
            try
            {
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    list_banks = new List<xdic>();
                    var banks = js["salesitems"] as object[];
                    foreach (xdic row in banks)
                    {
                        var total = new xdic();
                        total["goodsId"] = row.GetString("barcode");
                        total["goodsName"] = row.GetString("name") == string.Empty ? "无名" : row.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        total["quantity"] = 1;
                        total["price"] = (int)(row.GetDecimal("sum_sell") * 100);
                        total["unit"] = (row.GetString("unit") == "" ? "个" : row["unit"]);

                        list_banks.Add(total);
                    }
                }

            }
            catch { }

            // Copies the instance settings under the key names that the SMx signing method
            // receives.
            xdic sys_config = new xdic();
            sys_config["merchant"] = this.sys_config["PartnerID"];
            sys_config["store"] = this.sys_config["appid"];
            sys_config["sm3Key"] = this.sys_config["SecretKey"];
            sys_config["sm4PrivateKey"] = this.sys_config["private_key"];
            sys_config["url"] = this.sys_config.GetString("parm");

            // Every candidate field starts out empty. The fields that stay empty, or are not in
            // the operation's list, are removed before signing.
            var ctf = new g.xdic();
            ctf["merchant"] = sys_config["merchant"];
            ctf["store"] = "";
            ctf["serial"] = "";
            ctf["cardNo"] = "";
            ctf["password"] = "";
            ctf["amount"] = "";
            ctf["goodsDetail"] = "";
            ctf["remark"] = "";
            ctf["store"] = "";
            ctf["amount"] = "";
            ctf["serial"] = "";
            ctf["cardNo"] = "";
            ctf["password"] = "";
            ctf["originalSerial"] = "";
            ctf["remark"] = "";
            ctf["merchant"] = "";
            ctf["store"] = "";
            ctf["cardNo"] = "";
            ctf["password"] = "";
            ctf["merchant"] = "";
            ctf["store"] = "";
            ctf["serial"] = "";
            ctf["platformSerial"] = "";
            ctf["merchant"] = "";
            ctf["store"] = "";
            ctf["amount"] = "";
            ctf["serial"] = "";
            ctf["originalSerial"] = js["originalSerial"];
            ctf["qrcode"] = "";
            ctf["remark"] = "";

            ctf["merchant"] = sys_config["merchant"];
            // The store falls back to the organ code when no appid is configured.
            ctf["store"] = (sys_config.GetString("store") == string.Empty ? js["organ"] : sys_config["store"]);
            ctf["serial"] = js["order_sn"];
            ctf["qrcode"] = js["ScanPayNo"];
            // The amount is taken from "cur_pay", or else "sum_pay", in yuan and truncated to whole fen. For example
            // 12.349 becomes 1234, so any fraction of a fen is dropped rather than rounded.
            ctf["amount"] = System.Math.Truncate((ForestJson.GetItem(js, "cur_pay") == string.Empty ? js.GetDecimal("sum_pay") : js.GetDecimal("cur_pay")) * 100);
            ctf["goodsDetail"] = list_banks;
            ctf["remark"] = "";
            ctf["timestamp"] = xapi.timestamp();
            ctf["nonce"] = xapi.nonce();

            // The list is wrapped in commas and prefixed with nonce and timestamp, so only whole
            // field names match. For ",nonce,timestamp,merchant,store,serial,platformserial,", the
            // key "serial" matches ",serial," and is never matched by accident inside
            // "platformserial".
            req = ",nonce,timestamp," + req.ToLower() + ",";
            // The keys are copied to a list so entries can be removed while the loop runs.
            // goodsDetail survives whenever the list exists, because its ToString is never empty.
            var keys = ctf.Keys.ToList();
            foreach (var k in keys)
            {
                if (ctf[k] == null || ctf[k].ToString() == string.Empty)
                {
                    ctf.Remove(k);
                    continue;
                }
                if (!req.Contains("," + k.ToLower() + ","))
                {
                    ctf.Remove(k);
                    continue;
                }
            }
            xdic rq_data = null;
            var result = string.Empty;
            var logfile = string.Empty;
            var dnsError = false;
            try
            {
                // The signature covers the trimmed fields only and is added after signing, so it
                // is not part of its own input.
                sign = GenerateSign(ctf, sys_config);
                ctf["sign"] = sign;

                if (sys_config.GetString("url") == string.Empty)
                {
                    url = "https://cashierapi.hexinpass.com/api" + url;
                }
                else
                {
                    url = sys_config.GetString("url") + url;
                }
                // Logs go in a folder for each day, in a file named from the order number and the
                // ticks.
                logfile = NoName.ApplicationPath + @"\ResultFiles\" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!System.IO.Directory.Exists(logfile)) System.IO.Directory.CreateDirectory(logfile);
                logfile += order_sn + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                input_content = g.xjson.to_string(ctf);
                result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, method, null, input_content, null, "application/json");
                rq_data = g.xjson.to_object(result) as g.xdic;
            }
            catch (System.Exception ex)
            {
                result = ex.Message + "\r\n" + ex.StackTrace;
                if (pay_way == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    rq_data = new xdic();
                    rq_data["code"] = "DNS Error!";
                    rq_data["err_msg"] = ex.Message.Replace("'", "");
                    dnsError = true;
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // Runs on success and failure alike, with passwords masked. If the log path was
                // never set, or the write fails, the error is ignored.
                try
                {
                    System.IO.File.WriteAllText(logfile, url + "\r\n\r\n" + MaskSecrets(js) + "\r\n\r\ndata:\r\n" + MaskSecrets(ctf) + "\r\n\r\nResult:\r\n" + result + "\r\n\r\n", System.Text.Encoding.Default);
                }
                catch { }

            }
            // A reply shorter than 10 characters raises a warning asking the operator to fetch the
            // result again.
            if (!dnsError)
            {
                ForestJson.SetItem(js, "SaleMoney", cur_pay);
                if (result == null || result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }
            msg_code = rq_data.GetString("code");
            msg_text = rq_data.GetString("msg");

            // Codes 905120, 900892 and 2051 map to ORDER_FAIL. Code "0" on a refund is taken as
            // REFUND_SUCCESS. All other codes read data.tradeStatus, and a missing status becomes
            // an empty string.
            switch (msg_code)
            {
                case "905120":
                case "900892":
                case "2051": // 签名验证失败: the platform refused the request
                    trade_status = "ORDER_FAIL";
                    break;
                case "0":
                    if (pay_way == "return")
                    {
                        trade_status = "REFUND_SUCCESS";
                    }
                    else
                    {
                        trade_status = xdic_ext.query(rq_data, "data.tradeStatus") as string ?? "";
                    }
                    break;
                default:
                    trade_status = xdic_ext.query(rq_data, "data.tradeStatus") as string ?? "";
                    break;
            }
            // REVOKED_ERROR counts as a success only when pay_time is longer than 6 characters.
            // Otherwise it is cleared and handled as a pending payment.
            if (trade_status.ToUpper() == "REVOKED_ERROR" && js.GetString("pay_time").Length <= 6) trade_status = "";
            switch (trade_status.ToUpper())
            {

                case "REVOKED_ERROR":
                    trade_status = "OK";
                    rq_data["code"] = "SUCCESS";
                    rq_data["Status"] = "00";
                    rq_data["order_status"] = "SUCCESS";
                    rq_data["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "USERPAYING":
                case "WAIT_BUYER_PAY":
                // A blank status is treated as still waiting. For a query, a parseable busdate at
                // least 3 minutes old turns the wait into FAIL: with busdate 10:00, a query at
                // 10:03 fails. The inner break leaves the switch before the waiting fields are
                // set.
                case "":
                    trade_status = "WAIT";
                    if (pay_way == "query")
                    {

                        rtime = ForestJson.GetItem(js, "busdate");
                        if (base_function.IsDateTime(rtime))
                        {
                            if (System.DateTime.Now >= System.DateTime.Parse(rtime).AddMinutes(3))
                            {
                                trade_status = "FAIL";
                                rq_data["code"] = "FAIL";
                                rq_data["order_status"] = "FAIL";
                                rq_data["trade_status"] = "TRADE_CLOSED";
                                break;
                            }
                        }
                    }
                    rq_data["code"] = "WAIT_BUYER_PAY";
                    rq_data["order_status"] = "TRADE_SUCCESS";
                    rq_data["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                case "SUCCESS":
                case "REFUND_SUCCESS":
                case "REFUND":
                case "TRADE_SUCCESS":
                case "TRADE_FINISHED":
                    //SUCCESS
                    trade_status = "OK";
                    rq_data["code"] = "SUCCESS";
                    rq_data["Status"] = "00";
                    rq_data["order_status"] = "SUCCESS";
                    rq_data["trade_status"] = "TRADE_SUCCESS";
                    rq_data["total_amount"] = cur_pay;
                    rq_data["SaleMoney"] = cur_pay;

                    break;
                case "CLOSED":
                case "REVOKED":
                case "TRADE_CLOSED":
                case "TRADE_REVOKED":
                    trade_status = "FAIL";
                    rq_data["code"] = "FAIL";
                    rq_data["order_status"] = "FAIL";
                    // This line overwrites the FAIL value set just above, so closed or revoked
                    // trades report ORDER_FAIL.
                    rq_data["order_status"] = "ORDER_FAIL";
                    rq_data["trade_status"] = "TRADE_CLOSED";
                    break;
                case "NOTFOUND":
                case "REFUND_FAIL":
                case "NOTPAY":
                case "PAYERROR":
                case "REVERSE":
                case "ORDER_FAIL":
                case "FAILURE":
                    trade_status = "ORDER_FAIL";
                    rq_data["code"] = "ORDER_FAIL";
                    rq_data["order_status"] = "ORDER_FAIL";
                    rq_data["trade_status"] = "ORDER_FAIL";
                    break;
                default:
                    trade_status = "FAIL";
                    rq_data["code"] = "FAIL";
                    rq_data["order_status"] = "FAIL";
                    // Here only a sale reports ORDER_FAIL; every other operation reports FAIL.
                    rq_data["order_status"] = (pay_way == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    rq_data["trade_status"] = "ORDER_FAIL";
                    break;
            }
            // These fields are set for every outcome and replace any amount set in the switch with
            // the local cur_pay.
            rq_data["retcode"] = trade_status;
            rq_data["SaleMoney"] = cur_pay;
            rq_data["total_amount"] = cur_pay;
            rq_data["Message"] = msg_text;
            rq_data["sub_msg"] = msg_text;
            rq_data["PayMent"] = payment;
            // A successful cancel is reported with Status "09".
            if (pay_way == "cancel")
            {
                if (trade_status == "OK")
                {
                    rq_data["Status"] = "09";
                    rq_data["Message"] = "订单已取消!";
                }
            }
            return rq_data;
        }

        /// <summary>
        /// Makes a one-level copy in which any key named "password", in any letter case, is
        /// replaced by asterisks. Nested values such as goodsDetail are copied unchanged.
        /// </summary>
        private static string MaskSecrets(g.xdic source)
        {
            var copy = new g.xdic();
            foreach (var k in source.Keys)
            {
                copy[k] = (k.ToLower() == "password" ? "******" : source[k]);
            }
            return g.xjson.to_string(copy);
        }

        /// <summary>
        /// Loads SMx.dll from the application folder and looks up the static GenerateSign on
        /// SMx.galletra on first use, then calls it with the request and settings. A non-string
        /// result comes back as null. A missing file or method throws.
        /// </summary>
        public string GenerateSign(g.xdic rq, g.xdic cfg)
        {
            var logfile = string.Empty;
            logfile = NoName.ApplicationPath + @"\SMx.dll";
            if (!System.IO.File.Exists(logfile)) throw new System.Exception("系统运行库文件不存在!");

            if (__make == null)
            {
                var dll = System.Reflection.Assembly.LoadFile(logfile);
                var method = dll.GetType("SMx.galletra");
                sobj = Activator.CreateInstance(method);
                __make = method.GetMethod("GenerateSign", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.InvokeMethod);

            }
            if (__make == null) throw new System.Exception("系统运行库加载失败!");
            return __make.Invoke(sobj, new object[] { rq, cfg }) as string;
        }
        /// <summary>
        /// Works like GenerateSign, but calls the static Encrypt on SMx.valmetro. This call also
        /// replaces the shared sobj.
        /// </summary>
        public string EncryptData(g.xdic request, g.xdic cfg)
        {
            var logfile = string.Empty;
            logfile = NoName.ApplicationPath + @"\SMx.dll";
            if (!System.IO.File.Exists(logfile)) throw new System.Exception("系统运行库文件不存在!");

            if (__Encrypt == null)
            {
                var dll = System.Reflection.Assembly.LoadFile(logfile);
                var method = dll.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(method);
                __Encrypt = method.GetMethod("Encrypt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.InvokeMethod);

            }
            if (__Encrypt == null) throw new System.Exception("系统运行库加载失败!");
            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }
        /// <summary>
        /// Same loading pattern as EncryptData, but resolves and calls the static Decrypt on
        /// SMx.valmetro.
        /// </summary>
        public string DecryptData(g.xdic request, g.xdic cfg)
        {
            var logfile = string.Empty;
            logfile = NoName.ApplicationPath + @"\SMx.dll";
            if (!System.IO.File.Exists(logfile)) throw new System.Exception("系统运行库文件不存在!");

            if (__Decrypt == null)
            {
                var dll = System.Reflection.Assembly.LoadFile(logfile);
                var method = dll.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(method);
                __Decrypt = method.GetMethod("Decrypt", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.InvokeMethod);

            }
            if (__Decrypt == null) throw new System.Exception("系统运行库加载失败!");
            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }

        /// <summary>
        /// Forces a status query, keeping "return_query" when the caller asked for it, and takes
        /// the order number from billid before running OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query" ? "return_query" : "query");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var jso = OnlinePay(js);

            return jso;
        }

        /// <summary>
        /// Runs OnlinePay as a cancel for the order in billid. A successful cancel comes back with
        /// Status "09".
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var jso = OnlinePay(js);
            return jso;
        }

        /// <summary>
        /// Formats an exception as "FAIL", a newline, then "Status:01,Message:" followed by the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string rtn = string.Empty;
            rtn = "FAIL\n";
            rtn += "Status:01,Message:" + ex.Message;

            return rtn;
        }
        #endregion

        /// <summary>
        /// Hands the raw input to the inherited DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
