/*
 * Sends scan-to-pay requests (pay, query, close, refund, refund query, reconciliation) to a
 * payment HTTP API and maps each reply to the status fields the caller reads. OnlinePay picks an
 * endpoint and an allowed-key list from the "Func" or "PayType" value, then builds, signs and
 * posts the request. It writes a log file of the exchange and translates return_code and
 * result_code into Status, order_status and trade_status. GetOnlinePayResult and OnlinePayCancel
 * only set the function and order number before calling OnlinePay. A refund first calls OnlinePay
 * again as "return_view" to read the paid total, and ResultToTable turns the reconciliation list
 * into a replace SQL statement.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Text;
using System.Data;
using System.Dynamic;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using Sybase.DataWindow;
using Jalmevik.Forest;
using Jalmevik.Common;
using Velvovio;
using g;

namespace Jalmevik.OnlinePay {
	/// <summary>
	/// AppID fills corpcode, AppSecret salts the MD5 sign, and url is the base that each endpoint
	/// path is appended to.
	/// </summary>
	public class n_onlinepay_zg : n_onlinepay {
		internal string AppID = string.Empty;
		internal string AppSecret = string.Empty;
		internal string Subject = string.Empty;
		internal string url = "http://payapi2.payment.example";
		public override object OnlinePay(xdic js) {
			string keys = string.Empty;
			string AddressURL = string.Empty;
			string SendParamData = string.Empty;
			string MethodType = "POST";
			string strAppIDKey = null;
			string json = string.Empty, returnjson = string.Empty, billid = String.Empty;
			string ls_input = string.Empty, ls_result = string.Empty;
			string key_file = string.Empty;
			string time_stamp = string.Empty;
			string code = string.Empty;
			string message = String.Empty;
			string result = string.Empty;
			string result_flag = string.Empty;
			string sale_money = string.Empty;
			string wait_time = String.Empty;
			string soft_desc = string.Empty;
			string payment =string.Empty, res_file=string.Empty, busdate = string.Empty;
			string pay_no_type = string.Empty, merch_no = string.Empty;
			string other = string.Empty;
			string tradeno =string.Empty;
			string revoke=string.Empty;
			string rq = string.Empty;
			string rs = string.Empty;
			DateTime stime = DateTime.Now;
			string postParameters = null;

			var Subject = this.Subject ?? string.Empty;
			if (Subject == string.Empty) Subject = "微信支付付款";

			// Amounts arrive in currency units; a missing or non-numeric value becomes "0", so the
			// later decimal.Parse calls always get a number.
			sale_money = ForestJson.GetItem(js, "SaleMoney");
			if (sale_money == string.Empty) sale_money = ForestJson.GetItem(js, "sum_pay");
			if (sale_money == string.Empty || !base_function.IsNumber(sale_money)) sale_money = "0";
			// time_stamp holds the function name, not a time; "Func" wins over "PayType".
			time_stamp = ForestJson.GetItem(js, "Func");
			if (time_stamp == string.Empty) time_stamp = ForestJson.GetItem(js, "PayType");
			billid = ForestJson.GetItem(js, "order_sn");
			// Order numbers over 20 characters are rejected; under 10 falls back to "billid", and
			// createandpay still short gets a generated one.
			if (billid.Length > 20) throw (new Exception("订单号长度超长!"));
			if (billid.Length < 10) billid = js.GetString("billid");
			if (billid.Length < 10 && time_stamp == "createandpay") {
				billid = DateTime.Now.Ticks.ToString();
				// Pads the tick count to 20 characters with a timestamp prefix: an 18-digit tick
				// count takes the first 2 timestamp characters.
				code = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - billid.Length);
				billid = code + billid;
				ForestJson.SetItem(js, "order_sn", billid);
			}
			// busdate holds the organ code here, falling back to the Main/Organ option and then
			// "0000".
			busdate = ForestJson.GetItem(js, "organ");
			if (busdate == string.Empty && Options != null) {
				busdate = Options.GetString("Main", "Organ");
				ForestJson.SetItem(js, "organ", busdate);
			}
			if (busdate == string.Empty) ForestJson.SetItem(js, "organ", "0000");

			xdic dic = null;
			rs = ForestJson.GetItem(js, "ScanPayNo");
			// The first two digits of the scanned code identify the wallet; codes starting 01, 62,
			// 91 or 51 skip the request and jump straight to result mapping as CLOSED, which ends
			// as FAIL.
			if (rs != string.Empty) {
				switch (rs.Substring(0, 2)) {
					case "28": payment = "支付宝"; break; //alipay
					case "10": case "11": case "12": case "13": case "14": case "15":
						payment = "微信"; break;//weixin
					case "01": case "62": case "91": case "51":
						dic = new xdic("result_code", "CLOSED"); goto label_result1;
				}
			}
			AddressURL = "https://payapi2.payment.example:3443";
			AddressURL = "https://payapi.payment.example/";
			AddressURL = "http://payapi3.payment.example";
			xdic jn = new xdic();
			jn["corpcode"] = AppID;

			// Each function picks an endpoint path and a comma list of allowed keys; any other
			// field in jn is dropped before signing.
			switch (time_stamp) {
				case "createandpay":
					keys = "corpcode,corpsecret,refund_no,trade_no,auth_code,subject,total_amount,device_info,nonce,goods_tag,";
					AddressURL = "/trade/pay"; break;
				case "query": case "return_view":
					keys = "corpcode,corpsecret,trade_no";
					AddressURL = "/trade/query"; break;
				case "cancel":
					keys = "corpcode,corpsecret,trade_no";
					AddressURL = "/trade/close"; break;
				case "return":
					keys = "corpcode,corpsecret,refund_amount,total_amount,trade_no,refund_no";
					AddressURL = "/trade/refund"; break;
				case "return_query":
					keys = "corpcode,corpsecret,refund_no";
					AddressURL = "/trade/refundquery"; break;
				case "reconciliation":
					rq = ForestJson.GetItem(js, "busdate");
					if (!base_function.IsDateTime(rq)) throw (new ServerWarningException("查询日期无效"));
					keys = "corpcode,method,date,bcode";
					jn["method"] = "bill.list";
					jn["date"] = rq;
					jn["bcode"] = js.GetString("appid");
					// Setting ScanPayNo to "00" gives the two-character Substring calls below
					// something to work on.
					js["ScanPayNo"] = "00";
					AddressURL = "/trade/gateway"; break;
			}
			if (js.GetString("ScanPayNo") == string.Empty) js["ScanPayNo"] = js["card_id"];

			// For a refund, ScanPayNo is the original trade number: order number plus a 2-digit
			// wallet suffix. The query copy moves the suffix to the front, so "…567813" becomes
			// ScanPayNo "13" + 16 digits and billid "…5678". The nested call then rebuilds
			// trade_no as billid + "13", the original trade number.
			if (time_stamp == "return") {
				xdic pay = ForestJson.Clone(js);
				pay["ScanPayNo"] = js.GetString("ScanPayNo").Substring(js.GetString("ScanPayNo").Length - 2) + "1234567890123456";
				pay["billid"] = js.GetString("ScanPayNo").Substring(0, js.GetString("ScanPayNo").Length - 2);
				pay["order_sn"] = pay["billid"];
				pay["Func"] = "return_view";
				xdic query_result = this.OnlinePay(pay) as xdic;
				// A refund whose original order does not query as SUCCESS stops here with PAYERROR
				// and skips the code mapping.
				if (query_result.GetString("result_code") != "SUCCESS") {
					dic = new xdic();
					dic["return_code"] = "PAYERROR";
					dic["err_msg"] = "当前订单状态异常,请联系技术支持!";
					result = "FAIL";
					dic["retcode"] = "FAIL";
					dic["order_status"] = "ORDER_FAIL";
					dic["trade_status"] = "ORDER_FAIL";
					dic["sub_msg"] = dic["err_msg"];
					goto label_result2;
				}
				jn["trade_no"] = js.GetString("ScanPayNo");
				jn["total_amount"] = (int)query_result.GetDecimal("total_amount");
				// Amounts go out in cents, truncated: 12.34 becomes 1234.
				jn["refund_amount"] = (int)(decimal.Parse(sale_money) * 100);
				// The refund number is the current bill id plus the original wallet suffix.
				jn["refund_no"] = billid + xapi.right(js.GetString("ScanPayNo"), 2);
				jn["device_info"] = js["organ"];
				jn["nonce"] = xapi.nonce();
				jn["goods_tag"] = "示例软件";

			} else {
				jn["refund_no"] = billid + (js.GetString("payment") == "微支付" ? "13" : "28");
				// The trade number ends with the auth code's first two digits; ResultToTable reads
				// the wallet back from these last two characters.
				jn["trade_no"] = billid + js.GetString("ScanPayNo").Substring(0, 2);
				jn["auth_code"] = js.GetString("ScanPayNo");
				jn["subject"] = Subject;
				jn["total_amount"] = (int)(decimal.Parse(sale_money) * 100);
				jn["device_info"] = js["organ"];
				jn["nonce"] = xapi.nonce();
				jn["goods_tag"] = "示例软件";
			}
			// Sale lines are rewritten in place: quantity is the rounded amount, at least 1, and
			// price is floor(sum_sell / amount × 100), so 9.99 over 3 gives 333. A zero amount
			// throws, the catch only prints it, and later items stay unconverted.
			if (js.ContainsKey("salesitems")) {
				object[] salesitems = js["salesitems"] as object[];
				try {
					foreach (xdic items in salesitems) {
						if (items == null) continue;
						items["goods_id"] = items.GetString("barcode");
						items["goods_name"] = items.GetString("name");
						items["quantity"] = 
							(int)(Math.Round(items.GetDecimal("amount"), 0) <= decimal.Zero ? decimal.One : Math.Round(items.GetDecimal("amount"), 0));
						items["price"] = Math.Floor(items.GetDecimal("sum_sell") / items.GetDecimal("amount") * 100);
						items.Remove("barcode");
						items.Remove("code");
						items.Remove("name");
						items.Remove("amount");
						items.Remove("sum_sell");
					}
				} catch (Exception ex) { Console.WriteLine(ex.Message); }
				jn["detail"] = new xdic("cost_price", Math.Floor(js.GetDecimal("Total") * 100), "receipt_id", js["receipt"], "goods_detail", salesitems);
			}
			// Wrapping keys in commas makes Contains match whole names only; corpcode, corpsecret
			// and nonce are always allowed.
			keys = "," + keys.ToLower() + ",corpcode,corpsecret,nonce,";
			// Keys are copied to a list first because removing entries while enumerating the
			// dictionary would throw.
			var removekeys = jn.Keys.ToList();
			foreach (var item in removekeys) {
				if (!keys.Contains("," + item.ToLower() + ",")) {
					jn.Remove(item);
					continue;
				}
				// Null or empty values are removed so they never enter the sign string.
				if (jn[item] == null || jn[item].ToString() == string.Empty) { jn.Remove(item); continue; }
			}

			// Reconciliation sends no nonce and no sign field; instead an Authorization value is
			// built as the MD5 of the JSON body followed by the input's SecretKey.
			if (time_stamp == "reconciliation") {
				jn.Remove("nonce");
				tradeno = xapi.md5(xjson.to_string(jn) + js.GetString("SecretKey"));
				strAppIDKey = "Authorization=A1 " + tradeno;
			} else {
				jn["sign"] = HashSign(jn, AppSecret, "key", "sign");
			}

			SendParamData = xjson.to_string(jn);
			// Each exchange is logged to a per-day folder under the application path, in a file
			// named billid_ticks.txt.
			res_file = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
			if (!Directory.Exists(res_file)) Directory.CreateDirectory(res_file);
			try {
				res_file += billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";
				stime = DateTime.Now;
				AddressURL = url + AddressURL;
				result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(AddressURL, MethodType, postParameters, SendParamData, strAppIDKey);
			} catch (Exception ex) {
				result = ex.Message + "\r\n\r\n" + ex.StackTrace;
				// A DNS resolution failure during createandpay is not rethrown: the DNSERROR
				// dictionary has no return_code or result_code, so mapping below ends as WAIT.
				if ((time_stamp == "createandpay") && ((ex.Message.IndexOf("未能解析此远程名称") >= 0) || (!(ex.Message.IndexOf("The remote name could not be resolve") < 0)))) {
					//dns error! smooth it now!
					dic = new xdic();
					dic["code"] = "DNS Error!";
					dic["status"] = "DNSERROR";
					dic["err_msg"] = ex.Message.Replace("'", "");
					goto label_result;
				}
				throw ex;
			} finally {
				// The log always runs, with SecretKey removed from the copied input; any logging
				// failure is ignored.
				try {
					xdic logjs = ForestJson.Clone(js);
					logjs.Remove("SecretKey");
					File.WriteAllText(res_file, AddressURL + "\r\n\r\n" + xjson.to_string(logjs) + "\r\n\r\nstart:" + stime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n" +
						SendParamData + "\r\n\r\n" + result + "\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
				} catch { }
			}
			// Reconciliation returns the input dictionary with the raw reply text under "list",
			// which ResultToTable parses.
			if (time_stamp == "reconciliation") { dic = js; dic["list"] = result; return dic; }
			ForestJson.SetItem(js, "SaleMoney", sale_money);
			dic = xjson.to_object(result) as xdic;

		// return_code SUCCESS sets Status 00; any other non-empty return_code forces result_code
		// USERPAYING, so it is treated as waiting.
		label_result:
			result = dic.GetString("return_code");
			dic["Status"] = "01";
			switch (result) {
				case "SUCCESS": result = "OK"; dic["Status"] = "00";
					dic["order_status"] = "SUCCESS";
					dic["trade_status"] = "TRADE_SUCCESS"; break;
				case "": break;
				default: dic["result_code"] = "USERPAYING"; break;
			}
		label_result1:
			result = dic.GetString("result_code");
			switch (result) {
				case "TRADE_SUCCESS": case "SUCCESS":
					result = "OK"; dic["Status"] = "00";
					dic["order_status"] = "SUCCESS";
					dic["trade_status"] = "TRADE_SUCCESS"; break;
				case "TRADE_ERROR": case "AUTH_CODE_INVALID":
					result = "FAIL";
					dic["order_status"] = "ORDER_FAIL";
					dic["trade_status"] = "ORDER_FAIL";
					dic["sub_msg"] = dic["err_msg"]; break;
				// During a query, a wait lasting 3 minutes past busdate fails the order: busdate
				// 10:00:00 and now 10:03:00 gives TRADE_CLOSED.
				case "WAIT_BUYER_PAY": case "USERPAYING": case "9999":
					if (time_stamp == "query") {
						wait_time = ForestJson.GetItem(js, "busdate");
						if (base_function.IsDateTime(wait_time) && DateTime.Now >= DateTime.Parse(wait_time).AddMinutes(3)) {
							dic["result_message"] = "订单支付超时失败！";
							result = "FAIL";
							dic["code"] = "FAIL";
							dic["order_status"] = "ORDER_FAIL";
							dic["trade_status"] = "TRADE_CLOSED"; break;
						}
					}
					result = "WAIT";
					dic["order_status"] = "TRADE_SUCCESS";
					dic["trade_status"] = "WAIT_BUYER_PAY"; break;
				case "ORDERNOTEXIST": case "TRADE_NOT_EXIST": case "NOTENOUGH": case "PAYERROR": case "60303":
					result = "FAIL";
					dic["order_status"] = "ORDER_FAIL";
					dic["trade_status"] = "ORDER_FAIL";
					dic["sub_msg"] = dic["err_msg"]; break;
				case "REFUND": case "NOTPAY": case "CLOSED": case "REVOKED": case "TRADE_CLOSED":
					result = "FAIL";
					dic["code"] = "FAIL";
					dic["order_status"] = "FAIL";
					dic["order_status"] = "ORDER_FAIL";
					dic["trade_status"] = "TRADE_CLOSED";
					dic["result_message"] = "订单已撤销"; break;
				// Unrecognised result codes are treated as still waiting.
				default:
					result = "WAIT";
					dic["order_status"] = "TRADE_SUCCESS";
					dic["trade_status"] = "WAIT_BUYER_PAY"; break;
			}
			dic["retcode"] = result;
		// Common tail for every path, including the refund precheck failure.
		label_result2:
			message = dic.GetString("err_msg");
			dic["Message"] = message;
			dic["PayMent"] = payment;
			dic["refund_sn"] = dic["trade_no"];
			// A successful cancel reports Status 09.
			if (time_stamp == "cancel") {
				if (result == "OK") { dic["Status"] = "09"; dic["Message"] = "订单已取消!"; }
			} else {
				// On success, the amounts are reset to the request amount, and discount is that
				// amount minus the reply's receipt_amount: 10.00 − 9.50 gives 0.50.
				if (result == "OK" && time_stamp != "return_view") {
					dic["SaleMoney"] = decimal.Parse(sale_money);
					dic["total_amount"] = decimal.Parse(sale_money);
					dic["discount"] = dic.GetDecimal("total_amount") - dic.GetDecimal("receipt_amount");
				}
			}
			return dic;
		}
		/// <summary>
		/// 查询支付结果
		/// </summary>
		public override object GetOnlinePayResult(xdic js) {
			// Keeps "return_query" as the function when asked for, otherwise queries the payment,
			// using billid as the order number.
			ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object obj = this.OnlinePay(js);
			return obj;
		}
		public override object OnlinePayCancel(xdic js) {
			// Closes the order identified by billid through the "/trade/close" endpoint.
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object obj = this.OnlinePay(js);
			return obj;
		}
		/// <summary>
		/// sorted by key asc and hashed by md5
		/// </summary>
		public static string HashSign(xdic dic, string hashsecret, string secretkey = "key", string signkey = "sign") {
			var keys = dic.Keys.ToList();
			keys.Sort();
			var builder = new StringBuilder();
			foreach (var key in keys) {
				if (key == signkey) continue;
				builder.Append(string.Format("{0}={1}&", key, dic[key]));
			}
			builder.Append(secretkey + "=" + hashsecret);
			return xapi.md5(builder.ToString());
		}
		//ExecuteOnlinePay
		public override string ExecFunction(object ls_input) {
			// Passes the input straight to DllExecuteOnlinePay.
			return DllExecuteOnlinePay(ls_input);
		}
		/// <summary>
		/// Expects "list" to hold lines of "trade number,amount"; lines without exactly two fields
		/// are skipped.
		/// </summary>
		public override object ResultToTable(object obj) {
			StringBuilder builder = new StringBuilder();
			string text = string.Empty;
			xdic xdicoj = null;
			string sql = string.Empty;
			string order_sn = string.Empty;
			string payment = string.Empty;
			string other = string.Empty;
			System.Collections.Generic.List<xdic> xdics = new System.Collections.Generic.List<xdic>();
			DateTime Jan1st1970 = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));
			xdicoj = obj as xdic;
			text = xdicoj["list"] as string;
			string[] split = text.Split('\n');
			foreach (string line in split) {
				string[] split1 = line.Split(',');
				if (split1.Length != 2) continue;
				order_sn = split1[0];
				// The last two characters of the trade number give the wallet, and are stripped to
				// recover order_sn.
				switch (xapi.right(order_sn, 2)) {
					case "28": payment = "支付宝"; break;
					case "10": case "11": case "12": case "13": case "14": case "15": payment = "微支付"; break;
					default: payment = string.Empty; break;
				}
				xdic row = new xdic();
				row["busdate"] = xdicoj["busdate"];
				row["order_sn"] = order_sn.Substring(0, order_sn.Length - 2);
				row["online_sn"] = split1[0];
				row["organ"] = xdicoj["organ"];
				row["posid"] = "";
				row["receid"] = "";
				row["receipt"] = "";
				row["payment"] = payment;
				row["returngoods"] = -1;
				row["sum_sell"] = split1[1];
				row["sum_paid"] = split1[1];
				row["sum_fee"] = 0;
				row["income"] = 0;
				row["store_id"] = "";
				row["paytime"] = DateTime.Now;
				row["status"] = 1;
				row["pay_type"] = "0";
				xdics.Add(row);
			}
			// Rows are emitted as one replace statement keyed on order_sn, terminated by ";", and
			// returned in a StringBuilder.
			sql = ForestJson.to_sql(xdics, "order_sn", "replace",
						"busdate,order_sn,online_sn,organ,posid,receid,receipt,payment,returngoods,sum_sell,sum_paid,sum_fee,income,store_id,paytime,status,pay_type",
						"", ";");
			builder.AppendLine(sql);
			return builder;
		}
	}
}
