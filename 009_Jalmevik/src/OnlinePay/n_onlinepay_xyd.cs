/*
 * Sends scan-to-pay, query and cancel requests to a card-acquiring HTTP endpoint, then turns each
 * reply into the status dictionary that the rest of the payment layer reads. OnlinePay does all
 * the work. It fills in missing fields in the incoming dictionary, builds a request holding only
 * the fields allowed for the chosen function, and gets a sign string from BuildRequest. It then
 * posts the JSON, writes the exchange to a dated log file and maps the reply codes onto common
 * status fields. GetOnlinePayResult and OnlinePayCancel only set the function name and order
 * number before calling OnlinePay.
 */
namespace Jalmevik.OnlinePay
{
	using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using g;
    using Jalmevik.Forest;

	public class n_onlinepay_xyd : n_onlinepay
	{
		/// <summary>
		/// Static fields, so every instance shares one loaded library type and one cached method;
		/// BuildRequest fills them on its first call.
		/// </summary>
		static object sobj;
		static MethodInfo __make, __Decrypt;

		internal string mchntCd { get; set; }
		internal string keyId { get; set; }
		internal string verificationCode { get; set; }
		internal string deviceId { get; set; }
		internal string deviceSn { get; set; }
		internal string staffId { get; set; }
		internal string url { get; set; }

		/// <summary>
		/// These key strings are only forwarded to BuildRequest, together with mchntCd as userId.
		/// </summary>
		internal string pub_key_str_x { get; set; }
		internal string pub_key_str_y { get; set; }
		internal string private_key { get; set; }

        /// <summary>
        /// Auto-properties start as null, so a new instance points at the default host until
        /// something sets url.
        /// </summary>
        public n_onlinepay_xyd()
        {
            if (string.IsNullOrEmpty(this.url))
                this.url = "https://iacs.bankgz.com";
        }

        /// <summary>
        /// The order of steps matters: the amount, bill id and function must be settled before the
        /// request fields are built. The fields must be filtered before signing, because the signed
        /// data dictionary is the same object that is posted.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string ps_url = string.Empty, rq_method = "POST", ls_req, billid, organ, Func, Subject = string.Empty;
            string ScanPayNo, payment = string.Empty, SaleMoney, cur_pay, ls_path = string.Empty, ticks, respCode, ls_sign, transStatus, istm = string.Empty;
            double total = 0;
            string text = string.Empty;
            xdic dic = null, temp = null;
            object[] goods = null;
            bool lb_dns_error = false;
            DateTime rq_starttime = DateTime.Now;
            string ls_message = string.Empty;
            // Subject starts empty, so this default always applies.
            if (Subject == string.Empty) Subject = "微信支付付款";
            Jalmevik.Forest.ForestJson.SetItem(js, "subject", Subject);

            // The nonce is written to js and later read back as ls_req.
            Jalmevik.Forest.ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            SaleMoney = Jalmevik.Forest.ForestJson.GetItem(js, (string)"SaleMoney");
            if (SaleMoney == string.Empty || !base_function.IsNumber(SaleMoney))
                SaleMoney = Jalmevik.Forest.ForestJson.GetItem(js, (string)"sum_pay");

            billid = (Jalmevik.Forest.ForestJson.GetItem(js, "order_sn"));
            // The length check runs before the fallback below, so an id taken from "billid" is not
            // checked here.
            if (billid.Length > 20) throw new Exception("订单号长度超长!");
            if (billid == string.Empty)
            {
                billid = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
               js["order_sn"] = billid;
            }

            ls_req = js.GetString("nonce_str");
            Func = Jalmevik.Forest.ForestJson.GetItem(js, (string)"Func");
            if (Func == string.Empty)
                Func = Jalmevik.Forest.ForestJson.GetItem(js, (string)"PayType");
            // Falls back through total_fee, SaleMoney, pay_total, Total and the amount read above,
            // stopping at the first that is not empty.
            if (js.GetDecimal("cur_pay") <= 0)
            {
                js["cur_pay"] = js["total_fee"];
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["SaleMoney"];
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["pay_total"];
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = js["Total"];
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                    js["cur_pay"] = SaleMoney;
            }
            // From here on, SaleMoney in js holds the chosen payment amount, and transAmount is
            // built from that value.
            js["SaleMoney"] = js.ContainsKey("cur_pay") ? js["cur_pay"] : SaleMoney;

            // When paying, ids shorter than 10 characters are replaced by a 20-character id: the
            // current tick count, prefixed by as many leading characters of the timestamp as fit.
            // With 18 tick digits that is "20" + ticks.
            if (billid.Length < 10 && Func == "createandpay")
            {
                ticks = System.DateTime.Now.Ticks.ToString();
                billid = System.DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ticks.Length);
                billid = billid + ticks;
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", billid);
            }

            organ = Jalmevik.Forest.ForestJson.GetItem(js, (string)"organ");
            if (organ == string.Empty && Options != null)
            {
                organ = Options.GetString("Main", "Organ");
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", organ);
            }
            if (organ == string.Empty)
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");

            // The first two characters of the scanned code pick the wallet. The switch expects at
            // least two characters.
            ScanPayNo = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");

