/*
 * Serves member-card browsing and online-recharge lookups from SQL, and sends card payment
 * requests to a remote platform API. In the first class, the two browse methods turn the keys of
 * an xdic into a paged query, write the JSON rows back under "Result" and return that same
 * dictionary. When the caller passes no connection, they open one of their own and dispose it in a
 * finally block. In the second class, GetCardMoney, GetOnlinePayResult and OnlinePayCancel each
 * set "Func" and delegate to OnlinePay. OnlinePay picks an action URL, drops empty entries, signs
 * the rest with GenerateSign, POSTs them as JSON, logs the exchange to a file and maps the reply
 * onto common status fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public partial class n_onlinepay_prinelix : n_onlinepay_mispay
    {
        #region "组件基类"
        /// <summary>
        /// Pages through vip_card_jns rows for the filters in the parameter dictionary, and needs
        /// either card_face or depart to be non-empty.
        /// </summary>
        public override object BrowserData(IForestConnection __sqlca, object as_parm)
        {
            string sql = string.Empty;
            xdic parm = as_parm as xdic;
            IForestConnection conn = null;
            string where_string = string.Empty;

            // With no caller connection, a clone of the shared connection is opened on database
            // "db" plus corpid; the finally block disposes only that clone, so a caller's
            // connection stays open.
            if (__sqlca == null)
            {
                conn = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as IForestConnection;
                if (this != null) conn.Database = "db" + corpid;
                conn.Certificate = AppSecrect;
                conn.Open();
            }
            else
            {
                conn = __sqlca;
                conn.Certificate = AppSecrect;
            }
            try
            {
            if (parm == null) throw new ServerWarningException("参数错误！");
            if (parm.GetString("card_face") == string.Empty && parm.GetString("depart") == string.Empty) throw new ServerWarningException("参数错误！");
            // Date filters are added only when the text parses as a date; the end bound is "before
            // the next day", so rows from the whole end day are included.
            if (parm.ContainsKey("startdate") && parm.GetString("startdate").IsDateTime()) where_string += string.Format(" and vip_card_jns.busdate>='{0}' ", parm.GetString("startdate"));
            if (parm.ContainsKey("enddate") && parm.GetString("enddate").IsDateTime()) where_string += string.Format(" and vip_card_jns.busdate<date_add('{0}', interval 1 day) ", parm.GetString("enddate"));

            // "page" is one-based from the caller and becomes a zero-based index, and a missing or
            // non-positive page gives the first page; pagesize falls back to 20. Example: page 3
            // with pagesize 20 yields "limit 40,20".
            int pageindex = -1;
            int lastid = parm.GetInt32("lastid");
            int pagesize = parm.GetInt32("pagesize");
            if (pagesize <= 0) pagesize = 20;

            if (parm.ContainsKey("page"))
            {
                pageindex = parm.GetInt32("page");
                if (pageindex > 0) pageindex = pageindex - 1;
                lastid = -1;
            }
            if (pageindex < 0) pageindex = 0;

            // When a card face is given, card_id is dropped so the loop below filters on the face
            // only.
            if (parm.GetString("card_face") != string.Empty) parm.Remove("card_id");

            string keys = "card_id,card_face,posid,organ,depart,nature";

            string[] keyss = keys.Split(',');
            // Each listed key with a value adds a LIKE condition on the column of the same name,
            // so % and _ in a value act as wildcards; nature is skipped, and a value holding a
            // quote or backslash is rejected.
            foreach (var key in keyss)
            {
                if (key == string.Empty || key == "nature") continue;
                if (parm.GetString(key).IndexOf("'") >= 0 || parm.GetString(key).IndexOf("\\") >= 0) throw new ServerWarningException("参数错误！");
                if (parm.GetString(key) != string.Empty) where_string += string.Format(" and vip_card_jns.{0} like '{1}' ", key, parm.GetString(key));
            }

            // "card_id<>''" gives the WHERE clause a leading condition, because every filter
            // fragment begins with " and "; rows come newest first.
            sql = string.Format(@"select
	busdate,
	book_id,
	card_id,
	card_face,
	billid,
	resume,
	nature,
	acceptid,
	sum_sell,
	money,
	state,
	organ,
	depart,
	posid,
	receid,
	receipt,
	orderid,
	statu,
	kd
from {0}.vip_card_jns vip_card_jns where card_id<>'' {1} order by busdate desc limit {2},{3}", conn.Database, where_string, pageindex * pagesize, pagesize);

            var ds = conn.GetSQLJSon(sql);
            parm["Result"] = ds;

            return parm;
            }
            finally
            {
                if (__sqlca == null) conn.Dispose();
            }
        }

        /// <summary>
        /// Lists the sales lines of one card: resolves card_face to card_id through vip_cards, then
        /// reads the same filtered page from sell_waste_all and sell_waste_day.
        /// </summary>
        public override object BrowserVipReceiptList(IForestConnection __sqlca, object as_parm)
        {
            string sql = string.Empty;
            string datawindow_syntax = string.Empty;
            xdic parm = as_parm as xdic;
            IForestConnection conn = null;
            string where_string = string.Empty;

            // Here the database name comes from sys_config's corpid, and a caller-supplied
            // connection is used without setting its Certificate.
            if (__sqlca == null)
            {
                conn = UnimassService<ForestServer<Server.Token>>.sqlcnn.Clone() as IForestConnection;
                conn.Certificate = AppSecrect;
                if (this != null) conn.Database = "db" + UnimassService<ForestServer<Server.Token>>.sys_config["corpid"];
                conn.Open();
            }
            else
            {
                conn = __sqlca;
            }

            try
            {
            if (parm == null) throw new ServerWarningException("参数错误！");
            if (parm.GetString("card_face") == string.Empty && parm.GetString("depart") == string.Empty) throw new ServerWarningException("参数错误！");
            // card_face goes straight into the lookup below, so single quotes, double quotes and
            // backslashes are rejected first.
            if (parm.GetString("card_face").IndexOf("'") >= 0 || parm.GetString("card_face").IndexOf("\"") >= 0 || parm.GetString("card_face").IndexOf("\\") >= 0) throw new ServerWarningException("参数错误！");

            sql = string.Format("select card_id from vip_cards where card_face='{0}'", parm.GetString("card_face"));
            string card_id = conn.GetString(sql);
            // A face with no matching card stops the call with a warning instead of returning an
            // empty list.
            if (card_id == string.Empty) throw new ServerWarningException("无效的卡号!");

            where_string = string.Format(" sell_waste_day.cardid='{0}' ", card_id);

            if (parm.ContainsKey("startdate") && parm.GetString("startdate").IsDateTime()) where_string += string.Format(" and sell_waste_day.selldate>='{0}' ", parm.GetString("startdate"));
            if (parm.ContainsKey("enddate") && parm.GetString("enddate").IsDateTime()) where_string += string.Format(" and sell_waste_day.selldate<date_add('{0}', interval 1 day) ", parm.GetString("enddate"));

            int pageindex = -1;
            int lastid = parm.GetInt32("lastid");
            int pagesize = parm.GetInt32("pagesize");
            if (pagesize <= 0) pagesize = 20;

            if (parm.ContainsKey("page"))
            {
                pageindex = parm.GetInt32("page");
                if (pageindex > 0) pageindex = pageindex - 1;
                lastid = -1;
            }
            if (pageindex < 0) pageindex = 0;

            if (parm.GetString("card_face") != string.Empty) parm.Remove("card_id");
            string keys = "posid,depart";

            string[] keyss = keys.Split(',');
            // posid and depart become LIKE filters in the same way as in BrowserData.
            foreach (var key in keyss)
            {
                if (key == string.Empty) continue;
                if (parm.GetString(key).IndexOf("'") >= 0 || parm.GetString(key).IndexOf("\\") >= 0) throw new ServerWarningException("参数错误！");
                if (parm.GetString(key) != string.Empty) where_string += string.Format(" and sell_waste_day.{0} like '{1}' ", key, parm.GetString(key));
            }

            // Lines whose type is one of the two excluded values are left out; the left join keeps
            // lines that have no commodity row, with null name, spec, unit and sort.
            sql = string.Format(@"select
	sell_waste_day.CORPID,
	sell_waste_day.SELLDATE,
	sell_waste_day.POSID,
	sell_waste_day.RECEIPT,
	sell_waste_day.RECEID,
	sell_waste_day.CLASS,
	sell_waste_day.CODE,
	sell_waste_day.AMOUNT,
	sell_waste_day.SUM_SELL,
	sell_waste_day.DEPART,
	sell_waste_day.DISCOUNT,
	sell_waste_day.PRICE,
	sell_waste_day.AGIO,
	sell_waste_day.TYPE,
	sell_waste_day.REGION,
	sell_waste_day.SELLER,
	sell_waste_day.CARDID,
	sell_waste_day.CARD_FACE,
	sell_waste_day.PAYMENT,
	sell_waste_day.STATE,
	sell_waste_day.BARCODE,
	sell_waste_day.UNCODE,
	sell_waste_day.ZG_AGIO,
	sell_waste_day.SELLTYPE,
	sell_waste_day.CLIENT,
	sell_waste_day.BILLID,
	sell_waste_day.KD,
	commodity.name,
	commodity.spec,
	commodity.unit,
	commodity.sort
from {0}.sell_waste_all sell_waste_day left join {0}.commodity commodity on commodity.code=sell_waste_day.code
where {1} and type not in ('作废','删除') order by sell_waste_day.selldate desc limit {2},{3}", conn.Database, where_string, pageindex * pagesize, pagesize);

            var ds = conn.GetSQLJSon(sql);
            // The same SQL text is run again against sell_waste_day, and its rows are appended
            // after the first set. Each query applies its own limit, so with pagesize 20 one call
            // can return up to 40 rows, ordered within each table only.
            sql = sql.Replace("sell_waste_all", "sell_waste_day");
            var ds1 = conn.GetSQLJSon(sql);
            if (ds1 != null && ds1.Count > 0) ds.AddRange(ds1);

            parm["Result"] = ds;

            return parm;
            }
            finally
            {
                if (__sqlca == null) conn.Dispose();
            }
        }

        /// <summary>
        /// 取得线上充值规则
        /// </summary>
        /// <param name="obj1"></param>
        /// <returns></returns>
        public override object GetSupplyRule(object obj1)
        {
            // Returns, as JSON text, the recharge rules of type 赠送 that are in effect today for
            // the given organ.
            IForestConnection conn = null;
            xdic parm = obj1 as xdic;
            string organ = parm?.GetString("organ");
            string sql = string.Empty;
            string sql1 = string.Empty;
            string db = string.Empty;
            // Only an explicitly empty organ is rejected here; a missing dictionary leaves organ
            // null, which does not equal string.Empty.
            if (organ == string.Empty) throw new ServerWarningException("门店无效!");
            // Backslashes and single quotes are doubled so the organ can sit inside a quoted MySQL
            // string literal.
            string organ_sql = organ?.Replace("\\", "\\\\").Replace("'", "''");

            // For the "puma" module (matched case-insensitively), a VeldavioConnection is opened
            // from the CardServerInfo section of iniFile; other modules use hc if set, or else a
            // new SQLDbConnection. The using block disposes whichever connection was chosen.
            if (NoName.ModuleFileName.ToLower() == "puma")
            {
                conn = hc ?? new VeldavioConnection();
                conn = new VeldavioConnection();
                conn.Certificate = AppSecrect;
                conn.Open(iniFile, "CardServerInfo");
            }
            else
            {
                conn = hc ?? new SQLDbConnection();
                conn.Certificate = AppSecrect;
                conn.Open();
            }

            using (conn)
            {
                // The database suffix is read from unpointx.system_config, and every table is then
                // addressed as db{suffix}.
                sql = @"select message from unpointx.system_config where corpid='SYSTEM' and code='CORPID'";
                db = conn.GetString(sql);
                // Rules set for the organ come first; the organ-wide rules (organ '') are added
                // only when the organ has no active supply_info row of any type. "Active" means
                // startdate <= today <= enddate, compared as formatted date strings.
                sql = $@"select * from db{db}.supply_info supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and organ='{organ_sql}' and type='赠送'
					union all
					select * from db{db}.supply_info supply_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') and organ='' and type='赠送'
						and not exists(select 1 from db{db}.supply_info s1 where s1.enddate>=date_format(now(),'%Y-%m-%d') and s1.startdate<=date_format(now(),'%Y-%m-%d') and s1.organ='{organ_sql}')";
                var dd = conn.GetSQLJSon(sql);
                return dd.to_string();
            }
        }
        #endregion
        /// <summary>
        /// These static fields are shared by every instance; AppSecrect is applied as the
        /// Certificate on connections opened by the browse methods.
        /// </summary>
        private static string IsOnliePayRunning = string.Empty;
        public static List<xdic> wx_config=null;
        internal static List<xdic> __vip_orders = new List<xdic>();
        internal static List<xdic> __account_integral = new List<xdic>();
        internal static string AppSecrect = string.Empty;
    }

    public class n_onlinepay_zhsk:n_onlinepay
    {
        /// <summary>
        /// InterFaceType labels this payment channel.
        /// </summary>
        public n_onlinepay_zhsk()
        {
            InterFaceType = "正禾刷卡";
        }
        internal string merchantId { get; set; }//商户ID
        internal string clientId { get; set; }//商户秘钥ID
        internal string AppSecret { get; set; }//商户秘钥
        public string Subject { get; set; }//支付说明
        /// <summary>
        /// step 1 调用查卡接口得到 是否可以充值的结果
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override object GetCardMoney(object obj)
        {
            // Sets Func on the caller's dictionary, so that dictionary is itself changed and
            // signed by OnlinePay.
            xdic js = obj as xdic;
            js["Func"] = "GetCardMoney";
            return OnlinePay(js);
        }
        /// <summary>
        /// step 2 充值
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            string url = string.Empty;
            string url1 = string.Empty;
            string sign = string.Empty;
            string result = string.Empty;
           string func = string.Empty;
            string money_in=string.Empty;
            string limpidos=string.Empty;//清算码币种
            string retcode=string.Empty;
            string time_start=string.Empty;
            string as_subjectbuf=string.Empty;
            string as_bankid=string.Empty;
            string as_paybank=string.Empty;
            string as_trade_date=string.Empty;
            string as_mchntid=string.Empty;
            string as_custid=string.Empty;
            string as_cardno=string.Empty;
            string as_cardname=string.Empty;
            string as_gooodsinfo=string.Empty;
            string as_name=string.Empty;
            string as_addr=string.Empty;
            string as_mail=string.Empty;
            string as_tel=string.Empty;
            string as_phone=string.Empty;
            string as_sertype=string.Empty;
            string as_username=string.Empty;
            string as_certif=string.Empty;
            string logfile = string.Empty;
            string as_payment = ForestJson.GetItem(js, "payment");
            string request = string.Empty;
            string as_subject = string.Empty;
            DateTime newdate = DateTime.Now;

            // The subject comes from the Subject property, then the WeiXin/subject option, then a
            // fixed default.
            as_subject = Subject == null ? string.Empty : Subject;
            if (as_subject == string.Empty && Options != null) as_subject=Options.GetString("WeiXin","subject");
            if (as_subject == string.Empty) as_subject = "微信支付付款";

            // The SecretKey config value is appended to the sorted parameter string before hashing
            // in GenerateSign.
            string app_secret = sys_config.GetString("SecretKey");

            func = js.GetString("Func");
            money_in = js.GetString("sum_pay");
            string billid = js.GetString("billid");
             
            js["StackTrace"] = "正禾刷卡";
            // Func selects the action on one PlatformAPI endpoint built from the parm and appid
            // settings. The names are case-sensitive, except that GetCardMoney is accepted in two
            // spellings, and any other Func throws before a request is sent.
            switch (func)
            {
                case "createandpay":
                    url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid="+ sys_config.GetString("appid") +"&action=VipCardPay";
                    break;
                case "query":
                case "refresh"://刷新powerbuilder中也使用query
                    url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid="+ sys_config.GetString("appid") +"&action=GetOrderStatus";
                    break;
                case "GetCardMoney":
                case "getcardmoney":
                    url = sys_config.GetString("parm") + "/Server/Token/PlatformAPI?appid="+ sys_config.GetString("appid") +"&action=card_info";
                    break;
                case "cancel"://取消订单
                case "close"://关闭订单
                case "return"://不退
                default:
                    throw new Exception("暂不支持的方法");
            }
            // Keys are copied to a list first because removing entries while enumerating the
            // dictionary would throw; null and empty-string entries are dropped so they enter
            // neither the signature nor the request.
            var js_keys = js.Keys.ToList();
            foreach (var key in js_keys)
            {
                if (js[key] ==null) js.Remove(key);
                if (js[key] as string ==string.Empty) js.Remove(key);
            }
            // GenerateSign removes any earlier "sign" before hashing, so the new signature covers
            // only the other entries and is then added to the body.
            sign = GenerateSign(js,app_secret, "", "");
            js["sign"] = sign;
            xdic ret = null;
            try
            {
                   // The log path is ApplicationPath\ResultFiles\<day>\<billid>_<ticks>.txt;
                   // because it is built inside the try, a failure to create the folder goes
                   // through the catch below.
                   url1 = NoName.ApplicationPath +"\\ResultFiles\\"+ DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                    if (!Directory.Exists(url1)) Directory.CreateDirectory(url1);
                    url1 += billid + "_" + DateTime.Now.Ticks + ".txt";
                newdate = DateTime.Now;
                request= js.to_string();
                result = n_httpobject.GetWebMethodResult(url, "POST", null, request, "", "application/json");
            }
            catch (Exception ex)
            {
                // For createandpay and getcardmoney, name-resolution, timeout and connect errors
                // become a synthetic failed reply instead of an exception, with single quotes
                // stripped from the message; other exceptions propagate.
                result = result + "\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.InnerException;
                if ((func == "createandpay" || func.ToLower() =="getcardmoney") && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve") || ex.Message.IndexOf("请求被中止: 操作超时") >= 0 || ex.Message.IndexOf("无法连接到远程服务器") > 0))
                {
                    ret = new xdic();
                    ret["orderState"] = "DNS Error!";
                    ret["refundState"] = "DNS Error!";
                    ret["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ret["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ret["errmsg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                // The log holds the URL, the signed request, the start and end times, and the
                // reply or error text; a failed write is swallowed so it does not replace the
                // payment outcome.
                try
                {
                    System.IO.File.WriteAllText(url1, $"{url}\r\n\r\n{js.to_string()}\r\n\r\n请求数据:\r\n{request}\r\n\r\nStart:{newdate.ToString("yyyy-MM-dd HH:mm:ss.fff")}\r\n\r\n{result}\r\n\r\nEnd:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}", Encoding.Default);
                }
                catch { }
            }
            if (ret == null)
            {
                // A missing reply or one shorter than 10 characters raises a warning so the caller
                // can query again.
                if (result == null || result.Length <10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                ret = xjson.to_object(result) as xdic;
            }
            ret["Status"] = "01";
            // A card query that returns a non-empty card_id counts as OK whatever its ReturnCode
            // says.
            if (func.ToLower() == "getcardmoney" && ret.GetString("card_id") != string.Empty) ret["ReturnCode"] = "OK";
            // ReturnCode is compared in upper case: OK sets the success fields and Status 00, and
            // any other value, including none, sets ORDER_FAIL and keeps Status 01.
            switch (limpidos = ret.GetString("ReturnCode").ToUpper())
            {
                case "OK":
                    limpidos = "OK";
                    ret["code"] = "SUCCESS";
                    ret["Status"] = "00";
                    ret["order_status"] = "SUCCESS";
                    ret["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    limpidos = "ORDER_FAIL";
                    ret["code"] = "ORDER_FAIL";
                    ret["order_status"] = "ORDER_FAIL";
                    ret["trade_status"] = "ORDER_FAIL";
                    break;
            }
            ret["retcode"] = limpidos;
            // Message and sub_msg are both taken from errmsg; PayMent and SaleMoney echo the
            // request's payment and sum_pay.
            ret["Message"] = ret["errmsg"];
            ret["sub_msg"] = ret["errmsg"];
            ret["PayMent"] = as_payment;
            ret["SaleMoney"] = money_in;
            if (func == "cancel" || func == "close")
            {
                if (limpidos == "OK")
                {
                    ret["Status"] = "09";
                    ret["Message"] = "订单已取消!";
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Sorts the entries by key, joins them as key=value with "&amp;", appends the second
        /// argument and MD5-hashes the result. Example: {b=2, a=1} with secret S hashes
        /// "a=1&amp;b=2S". An empty dictionary makes the length decrement throw, and a null value
        /// would fail on ToString.
        /// </summary>
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string plainBuff = string.Empty;
            StringBuilder sb = new StringBuilder();
            string signBuff = string.Empty;
            rq.Remove("sign");
            var js = from row in rq orderby row.Key select row;
            foreach (var item in js)
            {
                sb.Append(item.Key + "=" + item.Value.ToString() + "&");
            }
            sb.Length--;
            plainBuff = sb.ToString(); 
            signBuff = $"{plainBuff}{pfxFile}".md5();
            return signBuff;
        }
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            // A caller's "return_query" Func is kept, and anything else becomes "query"; order_sn
            // is filled from billid.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var result = OnlinePay(js);
            return result;
        }

		/// <summary>
		/// Sets Func to "cancel" and routes through OnlinePay, whose action switch throws for that
		/// value.
		/// </summary>
		public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var result = OnlinePay(js);
            return result;
        }

		/// <summary>
		/// Builds the text "FAIL\nStatus:01,Message:" followed by the exception message.
		/// </summary>
		public override string GetErrorReturnMessage(Exception ex)
        {
            string return_result = string.Empty;
            return_result = "FAIL\n";
            return_result += "Status:01,Message:" + ex.Message;
            return return_result;
        }

        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
