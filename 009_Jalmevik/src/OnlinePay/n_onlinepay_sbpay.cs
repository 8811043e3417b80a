/*
 * Builds signed JSON requests for a barcode payment gateway at url, posts them, and turns the
 * gateway's reply into a status dictionary for the caller. OnlinePay does all of the work. It
 * normalises the input xdic (subject, nonce, amount, order number, organ) and picks an endpoint
 * and a list of allowed fields from Func or PayType. It then fills the request from the properties
 * or from sys_config, drops fields that are not allowed or are empty, signs the request with
 * GenerateSign, posts it, logs request and reply to a dated text file, and maps result_code to
 * Status, code, order_status and trade_status. GetOnlinePayResult and OnlinePayCancel only rewrite
 * Func, PayType and order_sn before calling OnlinePay. The four numbered subclasses add nothing to
 * the base behaviour.
 */
using System;
using System.IO;
using System.Collections.Generic;
using g;
using Jalmevik.Forest;
using Jalmevik.OnlinePay;
using System.Linq;
using System.Text;

namespace Jalmevik.OnlinePay {
 
 //line:1
 public  class n_onlinepay_sbpay:n_onlinepay{
  
  #region 字段属性 

  /// <summary>
  /// Sent as merchant_no only when sys_config is null; otherwise PartnerID from sys_config is used.
  /// </summary>
  internal string merchant_no { get; set; }

  /// <summary>
  /// Sent as terminal_id only when sys_config is null; otherwise OpenID from sys_config is used.
  /// </summary>
  internal string terminal_id { get; set; }

  /// <summary>
  /// Signing key used only when sys_config is null, otherwise SecretKey; GenerateSign appends it as
  /// access_token.
  /// </summary>
  internal string AppSecret { get; set; }

  /// <summary>
  /// Sent as terminal_location only when sys_config is null; otherwise LogPass from sys_config is
  /// used.
  /// </summary>
  internal string terminal_location { get; set; }

  /// <summary>
  /// Sent as sub_appid only when sys_config is null; otherwise appid from sys_config is used.
  /// </summary>
  internal string sub_appid { get; set; }

  /// <summary>
  /// Base address; the path chosen by Func, for example /pay/open/query, is appended to it just
  /// before posting.
  /// </summary>
  internal string url { get;  set; } = "https://pay.lcsw.cn/lcsw";

	/// <summary>
	/// Static, so every instance shares it; when it is null or empty, OnlinePay falls back to the
	/// WeiXin/subject option and then to a fixed text.
	/// </summary>
	public static string Subject { get; set; }
 	#endregion


	/// <summary>
	/// Sets the interface label stored in the base class member InterFaceType.
	/// </summary>
	public n_onlinepay_sbpay()
	{
    	InterFaceType = "扫呗支付";
	}