            if (ScanPayNo != string.Empty)
            {
                switch (ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        payment = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "10": //微信支付
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        payment = "微支付";
                        js["bankType"] = "WX";
                        break;
                    case "91": //手Q支付
                        payment = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    // This prefix and "01" only set the display label; they send no bankType.
                    case "62": //银联云闪付
                        payment = "银联云闪付";
                        break;
                    case "01":
                        payment = "数币";
                        break;
                    case "JD":
                        payment = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "xx":
                        payment = "百度";
                        js["bankType"] = "3";
                        break;
                    default:
                        break;
                }
            }

            goods = js["salesitems"] as object[];
            if (goods != null)
            {
                // Each element must be an xdic, or the cast in the loop throws. Price is the unit
                // price rounded to cents: for example, sum_sell 10 with amount 3 gives 3.33.
                foreach (xdic _one in goods)
                {
                    _one["goods_id"] = _one["barcode"];
                    _one["goods_name"] = _one["name"];
                    _one["quantity"] = _one.GetDecimal("amount");
                    _one["price"] = Math.Round(_one.GetDecimal("sum_sell") / _one.GetDecimal("amount"), 2);
                }
            }
            xdic _dic = new xdic();
            // Func picks the transaction type and the comma list of fields kept in the request.
            // Any other value leaves ls_path empty, so the filter below drops every field,
            // transType included.
            switch (Func)
            {
                case "createandpay":
                    cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    if (cur_pay == string.Empty || !base_function.IsNumber(cur_pay))
                        throw new Exception("微支付不允许空刷！");
                    // cur_pay was checked as numeric just above, so the parse is expected to
                    // succeed; zero or negative amounts are rejected next.
                    total = Double.Parse(cur_pay);
                    if (total <= 0) throw new Exception("收银金额错误！");
                    cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(cur_pay))
                        js["Total"] = cur_pay;

