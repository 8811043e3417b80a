/*
 * Builds, signs and sends scan-to-pay requests to a payment gateway, then turns its JSON reply
 * into the status fields the rest of the program reads. OnlinePay first normalizes the request
 * dictionary: the amount in cents, the order number, organ, payment label and line items. It then
 * picks a query-string template by Func or PayType, fills each {key} placeholder from the
 * dictionary, signs it with AppSecret, posts it and logs the request and reply to a dated file.
 * The reply's code, and then its trade_state, are mapped onto code, order_status, trade_status,
 * Status and retcode. GetOnlinePayResult and OnlinePayCancel only preset PayType, Func and
 * order_sn before calling OnlinePay, while ResultToTable turns a reconciliation reply's
 * order_lists into one SQL replace statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using System.IO;
using System.Web.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_lxhf : n_onlinepay
	{
		/// <summary>
		/// Read from sys_config at the start of each OnlinePay call when sys_config is set;
		/// otherwise the value left by an earlier call is reused.
		/// </summary>
		internal string AppID { get; set; }
		/// <summary>
		/// Signing key passed to GenerateSign; loaded the same way as AppID.
		/// </summary>
		internal string AppSecret { get; set; }
		/// <summary>
		/// When null or empty, the openid parameter is cut out of the request template; otherwise
		/// its value is written into the request dictionary.
		/// </summary>
		internal string OpenId { get; set; }
		/// <summary>
		/// Static, so one value is shared by all instances; when it is empty, OnlinePay falls back
		/// to the WeiXin/subject option and then to a fixed default text.
		/// </summary>
		public static string Subject { get; set; }
		public void CreateAndPay(string ls_input)
		{
		}
		/// <summary>
		/// Mutates js in place, so the normalized keys it writes (subject, nonce_str, appid,
		/// cur_pay, SaleMoney, order_sn, organ, salesitems) stay visible to the caller after it
		/// returns.
		/// </summary>
		public override object OnlinePay(xdic js)
		{
			// A 17-character timestamp; only its leading characters are used when a 20-character
			// order number is generated below.
			const string DtFrmt = "yyyyMMddHHmmssfff";
			//pay_type 0-微信 1-支付宝

			string result;
			string WeiXinAPIUrl = string.Empty;
			string OpenID = string.Empty;
			string BillID = string.Empty;
			string PayMent = ForestJson.GetItem(js, "payment");
			string TradeNo = string.Empty;
			string Token = string.Empty;
			string AuthToken = string.Empty;
			string httpMethod = "POST";
			string AliOrWeiXinPay = string.Empty;
			string subject = string.Empty;
			string sing_string = string.Empty;
			string body = string.Empty;
			string sing_string_url = string.Empty;
			string err_msg = string.Empty;
			string ret_msg = string.Empty;
			string url_sign = string.Empty;
			string partner_sign = string.Empty;
			string notify_id = string.Empty;

			string cur_pay = string.Empty;
			string totalfee = string.Empty;
			string trade_state = string.Empty;
			double f_cur_pay = 0;
			xdic result_json_total = null;
			string result_message = string.Empty;
			string sign_string = string.Empty;
			string organ = string.Empty;
			bool trade_finished = false;
			bool pay_timeout = false;

			string strLog = string.Empty;
			string logdir = string.Empty;

			List<xdic> li = null;

			subject = Subject == null ? string.Empty : Subject;
			if (subject == string.Empty) subject = Options.GetString("WeiXin", "subject");
			if (subject == string.Empty) subject = "微信支付付款";

			// Without sys_config, AppID and AppSecret keep whatever the previous call loaded.
			if (sys_config != null)
			{
				AppID = Jalmevik.Forest.ForestJson.GetItem(sys_config, "AppID");
				AppSecret = Jalmevik.Forest.ForestJson.GetItem(sys_config, "SecretKey");
			}

			ForestJson.SetItem(js, "subject", subject);
			// Dash-free GUID followed by the current tick count, cut to 32 characters, so each
			// request is signed with a fresh value.
			ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
			ForestJson.SetItem(js, "appid", AppID);

			// cur_pay is taken from total_fee, then SaleMoney, then Total, stopping at the first
			// non-empty one.
			if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
			{
				js["cur_pay"] = js["total_fee"];
				if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["SaleMoney"];
				}
				if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["Total"];
				}
			}

			// SaleMoney is rewritten as whole cents for the gateway, e.g. "12.5" becomes "1250";
			// tmpSaleMoney keeps the unconverted value so it can be restored after the call. If
			// SaleMoney is empty or not numeric, sum_pay is used instead.
			if (ForestJson.GetItem(js, "SaleMoney") == string.Empty) js["SaleMoney"] = js["cur_pay"];
			string tmpSaleMoney = ForestJson.GetItem(js, "SaleMoney");
			if (tmpSaleMoney == string.Empty || !base_function.IsNumber(tmpSaleMoney))
				tmpSaleMoney = ForestJson.GetItem(js, "sum_pay");

			if (tmpSaleMoney != string.Empty)
				ForestJson.SetItem(js, "SaleMoney", (double.Parse(tmpSaleMoney) * 100).ToString("0"));

			// order_sn is preferred; billid is the fallback and is copied back into order_sn.
			BillID = ForestJson.GetItem(js, "order_sn");
			if (BillID == string.Empty)
			{
				BillID = ForestJson.GetItem(js, "billid");
				js["order_sn"] = BillID;
			}
			// The 20-character limit applies to the supplied number; numbers generated below are
			// built to exactly 20.
			if (BillID.Length > 20) throw new Exception("订单号长度超长!");
			AliOrWeiXinPay = ForestJson.GetItem(js, "Func");
			if (AliOrWeiXinPay == string.Empty)
				AliOrWeiXinPay = ForestJson.GetItem(js, "PayType");



			// With an 18-digit tick count, only the first 2 timestamp characters are kept, giving
			// 2 + 18 = 20 characters.
			if (BillID.Length < 10 && AliOrWeiXinPay == "createandpay")
			{
				sing_string = DateTime.Now.Ticks.ToString();
				body = DateTime.Now.ToString(DtFrmt).Substring(0, 20 - sing_string.Length);
				BillID = body + sing_string;
				ForestJson.SetItem(js, "order_sn", BillID);
			}

			// organ comes from the request, then the Main/Organ option, and finally "0000" when
			// both are empty.
			organ = ForestJson.GetItem(js, "organ");
			if (organ == string.Empty)
			{
				organ = Options.GetString("Main", "Organ");
				ForestJson.SetItem(js, "organ", organ);
			}
			if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

			// The first two digits of ScanPayNo pick the payment label; "28" and "10" to "15" also
			// force pay_type to "1" or "0". "51" and "01" change only the label, and any other
			// prefix leaves both untouched.
			sing_string = ForestJson.GetItem(js, "ScanPayNo");
			if (sing_string != string.Empty)
			{
				switch (sing_string.Substring(0, 2))
				{
					case "28":
						PayMent = "支付宝";
						js["pay_type"] = "1";
						break;
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						PayMent = "微信";
						js["pay_type"] = "0";
						break;
					case "51":
						PayMent = "翼支付";
						break;
					case "01":
						PayMent = "数币";
						break;
					default:
						break;
				}
			}
			// Existing items get the gateway's field names added in place; price is the unit price
			// sum_sell / amount rounded to 2 places, e.g. 10 / 3 gives 3.33.
			li = js["salesitems"] as List<xdic>;
			if (li != null)
			{
				foreach (xdic js1 in li)
				{
					js1["goods_id"] = js1["barcode"];
					js1["goods_name"] = js1["name"];
					js1["quantity"] = js1.GetDecimal("amount");
					js1["price"] = Math.Round(js1.GetDecimal("sum_sell") / js1.GetDecimal("amount"), 2);
				}
			}
			else
			{
				js["salesitems"] = js["organ"];
				if (js["goodsinfo"] != null && js["goodsinfo"] is string)
				{
					li = new List<xdic>();
					// Entries are split on ',' or ';' and each is "barcode|name|amount|sum_sell",
					// after & = " ' are stripped. Entries without exactly four non-empty fields
					// are skipped, e.g. "6901|Tea|2|7" yields price 3.5.
					string[] goodslist = Jalmevik.Forest.ForestJson.GetItem(js, "goodsinfo").Replace(";", ",").Replace("&", "").Replace("=", "").Replace("\"", "").Replace("'", "").Split(',');
					foreach (string gInfo in goodslist)
					{
						string[] oneinfo = gInfo.Split('|');
						if (oneinfo.Length != 4) continue;
						// barcode:oneinfo[0]; name:oneinfo[1]; amount:oneinfo[2]; sum_sell:oneinfo[3]
						if (oneinfo[0] == string.Empty || oneinfo[1] == string.Empty || oneinfo[2] == string.Empty || oneinfo[3] == string.Empty) continue;
						xdic js1 = new xdic();
						js1["barcode"] = oneinfo[0];
						js1["name"] = oneinfo[1];
						js1["amount"] = oneinfo[2];
						js1["sum_sell"] = oneinfo[3];

						js1["goods_id"] = js1["barcode"];
						js1["goods_name"] = js1["name"];
						js1["quantity"] = js1.GetDecimal("amount");
						js1["price"] = Math.Round(js1.GetDecimal("sum_sell") / js1.GetDecimal("amount"), 2);
						li.Add(js1);
					}
					// Only reached when goodsinfo is a string; otherwise salesitems keeps the
					// organ value set above.
					js["salesitems"] = li;
				}
			}

			// Each template is a query string whose {key} placeholders are filled from js below,
			// and the URL is the matching endpoint. "query" and "refresh" share one endpoint, and
			// any other Func leaves both the template and the URL empty.
			switch (AliOrWeiXinPay)
			{
				case "createandpay":
					totalfee = ForestJson.GetItem(js, "cur_pay");
					// Rejects a missing, non-numeric or non-positive amount before anything is
					// sent.
					if (totalfee == string.Empty || base_function.IsNumber(totalfee) == false) throw new Exception("微支付不允许空刷！");
					f_cur_pay = double.Parse(totalfee);
					if (f_cur_pay <= 0) throw new Exception("收银金额错误！");
					sing_string = "appid={appid}&attach={organ}&auth_code={ScanPayNo}&body={subject}&detail={salesitems}&discountable_amount=0&nonce_str={nonce_str}&openid={openid}&out_trade_no={order_sn}&pay_type={pay_type}&sign={sign}&total_amount={SaleMoney}&version=V1.0";
					sing_string_url = "http://openapi.isenruan.com/haipay/micropay";
					break;
				case "query_old":
					sing_string = "appid={appid}&nonce_str={nonce_str}&out_trade_no={order_sn}&sign={sign}&version=V1.0";
					sing_string_url = "http://openapi.isenruan.com/haipay/query";
					break;
				case "cancel":
					sing_string = "appid={appid}&nonce_str={nonce_str}&openid={openid}&out_refund_no=&out_trade_no={order_sn}&refund_fee={SaleMoney}&sign={sign}&version=V1.0";
					sing_string_url = "http://openapi.isenruan.com/haipay/refund";
					break;
				case "query":
				case "refresh":
					sing_string = "appid={appid}&nonce_str={nonce_str}&out_trade_no={order_sn}&sign={sign}&version=V1.0";
					sing_string_url = "http://openapi.isenruan.com/haipay/refresh";
					break;
				case "reconciliation":
					totalfee = ForestJson.GetItem(js, "busdate");
					// The time parameter is only sent when busdate parses as a date.
					if (base_function.IsDateTime(totalfee))
					{
						sing_string = "appid={appid}&nonce_str={nonce_str}&sign={sign}&time={busdate}&version=V1.0";
						sing_string_url = "http://openapi.isenruan.com/haipay/bill-order";
					}
					else
					{
						throw new ServerWarningException("查询日期无效");
					}
					break;
				default:
					break;
			}
			if (OpenId == null || OpenId == string.Empty)
			{
				sing_string = sing_string.Replace("&openid={openid}", "");
			}
			else
			{
				js["openid"] = OpenId;
			}
			// Two strings are built side by side: sing_string, with raw values, is the signing
			// input, and strLog, with URL-encoded values, becomes the posted body. A placeholder
			// with no matching key in js stays in both as literal text.
			strLog = sing_string;
			foreach (KeyValuePair<string, object> item in js)
			{
				// Keys match the template case-insensitively; keys the template does not use are
				// skipped.
				if (sing_string.ToLower().IndexOf("{" + item.Key.ToLower() + "}") < 0) continue;
				switch (item.Key.ToString())
				{
					// A salesitems list is serialized to JSON before substitution; any other
					// salesitems value falls through to the plain ToString replacement.
					case "salesitems":
						if (js["salesitems"] is List<xdic>)
						{
							try
							{
								sing_string = Regex.Replace(sing_string, "{" + item.Key + "}", global::g.xjson.to_string(item.Value), RegexOptions.IgnoreCase);
								strLog = Regex.Replace(strLog, "{" + item.Key + "}", Jalmevik.Forest.n_httpobject.urlencode(global::g.xjson.to_string(item.Value)), RegexOptions.IgnoreCase);
							}
							catch
							{
								Console.WriteLine(item.Key);
								throw;
							}
							continue;
						}
						break;
					default:
						break;
				}
				try
				{
					sing_string = Regex.Replace(sing_string, "{" + item.Key + "}", item.Value.ToString(), RegexOptions.IgnoreCase);
					strLog = Regex.Replace(strLog, "{" + item.Key + "}", Jalmevik.Forest.n_httpobject.urlencode(item.Value.ToString()), RegexOptions.IgnoreCase);
				}
				catch
				{
					Console.WriteLine(AliOrWeiXinPay);
					Console.WriteLine(item.Key);
					throw;
				}
			}

			// 计算签名
			body = GenerateSign(sing_string, AppSecret, "", "");
			// The computed signature goes only into the posted body, in place of its {sign}
			// placeholder.
			strLog = strLog.Replace("{sign}", body);
			result_json_total = null;
			try
			{
				TradeNo = Jalmevik.Forest.n_httpobject.GetWebMethodResult(sing_string_url, httpMethod, null, strLog);
				// 记录到待解析文件中
				logdir = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				// Logging errors are swallowed, so a failed write cannot fail the payment call.
				try
				{
					if (!System.IO.Directory.Exists(logdir)) System.IO.Directory.CreateDirectory(logdir);
					// Each reply gets its own file, ResultFiles/<yyyy-MM-dd>/<BillID>_<ticks>.txt,
					// holding the request body and then the reply.
					logdir = logdir + BillID + "_" + DateTime.Now.Ticks.ToString() + ".txt";
					System.IO.File.WriteAllText(logdir, strLog + "\r\n\r\n" + TradeNo, Encoding.Default);
					Console.WriteLine(TradeNo);
				}
				catch { }
			}
			catch (Exception xe)
			{
				// On createandpay, a DNS failure becomes a synthetic reply with code "DNS Error!".
				// That code hits the default case below, trade_state becomes "0", and the call
				// returns WAIT_BUYER_PAY, so the order can be queried later. Any other error
				// propagates.
				if (AliOrWeiXinPay == "createandpay" && (xe.Message.StartsWith("未能解析此远程名称:") || xe.Message.StartsWith("The remote name could not be resolve")))
				{
					result_json_total = new xdic();
					result_json_total["code"] = "DNS Error!";
					result_json_total["err_msg"] = xe.Message.Replace("'", "");
				}
				else
					throw xe;
			}
			if (result_json_total == null)
			{
				// A reply shorter than 10 characters is treated as no answer.
				if (TradeNo == null || TradeNo.Length < 10)
					throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

				// Puts back the unconverted amount, e.g. "12.5" rather than "1250".
				ForestJson.SetItem(js, "SaleMoney", tmpSaleMoney);

				result_json_total = global::g.xjson.to_object(TradeNo) as xdic;
			}

			if (result_json_total == null) throw new ServerWarningException("读取返回结果错误!");

			var code = result_json_total.GetString("code");
			// Status starts as "01" and becomes "00" only on success.
			result_json_total["Status"] = "01";

			// When no usable amount was sent, it is taken from the reply's cents, e.g.
			// total_amount 1250 gives "12.50".
			if (tmpSaleMoney == string.Empty || !base_function.IsNumber(tmpSaleMoney))
			{
				tmpSaleMoney = (result_json_total.GetDouble("total_amount") * 0.01).ToString("0.00");
				ForestJson.SetItem(js, "SaleMoney", tmpSaleMoney);
			}

			// First mapping, on the gateway code. Codes 301–308 and the listed failure codes end
			// the mapping. Code "0" does not set trade_finished, so trade_state still decides:
			// with "1" it ends OK, with "0" WAIT, and with any unlisted value FAIL. Codes "100"
			// and unknown ones force trade_state "0".
			switch (code)
			{
				case "0":
					code = "OK";
					result_json_total["Status"] = "00";
					result_json_total["code"] = "SUCCESS";
					result_json_total["order_status"] = "SUCCESS";
					result_json_total["trade_status"] = "TRADE_SUCCESS";
					break;
				case "100":
					result_json_total["trade_state"] = "0";
					break;
				case "301":
				case "302":
				case "303":
				case "308":
					// Only these err_msg texts close the order as failed; any other message under
					// these codes is reported as still waiting for the buyer.
					if (ForestJson.GetItem(result_json_total, "err_msg") == "order not exist"
						|| ForestJson.GetItem(result_json_total, "err_msg") == "交易不存在"
						|| ForestJson.GetItem(result_json_total, "err_msg") == "订单不存在"
						|| ForestJson.GetItem(result_json_total, "err_msg") == "order not exist"
						|| result_json_total.GetString("err_msg").IndexOf("付款码无效，请重新扫码") >= 0
						)
					{
						result_json_total["code"] = "FAIL";
						result_json_total["order_status"] = (AliOrWeiXinPay == "createandpay") ? "ORDER_FAIL" : "FAIL";
						result_json_total["trade_status"] = "ORDER_FAIL";
						result_json_total["trade_status"] = "TRADE_CLOSED";
					}
					else
					{
						result_json_total["code"] = "WAIT_BUYER_PAY";
						result_json_total["order_status"] = "TRADE_SUCCESS";
						result_json_total["trade_status"] = "WAIT_BUYER_PAY";
					}
					trade_finished = true;
					break;
				case "200":
				case "201":
				case "202":
				case "300":
				case "304":
				case "305":
				case "306":
				case "311":
					code = "FAIL";
					result_json_total["code"] = "FAIL";
					result_json_total["order_status"] = (AliOrWeiXinPay == "createandpay") ? "ORDER_FAIL" : "FAIL";
					result_json_total["trade_status"] = "ORDER_FAIL";
					trade_finished = true;
					break;
				default:
					result_json_total["trade_state"] = "0";
					break;
			}
			// Second mapping, on trade_state, reached only when the first did not end the result.
			if (!trade_finished)
			{
				trade_state = result_json_total.GetString("trade_state");
				switch (trade_state)
				{
					case "0":
						//订单生成,等待用户支付(trade_state返回0)
						code = "WAIT";
						// 3分钟变为失败
						if (AliOrWeiXinPay == "query")
						{
							// Only Func "query" can time out: an unpaid order whose busdate is at
							// least 3 minutes old fails, e.g. busdate 10:00:00 checked at
							// 10:03:00.
							cur_pay = ForestJson.GetItem(js, "busdate");
							if (base_function.IsDateTime(cur_pay))
							{
								if (DateTime.Now >= DateTime.Parse(cur_pay).AddMinutes(3))
								{
									pay_timeout = true;
								}
							}
						}
						if (pay_timeout)
						{
							result_json_total["result_message"] = "订单支付超时失败！";
							code = "FAIL";
							SetFailStatus(result_json_total);
						}
						else
						{
							result_json_total["code"] = "WAIT_BUYER_PAY";
							result_json_total["order_status"] = "TRADE_SUCCESS";
							result_json_total["trade_status"] = "WAIT_BUYER_PAY";
						}
						break;
					case "1":
						//支付成功(trade_state返回1)
						code = "OK";
						result_json_total["code"] = "SUCCESS";
						result_json_total["Status"] = "00";
						result_json_total["order_status"] = "SUCCESS";
						result_json_total["trade_status"] = "TRADE_SUCCESS";

						break;
					case "4":
					case "6":
						//订单已撤销!或订单异常取消(trade_state返回4、6)
						code = "FAIL";
						result_json_total["code"] = "FAIL";
						result_json_total["order_status"] = "FAIL";
						result_json_total["order_status"] = (AliOrWeiXinPay == "createandpay") ? "ORDER_FAIL" : "FAIL";
						result_json_total["trade_status"] = "TRADE_CLOSED";
						result_json_total["result_message"] = "订单已撤销";
						break;
					case "2":
						//支付失败(trade_state返回2)
						result_json_total["result_message"] = "支付失败！";
						code = "FAIL";
						SetFailStatus(result_json_total);
						break;
					case "3":
						//正在支付(trade_state返回3),
					default:
						code = "FAIL";
						result_json_total["code"] = "FAIL";
						result_json_total["order_status"] = "FAIL";
						result_json_total["order_status"] = (AliOrWeiXinPay == "createandpay") ? "ORDER_FAIL" : "FAIL";
						result_json_total["trade_status"] = "ORDER_FAIL";
						break;
				}
			}
			// retcode ends as OK, WAIT or FAIL, except for codes 301–308, which keep the gateway's
			// own code.
			result_json_total["retcode"] = code;
			// Message and sub_msg copy err_msg, which SetFailStatus replaces with a fixed failure
			// text.
			result_message = result_json_total.GetString("err_msg");
			result_json_total["Message"] = result_message;
			result_json_total["sub_msg"] = result_message;
			result_json_total["PayMent"] = PayMent;
			// A successful cancel reports Status "09". Other successful calls return SaleMoney in
			// the unconverted unit, not in cents.
			if (AliOrWeiXinPay == "cancel")
			{
				if (code == "OK")
				{
					result_json_total["Status"] = "09";
					result_json_total["Message"] = "订单已取消!";
				}
			}
			else
			{
				if (code == "OK")
					result_json_total["SaleMoney"] = tmpSaleMoney;
			}

			return result_json_total;
		}
		/// <summary>
		/// Marks a reply as failed and overwrites err_msg, so the gateway's own message is lost
		/// from Message and sub_msg.
		/// </summary>
		private static void SetFailStatus(xdic result_json_total)
		{
			result_json_total["code"] = "FAIL";
			result_json_total["order_status"] = "FAIL";
			result_json_total["order_status"] = "ORDER_FAIL";
			result_json_total["trade_status"] = "ORDER_FAIL";
			result_json_total["err_msg"] = "支付失败!";
		}
		/// <summary>
		/// Runs OnlinePay as a status query: Func stays "return_query" if it already was, else
		/// becomes "query", and order_sn is taken from billid.
		/// </summary>
		public override object GetOnlinePayResult(xdic js)
		{
			//获取支付单结果
			ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object result = OnlinePay(js);
			return result;
		}
		/// <summary>
		/// Runs OnlinePay with the "cancel" template, whose refund_fee is SaleMoney after
		/// conversion to cents.
		/// </summary>
		public override object OnlinePayCancel(xdic js)
		{
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object result = OnlinePay(js);
			return result;
		}
		/// <summary>
		/// Returns a two-line text, "FAIL" and then "Status:01,Message:&lt;exception message&gt;".
		/// </summary>
		public override string GetErrorReturnMessage(System.Exception ex)
		{
			string result = string.Empty;
			result = "FAIL\n";
			result += string.Format("Status:01,Message:{0}", ex.Message);
			return result;
		}
		/// <summary>
		/// Doubles single quotes so the value fits inside a quoted SQL literal; null becomes empty.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? string.Empty : value.Replace("'", "''");
		}
		/// <summary>
		/// Builds one "replace into order_sn" statement with one value tuple per order_lists entry,
		/// with busdate and organ taken from the top-level reply. Returns null when order_lists is
		/// empty, otherwise the StringBuilder itself.
		/// </summary>
		public override object ResultToTable(object obj)
		{
			StringBuilder sb = new StringBuilder();
			string sql = string.Empty;
			string sql_tmp = string.Empty;

			xdic js1 = obj as xdic;
			object[] ObjArr = js1["order_lists"] as object[];
			DateTime dateStart = TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));

			string busdate = string.Empty;
			string paytime = string.Empty;
			string trade_no = string.Empty;
			string order_sn = string.Empty;
			string bill_id = string.Empty;
			string organ = string.Empty;
			string posid = string.Empty;
			string receid = string.Empty;
			string receipt = string.Empty;

			string paymemt = string.Empty;
			int returngoods = 1;
			decimal sum_sell = 0;
			decimal sum_paid = 0;
			decimal sum_fee = 0;
			decimal income = 0;
			int trade_state = 0;
			int pay_type = 0;
			string store_id = string.Empty;

			int c = 0;
			long result_query_time = 0;
			organ = ForestJson.GetItem(obj as xdic, "organ");
			order_sn = "replace into order_sn(busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type) values";
			sb.Append(order_sn);
			foreach (object objOne in ObjArr)
			{
				xdic Js2 = objOne as xdic;

				//busdate
				//paytime
				//out_trade_no -> order_sn
				//trade_id -> online_sn
				//posid -> posid
				//receid -> receid
				busdate = ForestJson.GetItem(js1, "busdate");
				paytime = ForestJson.GetItem(Js2, "pay_time");
				// pay_time becomes a quoted "yyyy-MM-dd HH:mm:ss" literal, or SQL null when it
				// does not parse.
				if (base_function.IsDate(paytime))
				{
					paytime = "'" + DateTime.Parse(paytime).ToString("yyyy-MM-dd HH:mm:ss") + "'";
				}
				else
				{
					paytime = "null";
				}
				order_sn = ForestJson.GetItem(Js2, "out_trade_no");
				trade_no = ForestJson.GetItem(Js2, "trade_id");
				posid = ForestJson.GetItem(Js2, "posid");
				receid = ForestJson.GetItem(Js2, "receid");
				receipt = ForestJson.GetItem(Js2, "receipt");
				pay_type = Js2.GetInt32("pay_type");
				switch (pay_type)
				{
					case 0:
						paymemt = "微信";
						break;
					case 1:
						paymemt = "支付宝";
						break;
					default:
						paymemt = "其它";
						break;
				}
				returngoods = Js2.GetInt32("returngoods");
				// Zero or negative returngoods values are stored as 1.
				returngoods = returngoods <= 0 ? 1 : returngoods;
				sum_sell = Js2.GetDecimal("sum_sell");
				sum_paid = Js2.GetDecimal("total_amount");
				sum_fee = Js2.GetDecimal("fee");
				// sum_paid and income both take total_amount.
				income = Js2.GetDecimal("total_amount");
				store_id = ForestJson.GetItem(Js2, "store_id");
				trade_state = Js2.GetInt32("trade_state");

				// Text columns are quoted and passed through SqlText; numeric columns, paytime and
				// the state fields go in unquoted.
				sql_tmp = string.Format("('{0}','{1}','{2}','{3}','{4}','{5}','{6}','{7}',{8},{9},{10},{11},{12},'{13}',{14},{15},{16})",
					                    SqlText(busdate),
													SqlText(order_sn),
													SqlText(trade_no),
													SqlText(organ),
													SqlText(posid),
													SqlText(receid),
													SqlText(receipt),
													SqlText(paymemt),
													returngoods,
													sum_sell,
													sum_paid,
													sum_fee,
													income,
													SqlText(store_id),
													paytime,
													trade_state,
													pay_type);

				sb.Append(sql_tmp);
				// Every tuple but the last gets a ",\r\n" separator, e.g. 3 entries give 2
				// separators.
				if (c < ObjArr.Length - 1)
					sb.Append(",\r\n");
				c++;
			}
			if (c > 0)
			{
				sb.Append(";");
			}
			else
			{
				return null;
			}
			return sb;
		}
	}
}