	//line:2
	public override   object  OnlinePay(xdic js)
	{ 
		// OnlinePay mutates js in place (subject, nonce_str, order_sn, cur_pay, organ, SaleMoney),
		// so callers see these values after it returns.
		string ls_sign;
		string ls_url = string.Empty;
		string ls_result;
		string ls_check = string.Empty;
		string ls_method;
		string ls_rs;
		string ls_rq;
		string ls_authtoken;
		string ls_func;
		string ls_sf;
		string ls_order;
		double lbk_amount;
		string ls_json = string.Empty;
		string ls_organ;
		string ls_scdir = string.Empty;
		string ls_subject;
		string ls_money;
		string ls_key;
		// Holds the parsed gateway reply, or a synthetic reply built when the host name cannot be
		// resolved.
		xdic js_rs = null;
		// Start time written to the log file; it is reset just before the post.
		DateTime dtTransRequestDate = DateTime.Now;
		string result_code;

		ls_method = "POST";
		ls_result = "";


		//line:10
	 	 ls_rq = ForestJson.GetItem(js,"payment");
		//line:12
	 	string ldt_busdate;

		//line:17
		xdic js_ret = new xdic();


		//line:23
		ls_subject = Subject == null ? "" : Subject;
		//line:24
		
		if (ls_subject == "")
		{
			// Subject fallback order: static Subject, then the WeiXin/subject option, then a fixed
			// text.
			if (Options != null) ls_subject = Options.GetString("WeiXin","subject");
		}
		//line:25
		if (ls_subject == "") ls_subject = "微信支付付款";
		//line:26
		ForestJson.SetItem(js,"subject",ls_subject);
		//line:27
		ForestJson.SetItem(js,"nonce_str",(base_function.GenerateGUID().Replace("-","") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
		//line:29		
		ls_money = ForestJson.GetItem(js,"SaleMoney");
		// SaleMoney falls back to sum_pay when it is empty or not numeric; ls_money is written
		// back to SaleMoney after the call and is reported as total_amount on success.
		if (ls_money == "" || (!base_function.IsNumber(ls_money))) ls_money = ForestJson.GetItem(js,"sum_pay");
		//line:30
		ls_order = ForestJson.GetItem(js,"order_sn");
		//line:31
		if (ls_order.Length > 20) throw new Exception("订单号长度超长!");
		//line:32
		
		if (ls_order == "")
		{
			// An empty order_sn takes billid and is written back into js, so later steps and the
			// log see the same number.
			ls_order = ForestJson.GetItem(js,"billid");
			js["order_sn"] = ls_order;
		}
		//line:33
		ls_func = ForestJson.GetItem(js,"Func");
		// Func takes precedence over PayType when both are present.
		if (ls_func == "") ls_func = ForestJson.GetItem(js,"PayType");
		//line:34
		if (ForestJson.GetItem(js,"cur_pay") == "") {
			// cur_pay takes the first non-empty value of total_fee, SaleMoney, pay_total and
			// Total; it drives total_fee and refund_fee below.
			js["cur_pay"] = js["total_fee"];
			if(ForestJson.GetItem(js, "cur_pay") == "") {
				js["cur_pay"] = js["SaleMoney"];
			}
			if (ForestJson.GetItem(js, "cur_pay") == "") {
				js["cur_pay"] = js["pay_total"];
			}
			if (ForestJson.GetItem(js, "cur_pay") == "") {
				js["cur_pay"] = js["Total"];
			}
		} 

		//line:35
		if (ls_order.Length < 10 && ls_func != "query" && ls_func != "refresh" && ls_func != "close" && ls_func != "cancel")
		{
			// Only for functions that start a transaction, an order number shorter than 10
			// characters is replaced by a 20-character one. The prefix is the first 20 minus n
			// characters of yyyyMMddHHmmssfff, where n is the tick count's length. An 18-digit
			// tick count gives the prefix "20", for example. Longer numbers were already rejected
			// above 20 characters.
			ls_order = DateTime.Now.Ticks.ToString();
			//line:36
			ls_sf = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,(int)((20 - ls_order.Length)));
			ls_order = ls_sf + ls_order;
			//line:37
			ForestJson.SetItem(js,"order_sn",ls_order);
		}

		//line:38
		ls_organ = ForestJson.GetItem(js,"organ");
		//line:39
		if (ls_organ == "" && Options != null)
		{
			// organ falls back to the Main/Organ option and then to "0000".
			ls_organ = Options.GetString("Main","Organ");
			ForestJson.SetItem(js,"organ",ls_organ);
		}
		if (ls_organ == "") ForestJson.SetItem(js, "organ", "0000");
		//line:40


		//line:47
		ls_rs = ForestJson.GetItem(js,"ScanPayNo");

		if (ls_rs != "")
		{
			// The first two characters of ScanPayNo choose the payment label returned as PayMent;
			// with no match, ls_rq keeps the input's payment value.
			if (ls_rs.Substring(0,2) == "28") ls_rq = "支付宝";
			else if (ls_rs.Substring(0,2) == "10" || ls_rs.Substring(0,2) == "11" || ls_rs.Substring(0,2) == "12" || ls_rs.Substring(0,2) == "13" || ls_rs.Substring(0,2) == "14" || ls_rs.Substring(0,2) == "15") ls_rq = "微信";
			else if (ls_rs.Substring(0,2) == "51") ls_rq = "翼支付";
			else if (ls_rs.Substring(0,2) == "62") ls_rq = "银联云闪付";
			else if (ls_rs.Substring(0,2) == "01") ls_rq = "数币";
			else if (ls_rs.Substring(0,2) == "xx") { ls_rq = "百度"; js["pay_type"] = "3"; }
		}

		//line:49
		switch (ls_func)
		{
			// Barcode payment requires cur_pay to be numeric and greater than zero, and copies it
			// to Total. For example, "0" passes the numeric check but fails the amount check.
			case "createandpay":
				ls_authtoken = ForestJson.GetItem(js,"cur_pay");
				if (ls_authtoken == "" || (!base_function.IsNumber(ls_authtoken)))
				{
					throw new Exception("微支付不允许空刷！");
				}
				//line:55
				lbk_amount = double.Parse(ls_authtoken);
				//line:56
				if (lbk_amount <= 0) throw new Exception("收银金额错误！");
				//line:58
				ls_authtoken = ForestJson.GetItem(js,"cur_pay");
				//line:59
				if (base_function.IsNumber(ls_authtoken)) js["Total"] = ls_authtoken;
				//line:61
				ls_check = "pay_ver,pay_type,service_id,merchant_no,terminal_id,terminal_ip,terminal_location,device_no,terminal_trace,terminal_time,auth_no,total_fee,sub_appid,order_body,attach,goods_detail,goods_tag,custom_store_id,official_store_id,food_order_type,coupon_no,coupon_credential,sence_no,user_info,key_sign";
				//line:62
				ls_url = "/pay/open/barcodepay";
				//line:63
				js_ret["service_id"] = "010";
				break;
		 
			// query and refresh share the query endpoint and its field list.
			case "query" :
			case "refresh":
				//line:69
				ls_check = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,pay_trace,pay_time,out_trade_no,key_sign";
				//line:70
				ls_url = "/pay/open/query";
				js_ret["service_id"] = "020";
				break;

			// close and cancel share the close endpoint; a successful cancel is reported later as
			// Status 09.
			case "close":
			case "cancel":
				//line:72
				ls_check = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,out_trade_no,pay_trace,pay_time,key_sign";
				//line:73
				ls_url = "/pay/open/close";
				//line:74
				js_ret["service_id"] = "041";
				break;

			// For refunds, out_trade_no is set from ScanPayNo instead of the order number.
			case "return":
				//line:77
				ls_check = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,refund_fee,out_trade_no,pay_trace,pay_time,attach,key_sign";
				//line:78
				ls_url = "/pay/open/refund";
				//line:79
				js_ret["service_id"] = "030";
				break;

			// The refund query sends out_refund_no, which js_ret never fills, so the pruning below
			// drops it.
			case "return_query":
				//line:82
				ls_check = "pay_ver,pay_type,service_id,merchant_no,terminal_id,device_no,terminal_trace,terminal_time,out_refund_no,pay_trace,pay_time,key_sign";
				//line:83
				ls_url = "/pay/open/queryrefund";
				//line:84
				js_ret["service_id"] = "031";
				break;
		}
		 
		//line:94
		xdic ls_device_info = new xdic();
		//line:95
		if (sys_config == null)
		{
			//line:96
			ls_device_info["merchant_no"] = merchant_no;
			//line:97
			ls_device_info["terminal_id"] = terminal_id;
			//line:98
			ls_device_info["terminal_location"] = terminal_location;
			//line:99
			ls_device_info["sub_appid"] = sub_appid;
			//line:100
			ls_key = AppSecret;
		}
		else
		{
			//line:103
			ls_device_info["merchant_no"] = sys_config["PartnerID"];
			//line:104
			ls_device_info["terminal_id"] = sys_config["OpenID"];
			//line:105
			ls_device_info["terminal_location"] = sys_config["LogPass"]; 
			//line:106
			ls_device_info["sub_appid"] = sys_config["appid"];
			//line:107
			ls_key = sys_config.GetString("SecretKey");
		}

		//line:111
		js_ret["pay_ver"] = "201";
		// js_ret gets every field that any function might need, and the pruning below keeps only
		// those in ls_check. total_fee and refund_fee are cur_pay in cents, truncated by the int
		// cast: 12.345 gives 1234.
		js_ret["pay_type"] = "000";
		js_ret["merchant_no"] = ls_device_info["merchant_no"];
		js_ret["terminal_id"] = ls_device_info["terminal_id"];
		// terminal_ip is fixed and does not depend on the machine.
		js_ret["terminal_ip"] = "255.255.255.255";
		//line:113
		js_ret["terminal_location"] = ls_device_info["terminal_location"];
		//line:114
		js_ret["device_no"] = "";
		//line:115
		js_ret["terminal_trace"] = ls_order;
		//line:116
		js_ret["terminal_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
		//line:117
		js_ret["auth_no"] = js["ScanPayNo"];
		//line:118

		js_ret["total_fee"] = (int)(js.GetDecimal("cur_pay") * 100);
		//line:119
		js_ret["sub_appid"] = ls_device_info["sub_appid"];
		//line:120
		js_ret["order_body"] = "";
		//line:121
		js_ret["attach"] = "";
		//line:122
		js_ret["goods_detail"] = "";
		//line:123
		js_ret["goods_tag"] = "";
		//line:124
		js_ret["custom_store_id"] = "";
		//line:125
		js_ret["official_store_id"] = "";
		//line:126
		js_ret["food_order_type"] = "";
		//line:127
		js_ret["coupon_no"] = "";
		//line:128
		js_ret["coupon_credential"] = "";
		//line:129
		js_ret["sence_no"] = "";
		//line:131
		js_ret["user_info"] = "";
		//line:132
		js_ret["key_sign"] = "";
		//line:133
		js_ret["out_trade_no"] = ls_func == "return" ? js["ScanPayNo"] : ls_order;
		//line:134
		js_ret["pay_trace"] = xapi.nonce();
		//line:135
		js_ret["pay_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
		//line:138
		js_ret["refund_fee"] = (int)(js.GetDecimal("cur_pay") * 100);

		//line:140
		try
		{
			//line:141
			if (js["salesitems"] != null && js["salesitems"] is object[])
			{
				//line:142
				object[] saleItems = js["salesitems"] as object[];
				//line:144
				foreach (object ls_jsin in saleItems)
				{
					//line:145
					var ls_sub = ls_jsin as xdic;
					//line:146
					ls_sub["goods_id"] = ls_sub["barcode"];
					//line:147
					ls_sub["goods_name"] = ls_sub.GetString("name") == "" ? "无名" : ls_sub.GetString("name").Replace("\"","#").Replace("&","").Replace("=","");
					//line:148
					ls_sub["price"] = Math.Truncate(ls_sub.GetDecimal("sum_sell")/ls_sub.GetDecimal("amount") * 100).ToString();
					//line:149
					ls_sub["quantity"] = (ls_sub.GetInt32("amount") == 0 ? "1" : ls_sub.GetInt32("amount").ToString());
					//line:150
					((Dictionary<string, object>)ls_sub).Remove("barcode");
					//line:151
					((Dictionary<string, object>)ls_sub).Remove("name");
					//line:152
					((Dictionary<string, object>)ls_sub).Remove("amount");
					//line:153
					((Dictionary<string, object>)ls_sub).Remove("sum_sell");
					//line:154
					((Dictionary<string, object>)ls_sub).Remove("code");
				}
				//line:156
				js_ret["goods_detail"] = xjson.to_string(saleItems);
			}
		}
		catch { }

		//line:157
		ls_check = ls_check.ToLower(); 
		//line:164
		string[] lsa_check = ls_check.Split(',');
		//line:166
		foreach (string  key in ((Dictionary<string, object>)js_ret).Keys.ToArray())
		{
			//line:167 - 168
			if (!lsa_check.Contains(key.ToLower())) ((Dictionary<string, object>)js_ret).Remove(key);

			// Null or empty values are removed, so they are neither sent nor signed. key_sign, set
			// to empty above, goes here and is added back after signing. For a Func outside the
			// switch, ls_check stays empty and every key is removed.
			if (js_ret[key] == null || js_ret[key].ToString() == "") ((Dictionary<string, object>)js_ret).Remove(key);
		}
 
		//line:173
		ls_sign = GenerateSign(js_ret, ls_key);
		//line:174
		js_ret["key_sign"] = ls_sign;

		//line:178
		ls_url =  url + ls_url;

		// Reply returned to the caller; it is created here only on DNS failure, otherwise after
		// parsing.
		xdic js_return = null;
		// Set only when a createandpay post fails on name resolution; that failure becomes a FAIL
		// result instead of an exception.
		bool lb_dnserror = false;
		//line:179
		try {
			// The inner try covers building the log path and the post, so its catch can tell DNS
			// failures apart from other errors.
			try {
				// One log file per call, under ResultFiles/<date>/<order>_<ticks>.txt; ls_scdir
				// becomes the full file path.
				ls_scdir = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString ("yyyy-MM-dd") + "\\";
				if (!Directory.Exists (ls_scdir)) {
					Directory.CreateDirectory (ls_scdir);
				}
				ls_scdir = ls_scdir + ls_order + "_" + DateTime.Now.Ticks.ToString() + ".txt";
				dtTransRequestDate = DateTime.Now;

				// Serialised after signing, so the logged and posted body contains key_sign.
				ls_json = xjson.to_string(js_ret);

				//line:187
				ls_result =  Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_json, "", "application/json");
			} catch (Exception ex) {
				// On failure, the error text and stack trace take the place of the reply in the
				// log.
				ls_result = ex.Message + "\r\n\r\n" + ex.StackTrace;
				//line:192
				if (ls_func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
				{
					// The synthetic result_code DNSERROR reaches the default branch below and is
					// reported as FAIL.
					js_return = new xdic ();
					js_return ["code"] = "DNS Error!";
					js_return ["err_msg"] = "订单创建失败:" + ex.Message.Replace ("'", "");
					js_return ["sub_msg"] = "订单创建失败:" + ex.Message.Replace ("'", "");

					js_rs = new xdic ();
					js_rs ["result_code"] = "DNSERROR";
					js_rs ["result_message"] = "订单创建失败:" + ex.Message.Replace ("'", "");
					lb_dnserror = true;
				}
				else throw ex;
			}
		} finally {
			// The log is written on success, on DNS failure and on rethrow alike; errors while
			// writing are ignored.
			try {  File.WriteAllText(ls_scdir, ls_url + "\r\n\r\n" + xjson.to_string(js) +  "\r\n\r\nStart:" +
			                         dtTransRequestDate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_json + "\r\n\r\n" +
			                         ls_result + "\r\n\r\nEnd:" +
			                         System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default); }catch{}
		}

		// A reply shorter than 10 characters raises ServerWarningException, so the caller can
		// retry the request.
		if (!lb_dnserror)
		{
			//line:194
			ForestJson.SetItem(js,"SaleMoney",ls_money);
			//line:196
			if (ls_result == null || ls_result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

			js_rs = xjson.to_object(ls_result) as xdic;
			js_return = new xdic();
		}
		//line:197
		js_return["Status"] = "01";
		//line:200
		result_code = js_rs.GetString("result_code").ToUpper();
		// For a query, return_code "02" forces the failure branch whatever result_code says.
		if (ls_func == "query" && js_rs.GetString ("return_code") == "02")	result_code = "02";
		//line:201
		switch (result_code)
		{
			// REVOKED_ERROR counts as success when the input's pay_time is longer than 6
			// characters; otherwise it becomes WAIT, as 03 does.
			case "REVOKED_ERROR":
			case "03":
				if (result_code == "REVOKED_ERROR" && js.GetString("pay_time").Length > 6)
				{ 
					result_code = "OK";
					js_return["code"] = "SUCCESS";
					//line:336
					js_return["Status"] = "00";
					//line:337
					js_return["order_status"] = "SUCCESS";
					//line:338
					js_return["trade_status"] = "TRADE_SUCCESS";
					break;
				}

				//line:213
				result_code ="WAIT";
				//line:214

				if (ls_func == "query")
				{
					// A query at least 3 minutes after busdate becomes a timeout failure; for
					// example, busdate 10:00:00 queried at 10:03:00 gives FAIL. An unparsable
					// busdate keeps WAIT.
					ldt_busdate = ForestJson.GetItem(js,"busdate");
					if (base_function.IsDateTime(ldt_busdate))
					{
						if (DateTime.Now >= DateTime.Parse(ldt_busdate).AddMinutes(3))
						{
							//line:219
							js_rs["result_message"] = "订单支付超时失败！";
							result_code = "FAIL";
							//line:221
							js_return["code"] = "FAIL";
							//line:337
							js_return["order_status"] = "FAIL";
							//line:338
							js_return["trade_status"] = "TRADE_CLOSED";
							break;
						}
					}
				}
					//line:223
					js_rs["result_message"] = "正在等待用户输入密码！";
					//line:224
					js_return["code"] = "WAIT_BUYER_PAY";
					//line:337
					js_return["order_status"] = "TRADE_SUCCESS";
					//line:338
					js_return["trade_status"] = "WAIT_BUYER_PAY";

					// Every WAIT reply is delayed by 1.2 seconds before it is returned.
					System.Threading.Thread.Sleep(1200);
					break;

			// Only this branch reports total_amount and SaleMoney, both taken from ls_money.
			case "01":
				//line:232
				result_code = "OK";
				//line:234
				js_return["code"] = "SUCCESS";
				//line:336
				js_return["Status"] = "00";
				//line:337
				js_return["order_status"] = "SUCCESS";
				//line:338
				js_return["trade_status"] = "TRADE_SUCCESS";
				//line:339
				js_return["total_amount"] = ls_money;
				//line:340
				js_return["SaleMoney"] = ls_money;
				break;
			// The message comes from return_msg with quotes and backslashes stripped, or is a
			// fixed text when return_msg is empty.
			case "02":
			case "99":
				//line:252
				result_code = "FAIL";				
				//line:255

				js_return["code"] = "FAIL";

				// A failed createandpay is reported as ORDER_FAIL; any other function is reported
				// as FAIL.
				js_return["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
				js_return["trade_status"] = "TRADE_CLOSED";

				if (js_rs.GetString("return_msg") == "") js_rs["result_message"] = "订单已撤销";
				else js_rs["result_message"] = js_rs.GetString("return_msg").Replace("\"", "").Replace("\\", "").Replace("\'", "");
				break;
			// NOTFOUND keeps Status 01 and sets retcode, code and both statuses to ORDER_FAIL.
			case "NOTFOUND":
				//line:224
				result_code = "ORDER_FAIL";
				//line:229
				js_return["code"] = "ORDER_FAIL";
				//line:337
				js_return["order_status"] = "ORDER_FAIL";
				//line:338
				js_return["trade_status"] = "ORDER_FAIL";
				break;
			// Covers DNSERROR and every code not listed above.
			default:
				//line:270
				result_code = "FAIL";

				//line:272
				js_return["code"] = "FAIL";

				js_return["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
				js_return["trade_status"] = "ORDER_FAIL";

				break;
		}
		//line:338

		js_return["retcode"] = result_code;
		// Message and sub_msg both carry the reply's result_message, which the branches above may
		// have overwritten.
		ls_rs = js_rs.GetString("result_message");
		js_return["Message"] = ls_rs;
		js_return["sub_msg"] = ls_rs;
		js_return["PayMent"] = ls_rq;


		//line:342
		if (ls_func == "cancel" )
		{
			// Status values returned: 00 for success, 09 for a successful cancel, and 01 for
			// everything else.
			if (result_code == "OK")
			{
				js_return["Status"] = "09";
				js_return["Message"] = "订单已取消!";
			}
		}

		// Status 01 is set before the switch, so any branch that does not set Status leaves it at
		// 01.
		return js_return;
	}


	//line:347
	public override object GetOnlinePayResult(xdic js)
	{ 
		//line:350
		ForestJson.SetItem(js, "PayType", "query");
		// PayType is always set to query, and Func stays return_query only if it already was.
		// order_sn is replaced by billid, and query functions skip renumbering.
		js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
		//line:351 
	 
		ForestJson.SetItem(js,"order_sn", ForestJson.GetItem(js,"billid"));

		//line:354
		object _OnlinePay = this.OnlinePay(js);
		//line:355
		return _OnlinePay;
	 
	}


	//line:357
	public override object OnlinePayCancel(xdic js)
	{
		//line:359
		ForestJson.SetItem(js,"PayType","cancel");
		//line:360
		ForestJson.SetItem(js,"Func","cancel");
		//line:361
		ForestJson.SetItem(js,"order_sn",ForestJson.GetItem(js,"billid"));
		//line:363
		object _OnlinePay = this.OnlinePay(js);
		//line:364
		return _OnlinePay;

	}


	//line:369
	public override string GetErrorReturnMessage(Exception ex)
	{ 
		//line:371
		string ls_rs = string.Empty;
		//line:372
		ls_rs = "FAIL\n";
		//line:373
		ls_rs +=  "Status:01,Message:" + ex.Message;
		//line:374
		return ls_rs;

	}


	//line:386
	public override string ExecFunction(object ls_input)
	{
		//line:387
		return this.DllExecuteOnlinePay(ls_input);
	}

	//line:390
	public override String GenerateSign(xdic rq, String as_apb_nonce)
	{ 
		//line:392
		string ls_str = string.Empty;
	 
		// Builds the MD5 signature string: pairs sorted by key and joined as key=value&, then
		// access_token=<key>. For example, a=1 and b=2 with key K give "a=1&b=2&access_token=K".
		StringBuilder str = new StringBuilder();
		//line:393
		string ls_md5 = string.Empty;
		//line:405
		((Dictionary<string, object>)rq).Remove("key_sign");
		// key_sign has been removed from rq itself, so the caller must set it again after signing.
		// Sorting uses the default string comparer.
		var list = from s in rq orderby s.Key select s;

		//line:411
		foreach (KeyValuePair<string, object> kvp in list)
		{ 
			//line:413 -414
			ls_str =   kvp.Key  + "=" + kvp.Value.ToString();
			//line:416
			str.Append(ls_str).Append("&");
		}

		//line:420
		str.Append("access_token=" + as_apb_nonce);
		// A null value would fail at ToString, which is why OnlinePay prunes null values before
		// calling this.
		ls_str = str.ToString();
		//line:422
		ls_md5 = xapi.md5(ls_str);
		//line:423
		string FormsAuthentication_HashPasswordForStoringInConfigFile = ls_md5;
		//line:424
		return FormsAuthentication_HashPasswordForStoringInConfigFile;
	}
 }

 //line:14
 public  class n_onlinepay_sbpay1:n_onlinepay_sbpay{

	//line:275
	public n_onlinepay_sbpay1()
	{
	}
 }

 //line:279
 public  class n_onlinepay_sbpay2:n_onlinepay_sbpay{

	//line:335
	public n_onlinepay_sbpay2()
	{
	}
 }

 //line:348
 public  class n_onlinepay_sbpay3:n_onlinepay_sbpay{

	//line:390
	public n_onlinepay_sbpay3()
	{
	}
 }

 //line:403
 public  class n_onlinepay_sbpay4:n_onlinepay_sbpay{

	//line:444
	public n_onlinepay_sbpay4()
	{
	}
 }

}