                    ls_path = "version,apiFlag,transType,mchntCd,staffId,shopId,deviceId,traceNo,transAmount,authCode,remark";
                    ps_url = "/trade/qrcodePay";
                    _dic["transType"] = "1101";
                    break;
                case "query":
                    ls_path = "version,apiFlag,transType,mchntCd,traceNo";
                    ps_url = "/trade/qrcodePay";
                    _dic["transType"] = "1104";
                    break;
                case "cancel":
                    ls_path = "version,apiFlag,transType,traceNo,mchntCd,origTraceNo";
                    ps_url = "/trade/qrcodePay";
                    _dic["transType"] = "1105";
                    // A cancel gets its own trace number, built from the bill id plus the time.
                    // For example, bill A123 at 10:15:30.1234 gives traceNo A1231015301234, while
                    // origTraceNo stays A123.
                    istm = DateTime.Now.ToString("HHmmssffff");
                    break;
                default:
                    break;
            }
            _dic["version"] = "1.0.0";
            _dic["apiFlag"] = "1";
            _dic["mchntCd"] = mchntCd;
            // All fields are set here whatever the function; the filter below trims them.
            _dic["staffId"] = js["receid"];
            _dic["traceNo"] = (billid) + istm;
            // The amount is sent in cents and the int cast truncates: 12.345 becomes 1234.
            _dic["transAmount"] = (int)(js.GetDecimal("SaleMoney") * 100);
            _dic["authCode"] = js["ScanPayNo"];
            _dic["remark"] = Subject;
            _dic["origTraceNo"] = billid;

            // Wrapping the list and each key in commas makes the match whole-name only, so
            // "traceno" does not match inside "origtraceno". ToList takes a snapshot of the keys,
            // so removing entries does not change the collection being enumerated.
            ls_path = ("," + ls_path.ToLower() + ",");
            foreach (string str in (from key in _dic.Keys where ls_path.IndexOf("," + key.ToLower() + ",") < 0 select key).ToList())
                _dic.Remove(str);

            // The signing input carries the key strings and the same filtered data dictionary that
            // is posted.
            temp = new xdic("userId", mchntCd, "pub_key_str_x", pub_key_str_x, "pub_key_str_y", pub_key_str_y, "private_key", private_key, "data", _dic);
            ls_sign = BuildRequest(temp);


            dic = new xdic {
            { "sysId","003"},{ "mchntCd", mchntCd },{ "deviceId",deviceId} , { "data", _dic } ,{ "sign", ls_sign }
            };
            dic["sign"] = ls_sign;
            ps_url = url + ps_url;
            ls_message = string.Empty;
            try
			{
                // Each request's log goes into a per-day folder under ResultFiles in the
                // application path.
                ls_path = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
            rq_starttime = DateTime.Now;
            text = global::g.xjson.to_string(dic);
            ls_message = n_httpobject.GetWebMethodResult(ps_url, rq_method, null, text, null, "application/json");
            }
			catch(System.Exception e)
			{
                ls_message = e.Message + "\r\n\r\n" + e.StackTrace;
                // Only a name-resolution failure during createandpay becomes a built-in reply;
                // every other error, and the same error during query or cancel, propagates. The
                // finally block still writes the log either way.
                if (Func== "createandpay" && (e.Message.StartsWith("未能解析此远程名称") || e.Message.StartsWith("The remote name could not be resolve")))
                {
                    dic = new xdic();
                    dic["code"] = "DNS Error!";
                    dic["err_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    dic["sub_msg"] = "订单创建失败:" + e.Message.Replace("'", "");
                    lb_dns_error = true;
                }
                else
                throw e;
			}
            finally
            {
                // The file name is the bill id plus the current tick count. A failed write is
                // swallowed, so logging never changes the result.
                ls_path = ls_path + (billid) + "_" + System.DateTime.Now.Ticks.ToString() + ".txt";
                try
                {
                    System.IO.File.WriteAllText(ls_path, ps_url + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + rq_starttime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + text + "\r\n\r\n" + ls_message + "\r\n\r\nEnd:" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch { }
            }
            if (!lb_dns_error)
                dic = global::g.xjson.to_object(ls_message) as xdic;
            // After a DNS error, respCode is empty, so it falls to the default case and the final
            // retcode is WAIT.
            respCode = dic.GetString("respCode");
            dic["Status"] = "01";
            // When the reply holds transInfo, temp is that nested object, so the statuses forced
            // below are written into the returned reply.
            temp = dic["transInfo"] as xdic ?? new xdic();
            //同步返回
            switch (respCode)
            {
                case "00":
                    respCode = "OK";
                    dic["Status"] = "00";
                    dic["order_status"] = "SUCCESS";
                    dic["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "01":
                    temp["transStatus"] = "05";
                    break;
                case "02":
                default:
                    temp["transStatus"] = "USERPAYING";
                    break;
            } 
            transStatus = temp.GetString("transStatus");
            // transStatus decides the final result even after respCode "00". If transInfo is
            // absent there, transStatus is empty and the default case overwrites order_status and
            // trade_status, while Status stays "00".
            switch (transStatus)
            {
                case "02":
                    transStatus = "OK";
                    dic["Status"] = "00";
                    dic["order_status"] = "SUCCESS";
                    dic["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "04":
                case "07":
                    transStatus = "FAIL";
                    dic["code"] = "FAIL";
                    dic["order_status"] = "FAIL";
                    // This replaces the value set on the line before it.
                    dic["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    dic["trade_status"] = "TRADE_CLOSED";
                    dic["result_message"] = "订单已撤销";
                    break;
                case "05":
                case "06":
                    transStatus = "FAIL";
                    dic["order_status"] = "ORDER_FAIL";
                    dic["trade_status"] = "ORDER_FAIL";
                    dic["sub_msg"] = dic["transStatusDesc"];
                    break;
                case "01":
                case "03":
                case "08":
                case "09":
                default:
                    transStatus = "WAIT";
                    dic["order_status"] = "TRADE_SUCCESS";
                    dic["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            // retcode is always one of OK, FAIL or WAIT.
            dic["retcode"] = transStatus;

            ls_message = dic.GetString("err_msg");
            dic["posid"] = js["posid"];
            dic["receid"] = js["receid"];
            dic["receipt"] = js["receipt"];
            dic["Message"] = ls_message;
            dic["payment"] = payment;

            // A successful cancel reports Status 09. A successful pay or query reports SaleMoney
            // as the amount first read at the top, not the fallback chain's result.
            if (Func == "cancel")
            {
                if (transStatus == "OK")
                {
                    dic["Status"] = "09";
                    dic["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (transStatus == "OK")
                    dic["SaleMoney"] = SaleMoney;
            }
            return dic;
        }

        /// <summary>
        /// OnlinePay reads Func before PayType, so the Func value set here decides the request. The
        /// bill id becomes order_sn and is sent as traceNo.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            Object dic = OnlinePay(js);
            return dic;
        }

        /// <summary>
        /// With order_sn set to the bill id, OnlinePay sends that id as origTraceNo and a
        /// time-suffixed copy of it as traceNo.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            Object dic = OnlinePay(js);
            return dic;
        }

        /// <summary>
        /// Produces two lines, for example "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            String ls_json = String.Empty;
            ls_json = "FAIL\n";
            ls_json += "Status:01,Message:" +  ex.Message;
            return ls_json;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// Loads SMx.dll from the application folder and caches the type instance and its static
        /// BuildRequest method in the shared fields. Later calls reuse that cache but still check
        /// that the file exists. An invoke result that is not a string comes back as null.
        /// </summary>
        public string BuildRequest(xdic rq)
        {
            string ls_dll;

            ls_dll = NoName.ApplicationPath + "\\SMx.dll";
            if (!System.IO.File.Exists(ls_dll))
                throw new Exception("系统运行库文件不存在!");
            if (__make == null)
            {
                var domain = Assembly.LoadFile(ls_dll);
                var t = domain.GetType("SMx.elvino");
                sobj = Activator.CreateInstance(t);
                __make = t.GetMethod("BuildRequest", BindingFlags.Public | BindingFlags.Static |
                BindingFlags.InvokeMethod);
            }
            if (__make == null)
                throw new Exception("系统运行库加载失败!");
            return __make.Invoke(sobj, new object[] { rq }) as string;
        }
	}
}
