/*
 * Sends scan-code payment, query and cancel/close requests to a remote payment gateway as signed
 * form posts, then turns the gateway's reply into the caller's status fields. OnlinePay does all
 * the work. It fills missing values in the incoming xdic, builds a nested biz_content holding only
 * the fields the operation allows, and signs the sorted parameters with RSA. It then posts them,
 * writes a log file, and maps biz_state, response_status and order_status to retcode, code and
 * trade_status. GetOnlinePayResult and OnlinePayCancel set PayType/Func and copy billid into
 * order_sn, then call OnlinePay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
	/// <summary>
	/// 接口调用类
	/// </summary>
	public class n_onlinepay_jhxyd : n_onlinepay
   {
		/// <summary>
		/// Base address for the POST; each operation's path is appended to it, but only the path,
		/// not this base, goes into the string that is signed.
		/// </summary>
		internal string url { get; set; } = "https://open.bankcomm.com";
		/// <summary>
		/// 平台对接的标识，由平台分配
		/// </summary>
		internal string app_id { get; set; }
		/// <summary>
		/// 分配给商户的编号
		/// </summary>
		internal string MerPtcId { get; set; }
		/// <summary>
		/// 平台公钥
		/// </summary>
		internal string public_key { get; set; }
		/// <summary>
		/// 使用签名方公钥对应的私钥，用于加签
		/// </summary>
		internal string private_key { get; set; }
		/// <summary>
		/// 门店名称
		/// </summary>
		public string Subject { get; set; }
		#region 接口调用函数
		/// <summary>
		/// 发起支付、查询、撤销请求
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
		public override object OnlinePay(xdic js)
		{
			// Locals are reused across stages: ls_request_format holds the order number, ls_value
			// the operation, bank the formatted amount, ls_sql the allowed body fields, ls_post
			// the URL-encoded body and lsb_decode the raw string that gets signed.
			string ls_value = string.Empty, ls_sql = string.Empty, ls_data = string.Empty, ls_request_format = "";
			string ls_return = string.Empty,bank=string.Empty,ls_url="",ls_data_sp="",ls_token="",ls_message="",ls_msg="",ls_pay="";
			string ls_method = "POST",ls_post="",ls_sp=string.Empty,ls_request_file="",ls_result_file="",ls_state="",ls_prefix="",ls_scan_no="";
			xdic ldic = new xdic(), ldic_request_format = null,ldic_key=new xdic(),ldic_return = null;
			StringBuilder lsb_decode = new StringBuilder();
			object[] lar_item = null;
			string ls_cur = "";
			string ls_ret_scpay_image="";
			#region 预处理
			#region 预处理
			// A null or empty Subject falls back to a fixed default; the value is written into js
			// and later sent as tran_content.
			ls_sp = Subject == null ? "" : Subject;
			if (ls_sp == string.Empty)
				ls_sp = "微信支付付款";
			Jalmevik.Forest.ForestJson.SetItem(js, "subject",ls_sp);
			#endregion
			// The nonce is a GUID with its dashes removed plus the current ticks, cut to the first
			// 32 characters of that concatenation.
			Jalmevik.Forest.ForestJson.SetItem(js, "nonce_str",(Jalmevik.Forest.base_function.GenerateGUID().Replace("-","") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

			//转换&convert
			ls_cur = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");//金额
			// ls_cur keeps the caller's amount so it can be written back to js and echoed in the
			// result as SaleMoney and total_amount; a missing or non-numeric SaleMoney falls back
			// to sum_pay.
			if (ls_cur == string.Empty || !base_function.IsNumber(ls_cur))
				ls_cur = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");

			ls_request_format = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn"); //订单号
			// The 20-character limit is checked on order_sn as given, before the billid fallback
			// below.
			if (ls_request_format.Length > 20)
				throw new Exception("订单号长度超长!");
			if (ls_request_format == string.Empty)
			{
				ls_request_format = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
				js["order_sn"] = ls_request_format;
			}
			// Func takes priority over PayType; the operation switch recognises only createandpay,
			// query, close and cancel.
			ls_value= Jalmevik.Forest.ForestJson.GetItem(js, "Func");
			if (ls_value == string.Empty)
			ls_value= Jalmevik.Forest.ForestJson.GetItem(js, "PayType");

			// cur_pay is taken from the first non-empty of total_fee, SaleMoney, pay_total and
			// Total; each later step runs only if the earlier ones left it empty.
			if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
			{
				js["cur_pay"] = js["total_fee"];
				if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["SaleMoney"];
				}
				if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["pay_total"];
				}
				if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["Total"];
				}
			}
			//auto
			if (ls_request_format.Length < 10 && ls_value == "createandpay")
			{
				// For createandpay, an order number under 10 characters is replaced by a
				// 20-character one: with an 18-digit tick count, the prefix is the first 2
				// characters of the yyyyMMddHHmmssfff timestamp, giving e.g. "20" + ticks.
				ls_request_format = DateTime.Now.Ticks.ToString();
				ls_prefix = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_request_format.Length);
				ls_request_format = ls_prefix + ls_request_format;
				Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", ls_request_format);
			}
			//call
			ls_message = Jalmevik.Forest.ForestJson.GetItem(js, "organ");
			// Organ comes from js, then from the Main/Organ option, and finally defaults to
			// "0000".
			if (ls_message == string.Empty && Options != null)
			{
				ls_message = Options.GetString("Main", "Organ");
				Jalmevik.Forest.ForestJson.SetItem(js, "organ", ls_message);
			}
			if (ls_message == string.Empty)
				Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");
			ls_scan_no = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");
			// The first two characters of ScanPayNo choose bankType; "62" and "01" set only
			// ls_token, and unlisted prefixes leave bankType untouched.
			if (ls_scan_no != string.Empty)
			{
				//01-数字货币 13 微信 28 支付宝 62 云闪付，JD翼支付 91QQ xx百度  
				switch (ls_scan_no.Substring(0, 2))
				{
					case "28":
						ls_token = "支付宝";
						js["bankType"] = "ALIPAY";
						break;
					case "13":
						ls_token = "微信";
						js["bankType"] = "WX";
						break;
					case "91":
						ls_token = "QQ";
						js["bankType"] = "QQ";
						break;
					case "62":
						ls_token = "银联云闪付";
						break;
					case "JD":
						ls_token = "翼支付";
						js["bankType"] = "JS";
						break;
					case "01":
						ls_token = "数币";
						break;
					case "xx":
						ls_token = "百度";
						js["bankType"] = "3";
						break;
				}

			}

			#endregion
			//处理&process
			if (MerPtcId == null || MerPtcId == string.Empty)
				throw new ServerWarningException("未能获取MerPtcId，不能完成支付！");
			//赋值
			ldic = new xdic();
			lsb_decode = new StringBuilder();
			ls_post = string.Empty;
			// Each case sets the allowed body field list, tran_scene and the API path; an
			// unrecognised operation leaves ls_sql and ls_url empty.
			switch (ls_value)
			{
				case "createandpay"://扫码支付
					if (!((ls_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay")) != string.Empty) || !base_function.IsNumber(ls_pay))
					{
						throw new Exception("微支付不允许空刷！");
					}

					// The amount is formatted with two decimals, e.g. "12.5" becomes "12.50"; bank
					// is only set here, so other operations carry an empty total_amount, which
					// their field list filters out.
					bank = decimal.Parse(ls_pay).ToString("0.00");
					if (decimal.Parse(ls_pay) <= 0)
						throw new Exception("收银金额错误！");
					ls_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
					if (base_function.IsNumber(ls_pay))
					js["Total"] = ls_pay;
					ls_sql = "valid_period,scan_code_text,terminal_info,currency,tran_scene,ip,mer_ptc_id,mer_trade_time,mer_trade_date,shop_id,pay_mer_tran_no,total_amount,location,tran_content,term_info";
					ldic["tran_scene"] = "B2C-API-SCANCODE";
					ls_url = "/api/pmssMpng/MPNG210002/v1";

					break;
				case "query":
					ls_sql = "mer_trade_date,pay_mer_tran_no,tran_scene,mer_ptc_id";
					ldic["tran_scene"] = "B2C-API-SCANCODE";
					ls_url = "/api/pmssMpng/MPNG020702/v1";
			
					break;
				case "close":
				case "cancel":
					ls_sql = "mer_trade_date,pay_mer_tran_no,mer_ptc_id,close_mer_tran_no";
			
					ldic["tran_scene"] = "";
					// Closing reuses the merchant order number as the close request number.
					ldic["close_mer_tran_no"] = ls_request_format;
					ls_url = "/api/pmssMpng/MPNG020705/v1";
					break;
			}
		
			//处理ldic
			ls_sql = ","+ls_sql.ToLower()+",";

			// Every candidate field is set for every operation, and the filter below drops those
			// not listed; a query, for example, keeps only mer_trade_date, pay_mer_tran_no,
			// tran_scene and mer_ptc_id.
			ldic["valid_period"] = DateTime.Now.AddMinutes(3).ToString("yyyyMMddHHmmss");//二维码有效期，格式 yyyyMMddhhmmss
			ldic["scan_code_text"] = js.GetString("ScanPayNo");//支付二维码信息
			ldic["terminal_info"] = "";//客户端浏览器信息
			ldic["currency"] = "CNY";
			ldic["ip"] = "127.0.0.1";
			ldic["mer_ptc_id"] = MerPtcId;
			// Trade date and time come from busdate in js, not from the current clock.
			ldic["mer_trade_time"] = js.GetDateTime("busdate").ToString("HHmmss");
			ldic["mer_trade_date"] = js.GetDateTime("busdate").ToString("yyyyMMdd");
			ldic["pay_mer_tran_no"] = ls_request_format;//订单号
			ldic["total_amount"] = bank;//订单金额
			ldic["location"] = "OFFLINE";
			ldic["tran_content"] = ls_sp;

			//去掉不存在的参数
			lar_item = ldic.Keys.ToArray();
			foreach (string ls_key in lar_item)
			{

				if (ls_sql.IndexOf("," + ls_key + ",") < 0)
					ldic.Remove(ls_key);
			}
			// biz_content is nested as {req_head:{trans_time,version}, req_body:filtered fields}.
			ldic_key = new xdic();
			ldic_key["trans_time"] = DateTime.Now.ToString("yyyyMMddHHmmss");
			ldic_key["version"] = "V-1.0";
			ldic_request_format = new xdic();
			ldic_request_format["req_head"] = ldic_key;
			ldic_request_format["req_body"] = ldic ;

			// A sorted dictionary makes both the signed string and the post body list parameters
			// in key order: app_id, biz_content, charset, fmt_type, msg_id, timestamp.
			SortedDictionary<string, object> par= new SortedDictionary<string, object>();
			par["app_id"] = app_id;
			par["msg_id"] = xapi.nonce();//请求唯一标识
			par["fmt_type"] = "json";
			par["charset"] = "UTF-8";
			par["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");//时间戳 格式：yyyy-MM-dd HH:mm:ss
			par["biz_content"] = ldic_request_format;
			// One pass builds both strings: lsb_decode with raw values for signing and ls_post
			// with URL-encoded values for sending; biz_content is serialised to JSON in both.
			foreach (KeyValuePair<string, object> kvp in par)
			{

				switch (kvp.Key)
				{
					case "biz_content":
						lsb_decode.Append(kvp.Key + "=" + xjson.to_string(kvp.Value) + "&");
						ls_post += kvp.Key + "=" + Jalmevik.Forest.n_httpobject.urlencode(xjson.to_string(kvp.Value)) + "&";
						break;
					default:
						lsb_decode.Append(kvp.Key + "=" + kvp.Value.ToString() + "&");
						ls_post += kvp.Key + "=" + Jalmevik.Forest.n_httpobject.urlencode(kvp.Value.ToString()) + "&";
						break;
				}
			}
			// Drops the trailing '&'; par is never empty here, so there is always one to remove.
			lsb_decode.Length--;
			//签名
			 ls_data_sp = GenerateSign(ls_url+"?" + lsb_decode.ToString(), private_key, "RSA");
			par["sign"] = ls_data_sp;

			ldic_return = null;
			try
			{
				//记录结果
				ls_request_file = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				if (!Directory.Exists(ls_request_file)) Directory.CreateDirectory(ls_request_file);
				ls_request_file += ls_request_format + "_" + DateTime.Now.Ticks.ToString() + ".txt";
				{
					// sign is appended last to the already encoded body.
					ls_post += "sign=" + n_httpobject.urlencode(ls_data_sp);
				ls_data = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url + ls_url, ls_method, null, ls_post, null, null, 2);
		}
				
			}
			catch (Exception hookEx)
			{
				// The exception text is kept in ls_data so the finally block logs it.
				ls_data = hookEx.Message + "\r\n\r\n" + hookEx.StackTrace;

				// Only for createandpay, a DNS resolution failure becomes a synthetic response
				// with biz_state "F" and rsp_code DNSERROR, so the mapping below reports
				// ORDER_FAIL; every other error is rethrown after logging.
				if (ls_value == "createandpay" && (hookEx.Message.IndexOf("未能解析此远程名称") >= 0 || hookEx.Message.IndexOf("The remote name could not be resolve") >= 0))
				{
					xdic ldic_err = new xdic();
					ldic_err["biz_state"] = "F";
					ldic_err["rsp_code"] = "DNSERROR";
					ldic_err["rsp_msg"] = hookEx.Message.Replace("'", "");
					ldic_return = new xdic("rsp_biz_content", ldic_err);
				}
				else
					throw hookEx;
			}
			finally
			{
				// Runs on success and on failure, recording the input js, parameters, post body,
				// response or error, signed string and signature.
				System.IO.File.WriteAllText(ls_request_file, url + ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n原始数据:\r\n" + xjson.to_string(par) + "\r\n\r\n请求数据:\r\n" + ls_post + "\r\n\r\n返回结果:\r\n" + ls_data + "\r\n\r\n签名数据:\r\n" + ls_url + "?" + lsb_decode.ToString() + "\r\n\r\n签名结果:\r\n" + ls_data_sp, Encoding.Default);
			}
			// A null ldic_return means a real response arrived: SaleMoney in js is restored to the
			// saved amount and the JSON reply is parsed.
			if (ldic_return == null)
			{
				Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", ls_cur);
				ldic_return = xjson.to_object(ls_data) as xdic;
			}





			// The mapping works in layers: biz_state "F" fails at once; otherwise
			// rsp_head.response_status decides ("F" fail, "S" OK, anything else wait).
			ldic = ldic_return["rsp_biz_content"] as xdic;
			ls_state = ldic.GetString("biz_state");
		switch (ls_state)
		{
			case "F":
				ls_state = "ORDER_FAIL";
				ldic_return["code"] = "ORDER_FAIL";
				ldic_return["order_status"] = "ORDER_FAIL";
				ldic_return["trade_status"] = "ORDER_FAIL";
				ldic_return["result_message"] = ldic_return["TranStateMsg"];
				break;
			default://S
				ls_state = "WAIT";
				ldic_return["result_message"] = "正在等待用户输入密码！";
				ldic_return["code"] = "WAIT_BUYER_PAY";
				ldic_return["order_status"] = "TRADE_SUCCESS";
				ldic_return["trade_status"] = "WAIT_BUYER_PAY";
				// ldic_key is reused here to hold the response header.
				ldic_key= ldic["rsp_head"] as xdic;
				ls_state = ldic_key.GetString("response_status");
				switch (ls_state)
				{
					case "F":
						ls_state = "ORDER_FAIL";
						ldic_return["code"] = "ORDER_FAIL";
						ldic_return["order_status"] = "ORDER_FAIL";
						ldic_return["trade_status"] = "ORDER_FAIL";
						ldic_return["result_message"] = ldic_key["response_msg"];
						break;
					case "S":
						ls_state = "OK";
						ldic_return["code"] = "SUCCESS";
						ldic_return["Status"] = "00";
						ldic_return["order_status"] = "SUCCESS";
						ldic_return["trade_status"] = "TRADE_SUCCESS";
						break;
					default:
						ls_state = "WAIT";
						ldic_return["result_message"] = "正在等待用户输入密码！";
						ldic_return["code"] = "WAIT_BUYER_PAY";
						ldic_return["order_status"] = "TRADE_SUCCESS";
						ldic_return["trade_status"] = "WAIT_BUYER_PAY";
						break;
				}
				// These states override the header result, so a successful header with a refunded
				// order, or a CLOSED order outside a cancel, is reported as a failure.
				if (ls_state != "ORDER_FAIL" && (ls_value=="query" || ls_value == "cancel" || ls_value == "close"))
				{
					// For query, cancel and close with a header that did not fail,
					// rsp_body.order_status decides the final state.
					ldic_key = ldic["rsp_body"] as xdic;
					ls_state = ldic_key.GetString("order_status");
					switch (ls_state)
					{
						case "REFUNDED":
						case "REFUNDALL":
							ls_state = "ORDER_FAIL";
							ldic_return["code"] = "ORDER_FAIL";
							ldic_return["order_status"] = "ORDER_FAIL";
							ldic_return["trade_status"] = "ORDER_FAIL";
							ldic_return["result_message"] = ldic_key["response_msg"];
							break;
						case "CLOSED":
							// A CLOSED order counts as success (retcode OK, code SUCCESS) only for
							// cancel; for query or close retcode becomes FAIL.
							ls_state = ls_value == "cancel" ? "OK" : "FAIL";
							ldic_return["code"] = ls_state == "OK" ? "SUCCESS" : "FAIL";
							ldic_return["order_status"] = ls_value == "createandpay" ? "ORDER_FAIL": "FAIL";
							ldic_return["trade_status"] = "TRADE_CLOSED";
							ldic_return["result_message"] = "订单已撤销";
							break;
						// Matches the gateway's status string exactly as it is sent.
						case "PAIED":
							ls_state = "OK";
							ldic_return["code"] = "SUCCESS";
							ldic_return["Status"] = "00";
							ldic_return["order_status"] = "SUCCESS";
							ldic_return["trade_status"] = "TRADE_SUCCESS";
							break;
						// INITIAL, WAITPAY and any unlisted status are all reported as waiting for
						// the buyer.
						case "INITIAL":
						case "WAITPAY":
						default:
							ls_state = "WAIT";
							ldic_return["result_message"] = "正在等待用户输入密码！";
							ldic_return["code"] = "WAIT_BUYER_PAY";
							ldic_return["order_status"] = "TRADE_SUCCESS";
							ldic_return["trade_status"] = "WAIT_BUYER_PAY";
							break;
					}
				}
				break;

		}
			// The raw rsp_biz_content is removed; other top-level response keys are returned
			// alongside the mapped fields, and retcode is one of ORDER_FAIL, OK, WAIT or FAIL.
			ldic_return.Remove("rsp_biz_content");
			ldic_return["SaleMoney"] = ls_cur;
			ldic_return["total_amount"] = ls_cur;
		ldic_return["retcode"] = ls_state;
			// Message is copied from result_message first so that a successful cancel can override
			// it.
			ldic_return["Message"] = ldic_return["result_message"];
			if (ls_value == "cancel")
			{
				if (ls_state == "OK")
				{
					// A successful cancel replaces Status "00" with "09".
					ldic_return["Status"] = "09";
					ldic_return["Message"] = "订单已取消!";
				}
			}
			else
			{
				if (ls_state == "OK")
					ldic_return["SaleMoney"] = ls_cur;
			}
			return ldic_return;
		}
		/// <summary>
		/// 获取支付结果
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
		public override object GetOnlinePayResult(xdic js)
		{
			// Turns the call into a query; Func stays "return_query" if the caller set it,
			// otherwise it becomes "query", and order_sn is replaced by billid.
			Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
			object obj = OnlinePay(js);
			return obj;
		}
		/// <summary>
		/// 撤销支付
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
		public override object OnlinePayCancel(xdic js)
		{
			// PayType and Func are both set so the close/cancel branch runs, with billid as the
			// order number.
			Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
			Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
			Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
			object obj = OnlinePay(js);
			return obj;
		}
		/// <summary>
		/// 支付错误返回信息
		/// </summary>
		/// <param name="ex"></param>
		/// <returns></returns>
		public override string GetErrorReturnMessage(Exception ex)
		{
			string ls_msg = string.Empty;
			ls_msg = "FAIL\n";
			// Produces e.g. "FAIL\nStatus:01,Message:timeout".
			ls_msg += "Status:01,Message:" + ex.Message;
			return ls_msg;
		}
		/// <summary>
		/// 获取签名数据
		/// </summary>
		/// <param name="ls_str"></param>
		/// <param name="as_apb_nonce"></param>
		/// <param name="as_type"></param>
		/// <param name="as_keepword"></param>
		/// <returns></returns>
		public override string GenerateSign(string ls_str, string as_apb_nonce,string as_type="",string as_keepword="")
		{
			string ls_sign = string.Empty;
			// The text is signed as UTF-8 bytes with SHA-256 and the Base64 signature is returned;
			// any as_type other than "RSA" returns an empty string.
			byte[] data = Encoding.GetEncoding("UTF-8").GetBytes(ls_str);
			switch (as_type)
			{
				case "RSA":
					var rsa = DecodePemPrivateKey(as_apb_nonce);
					var sha256 = new System.Security.Cryptography.SHA256CryptoServiceProvider();
					var signature = rsa.SignData(data, "SHA256");
					ls_sign = Convert.ToBase64String(signature);
					break; 
			}
		 	return ls_sign;
		}
		#endregion
	}
}
