/*
 * Talks to a second payment gateway whose requests are a JSON object of short keys, encrypted with
 * the merchant's RSA public key and posted as the form field s. OnlinePay prepares the amounts and
 * order number, picks the action and key whitelist from Func, sends the request, logs the exchange
 * to a dated file and maps the reply's f flag onto order_status, trade_status, retcode and Status.
 * Authen fetches and caches public_key, which the encryption step needs. GetOnlinePayResult and
 * OnlinePayCancel rewrite Func, PayType and order_sn and delegate to OnlinePay.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using Jalmevik.Net;
using Jalmevik.Forest;
namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_sxyz : n_onlinepay
	{
		/// <summary>
		/// mchtNo is required by Authen and appended after the ciphertext in every request; LogPass
		/// is sent as p when the key is fetched.
		/// </summary>
		internal string mchtNo { get; set; }
		internal string LogID { get; set; }
		internal string LogPass { get; set; }

		/// <summary>
		/// public_key holds the bare Base64 key that Authen extracts from the PEM text; while it is
		/// set, Authen skips the network call.
		/// </summary>
		internal string public_key { get; set; }
		internal string private_key { get; set; }
		internal string url { get; set; }

		public n_onlinepay_sxyz()
		{
			// No property initialiser runs first, so url is always null here and the default host
			// is set.
			if (string.IsNullOrEmpty(this.url))
				this.url = "https://payapi.498.net";
		}
		/// <summary>
		/// Runs payment, query and refund in one method. Func, or PayType when Func is empty,
		/// chooses the action, and the reply dictionary is returned with status fields added.
		/// </summary>
		public override object OnlinePay(g.xdic js)
		{
			string ls_fields = string.Empty;
			string ls_url = string.Empty;
			string ls_action = "POST";

			string ls_input = string.Empty;
			string ls_output = string.Empty;

			string loc_billid = string.Empty;
			string organ = string.Empty;
			string ErrLogPath = string.Empty;

			string order_title = string.Empty;

			//收银入账
			string ls_total_pay = string.Empty;
			string ls_sale_money = string.Empty;

			string ls_msg = string.Empty;

			string ls_requeststatu = string.Empty;

			string func = string.Empty;

			object[] rows = null;

			//支付方式
			string ls_bankType = string.Empty;

			double ll_funcret = 0;

			DateTime begindate = DateTime.Now;     //确定开始执行方法时的时间

			if (order_title == string.Empty) order_title = "微信支付付款";
			ForestJson.SetItem(js, "subject", order_title);
			ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

			ls_sale_money = ForestJson.GetItem(js, "SaleMoney");
			if (ls_sale_money == string.Empty || !base_function.IsNumber(ls_sale_money)) ls_sale_money = ForestJson.GetItem(js, "sum_pay");

			loc_billid = ForestJson.GetItem(js, "order_sn");//full_order_no
			// As in the other gateway, only a caller-supplied order_sn is limited to 20
			// characters; a billid fallback is not measured.
			if (loc_billid.Length > 20) throw new Exception("订单号长度超长!");

			if (loc_billid == string.Empty)
			{
				loc_billid = ForestJson.GetItem(js,"billid");
				js["order_sn"] = loc_billid;
			}

			func = ForestJson.GetItem(js, "Func");
			if (func == string.Empty) func = ForestJson.GetItem(js, "PayType");
			//应征金额
			if (js.GetDecimal("cur_pay") <= 0m)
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
				if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = ls_sale_money;
				}
			}
			// cur_pay has been assigned by now, so SaleMoney is overwritten with it and becomes
			// the amount sent. ls_sale_money keeps the earlier value, which is what a successful
			// reply reports back.
			js["SaleMoney"] = js.ContainsKey("cur_pay")? js["cur_pay"] : ls_sale_money;

			// Same 20-character id built from time as the other gateway: leading date characters
			// padded in front of the tick count.
			if (loc_billid.Length < 10 && func == "createandpay")
			{
				loc_billid = DateTime.Now.Ticks.ToString();
				string hd = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - loc_billid.Length);
				loc_billid = hd + loc_billid;
				ForestJson.SetItem(js, "order_sn", loc_billid);
			}

			//判断是是否有默认门店--
			organ = ForestJson.GetItem(js, "organ");
			if (organ == string.Empty && Options != null)
			{
				organ = Options.GetString("Main", "Organ");
				ForestJson.SetItem(js, "organ", organ);
			}
			if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
			//--
			string bankType = "";
			ls_bankType = ForestJson.GetItem(js, "ScanPayNo");
			if (ls_bankType != string.Empty)
			{
				// The first two characters of ScanPayNo set both the label returned as payment
				// and, for some prefixes, a bankType code in js. The code needs at least two
				// characters.
				switch (ls_bankType.Substring(0, 2))
				{
					case "28":
						bankType = "支付宝";
						js["bankType"] = "ALIPAY";
						break;
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						bankType = "微支付";
						js["bankType"] = "WX";
						break;
					case "91":
						bankType = "QQ";
						js["bankType"] = "QQ";
						break;
					case "62":
						bankType = "银联云闪付"; break;
					case "01":
						bankType = "数币"; break;
					case "JD":
						bankType = "翼支付";
						js["bankType"] = "JS";
						break;
					case "xx":
						bankType = "百度";
						js["bankType"] = "3";
						break;
				}
			}

			rows = js["salesitems"] as object[];
			if (rows != null)
			{
				foreach (g.xdic row in rows)
				{
					row["goods_id"] = row["barcode"];
					row["goods_name"] = row["name"];
					row["quantity"] = row.GetDecimal("amount");
					row["price"] = Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount"), 2);
				}
			}
			g.xdic as_dic = new g.xdic();
			// cancel, close and return all post the same refund action to the papi path; payment
			// and query share the api3.0 path with different key lists.
			switch (func)
			{
				//'收银
				case "createandpay":
					ls_total_pay = ForestJson.GetItem(js, "cur_pay");//获取真实实收金额
					if (ls_total_pay == string.Empty || !base_function.IsNumber(ls_total_pay))
					{
						throw new Exception("微支付不允许空刷！");
					}

					ll_funcret = double.Parse(ls_total_pay);
					if (ll_funcret <= 0d) throw new Exception("收银金额错误！");

					ls_url = "/api3.0/api.php";
					ls_fields = "a,i,j,c,q,t,tn,z,oo";
					as_dic["a"] = "payScan";
					break;
				case "query":
					ls_url = "/api3.0/api.php";
					ls_fields = "a,o,tn";
					as_dic["a"] = "payChk";
					break;
				case "cancel":
				case "close":
				case "return":
					ls_url = "/papi/api.php";
					ls_fields = "a,o,tn,tj,i";
					as_dic["a"] = "tuikuan";
					break;
			}

			// Every key is filled for every action and the whitelist decides what is sent. i is
			// empty, so the empty-string check drops it; tj is a decimal and is kept where listed.
			as_dic["i"] = "";
			as_dic["j"] = js.GetString("SaleMoney");
			as_dic["c"] = js["ScanPayNo"];
			as_dic["q"] = "0";
			as_dic["t"] = "1";
			as_dic["tn"] = js["posid"];
			as_dic["z"] = "2";
			as_dic["oo"] = loc_billid;
			as_dic["o"] = loc_billid;
			as_dic["tj"] = js.GetDecimal("SaleMoney");

			// Keys outside the comma-wrapped whitelist are removed first, then null values and
			// empty strings.
			ls_fields = "," + ls_fields.ToLower() + ",";
			foreach (string key in as_dic.Keys.ToList())
			{
				if (ls_fields.IndexOf("," + key.ToLower() + ",") < 0) as_dic.Remove(key);
				if (as_dic[key] == null) as_dic.Remove(key);
				if (as_dic[key] as string == string.Empty) as_dic.Remove(key);
			}

			// The form body is "s=" followed by the RSA ciphertext with mchtNo appended directly
			// after it, so public_key must already be loaded.
			ls_input = "s=" + RSAEncrypt(global::g.xjson.to_string(as_dic), public_key, false) + mchtNo;
			ls_url = url + ls_url;
			g.xdic result = null;
			try
			{
				ErrLogPath = (NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\");
				if (!Directory.Exists(ErrLogPath)) Directory.CreateDirectory(ErrLogPath);

				begindate = DateTime.Now;     //确定开始执行方法时的时间
				ls_output = n_httpobject.GetWebMethodResult(ls_url, ls_action, null, ls_input);
			}
			catch (Exception ex)
			{
				ls_output = ex.Message + "\r\n\r\n" + ex.StackTrace;
				// Only an unresolved host name while creating a payment is turned into a result
				// dictionary; any other failure is rethrown after logging.
				if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
				{
					result = new g.xdic();
					result["code"] = "DNS Error!";
					result["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
					result["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
				}
				else
				{
					throw ex;
				}
			}
			finally
			{
				// One log file per call, named by bill id and ticks. Failures to write it are
				// ignored.
				ErrLogPath = ErrLogPath + loc_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";

				try
				{
					string body = ls_url + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + begindate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_input + "\r\n\r\n" + ls_output + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
					File.WriteAllText(ErrLogPath, body, System.Text.Encoding.Default);
				}
				catch { }
			}

			// The reply is parsed only when the DNS branch did not already build a result.
			if (result == null) result = global::g.xjson.to_object(ls_output) as global::g.xdic;

			ls_requeststatu = result.GetString("f");

			// Status defaults to 01 and err_msg to the reply's m, and only a success overrides
			// Status.
			result["Status"] = "01";
			result["err_msg"] = result["m"];

			// f equal to 1 gives OK, 0 gives FAIL with order_status depending on whether a payment
			// was being created, and anything else gives WAIT.
			switch (ls_requeststatu)
			{
				case "1":
					ls_requeststatu = "OK";

					result["Status"] = "00";
					result["order_status"] = "SUCCESS";
					result["trade_status"] = "TRADE_SUCCESS";
					break;
				case "0":
					ls_requeststatu = "FAIL";

					result["code"] = "FAIL";
					result["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					result["trade_status"] = "TRADE_CLOSED";
					result["result_message"] = result["m"];
					break;
				default:
					ls_requeststatu = "WAIT";

					result["order_status"] = "TRADE_SUCCESS";
					result["trade_status"] = "WAIT_BUYER_PAY";
					break;
			}
			result["retcode"] = ls_requeststatu;

			ls_msg = result.GetString("err_msg");

			result["posid"] = js["posid"];
			result["receid"] = js["receid"];
			result["receipt"] = js["receipt"];

			result["Message"] = ls_msg;
			result["payment"] = bankType ;

			// A successful cancel reports Status 09. Otherwise a success copies the sale money
			// resolved at the start into SaleMoney and total_amount.
			if (func == "cancel")
			{
				if (ls_requeststatu == "OK")
				{
					result["Status"] = "09";
					result["Message"] = "订单已取消!";
				}
			}
			else
			{
				if (ls_requeststatu == "OK") result["SaleMoney"] = result["total_amount"] = ls_sale_money;
			}

			return result;
		}
		public override object GetOnlinePayResult(g.xdic js)
		{
			ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object ret = OnlinePay(js);
			return ret;
		}
		public override object OnlinePayCancel(g.xdic js)
		{
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object ret = OnlinePay(js);
			return ret;
		}
		public override string GetErrorReturnMessage(Exception ex)
		{
			string msg = string.Empty;
			msg = "FAIL\n";
			msg += "Status:01,Message:" + ex.Message;
			return msg;
		}
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
		/// <summary>
		/// Fetches the merchant key once per instance. It throws if mchtNo is unset or the
		/// gateway's f is not 1, and returns false if the reply holds no key.
		/// </summary>
		public override bool Authen()
		{
			string ls_url = string.Empty;
			string ls_output = string.Empty;
			string ls_input = string.Empty;
			ls_url = "/api3.0/api.php";
			if (mchtNo == null || mchtNo == string.Empty) throw new ServerWarningException("未正确配置商户号!");
			if (!string.IsNullOrEmpty(public_key)) return true;

			global::g.xdic as_dic = new global::g.xdic();
			as_dic["a"] = "getMchKey";
			as_dic["e"] = mchtNo;
			as_dic["p"] = LogPass;
			// The sn field carries the value of base_function.GetMac().
			as_dic["sn"] = base_function.GetMac();
			ls_input = "json=" + n_httpobject.urlencode(global::g.xjson.to_string(as_dic));
			ls_url = url + ls_url;
			ls_output = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_input);
			global::g.xdic result = global::g.xjson.to_object(ls_output) as global::g.xdic;
			if (result.GetString("f") != "1") throw new ServerWarningException(result.GetString("m"));
			global::g.xdic data = result["d"] as global::g.xdic;
			if (string.IsNullOrEmpty(data.GetString("k"))) return false;

			// Removes the PEM header and footer for both CRLF and LF line endings, leaving the
			// Base64 body that RSAEncrypt receives.
			public_key = data.GetString("k").Replace("-----BEGIN PUBLIC KEY-----\r\n", "").Replace("\r\n-----END PUBLIC KEY-----", "").Replace("-----BEGIN PUBLIC KEY-----\n", "").Replace("\n-----END PUBLIC KEY-----", "");
			return true;
		}
	}
}
