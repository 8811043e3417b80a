/*
 * Builds, signs and sends one payment-gateway request per call for scan-code payment, query, close
 * or cancel, and refund, then maps the gateway's answer onto a common status dictionary. OnlinePay
 * does all the work: it fills defaults into the caller's js dictionary, builds the request
 * dictionary p, trims p to the fields the chosen operation accepts, signs it with GenerateSign,
 * posts it as JSON and logs the exchange to a dated file. GetOnlinePayResult and OnlinePayCancel
 * only set the operation and take the order number from billid before calling OnlinePay. The
 * caller's js is changed in place as well as read.
 */
using System;
using System.Linq;
using forest = Jalmevik.Forest;
namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_shfy : n_onlinepay
	{
		/// <summary>
		/// Base address; the operation's path from OnlinePay is appended to it before posting.
		/// </summary>
		internal string url { get; set; } = "https://aipay.fuioupay.com/aggregatePay";
		/// <summary>
		/// These credentials are used only when sys_config is null; AppSecret then becomes the key
		/// appended to the signature string.
		/// </summary>
		internal string ins_cd { get; set; }
		internal string mchnt_cd { get; set; }
		internal string term_id { get; set; }
		/// <summary>
		/// Prefix placed before order_sn to form mchnt_order_no, which is also reused as the refund
		/// order number.
		/// </summary>
		internal string order_tip { get; set; }
		internal string AppSecret { get; set; }
		private static object sobj;
		private static System.Reflection.MethodInfo __post;
		public string Subject { get; set; }
		public n_onlinepay_shfy()
		{
			InterFaceType = "上海富友";
		}
		public override object OnlinePay(g.xdic js)
		{
			string requestJson = string.Empty;
			string apiKey = string.Empty;
			string Sign = string.Empty;
			string reurl = string.Empty;
			string Subject1 = string.Empty;
			string Method = "POST";
			string ss = string.Empty;
			string Result = string.Empty;
			string logfilename = string.Empty;
			string Func = string.Empty;
			string service_id = string.Empty;
			string order_sn_5 = string.Empty;
			double iserr = 0;
			string order_sn = string.Empty;
			string ScanPayCode = string.Empty;
			string organ = string.Empty;
			string PayMent = forest.ForestJson.GetItem(js, "payment");
			g.xdic p = new g.xdic();
			string paytime = string.Empty;
			DateTime date = DateTime.Now;
			string price = string.Empty;
			bool dnsError = false;
			Subject1 = (Subject == null ? string.Empty : Subject);
			// The subject falls back from the property, to the WeiXin/subject option, to a fixed
			// text, and is written back into js.
			if (Subject1 == string.Empty && Options != null) Subject1 = Options.GetString("WeiXin", "subject");
			if (Subject1 == string.Empty) Subject1 = "微信支付付款";
			forest.ForestJson.SetItem(js, "subject", Subject1);
			forest.ForestJson.SetItem(js, "nonce_str", (forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks).Substring(0, 32));
			var a1 = forest.ForestJson.GetItem(js, "SaleMoney");
			// When SaleMoney is missing or not numeric, sum_pay is used; a1 is written back as
			// SaleMoney once the request has returned.
			if (a1 == string.Empty || !(forest.base_function.IsNumber(a1))) a1 = forest.ForestJson.GetItem(js, "sum_pay");
			order_sn = forest.ForestJson.GetItem(js, "order_sn");
			if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
			if (order_sn == string.Empty)
			{
				order_sn = forest.ForestJson.GetItem(js, "billid");
				js["order_sn"] = order_sn;
			}
			Func = forest.ForestJson.GetItem(js, "Func");
			if (Func == string.Empty) Func = forest.ForestJson.GetItem(js, "PayType");
			// cur_pay takes the first non-empty of total_fee, SaleMoney, pay_total and Total; the
			// amount sent is derived from it.
			if (forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
			{
				js["cur_pay"] = js["total_fee"];
				if (forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["SaleMoney"];
				}
				if (forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["pay_total"];
				}
				if (forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["Total"];
				}
			}
			// Short order numbers are replaced for a new payment with a 20-character number: a
			// timestamp prefix cut so that it plus the tick count fills 20 characters, e.g. an
			// 18-digit tick count keeps only the first 2 timestamp characters.
			if (order_sn.Length < 10 && Func == "createandpay")
			{
				order_sn_5 = DateTime.Now.Ticks.ToString();
				service_id = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn_5.Length);
				order_sn = service_id + order_sn_5;
				forest.ForestJson.SetItem(js, "order_sn", order_sn);
			}
			organ = forest.ForestJson.GetItem(js, "organ");
			if (organ == string.Empty && Options != null)
			{
				organ = Options.GetString("Main", "Organ");
				forest.ForestJson.SetItem(js, "organ", organ);
			}
			// With no organ in js or options, "0000" is stored.
			if (organ == string.Empty) forest.ForestJson.SetItem(js, "organ", "0000");
			ScanPayCode = forest.ForestJson.GetItem(js, "ScanPayNo");
			if (ScanPayCode != string.Empty)
			{
				// The first two characters of the scanned code pick the payment name and
				// order_type; an unmatched prefix keeps the payment from js and sets no
				// order_type.
				switch (ScanPayCode.Substring(0, 2))
				{
					case "28": PayMent = "支付宝"; p["order_type"] = "ALIPAY"; break;
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15": PayMent = "微信"; p["order_type"] = "WECHAT"; break;
					case "51": PayMent = "翼支付"; p["order_type"] = "BESTPAY"; break;
					case "62": PayMent = "银联云闪付"; p["order_type"] = "UNIONPAY"; break;
					case "01": PayMent = "数币"; p["order_type"] = "DIGICCY"; break;
				}
			}
			// Func chooses the field whitelist ss and the endpoint path; any other Func leaves
			// both empty.
			switch (Func)
			{
				case "createandpay":
					price = forest.ForestJson.GetItem(js, "cur_pay");
					if (price == string.Empty || !(forest.base_function.IsNumber(price)))
					{
						throw new Exception("微支付不允许空刷！");
					}
					// The amount must parse and be above zero before a payment is sent.
					iserr = double.Parse(price);
					if (iserr <= 0) throw new Exception("收银金额错误！");
					price = forest.ForestJson.GetItem(js, "cur_pay");
					if (forest.base_function.IsNumber(price)) js["Total"] = price;
					ss = "version,ins_cd,mchnt_cd,random_str,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,goods_detail,goods_tag,term_id,term_ip,addn_inf,curr_type,auth_code,sence,reserved_sub_appid,reserved_limit_pay,reserved_expire_minute,reserved_fy_term_id,reserved_user_creid,reserved_user_truename,reserved_user_mobile,reserved_bxno_inf,reserved_fy_term_type,reserved_fy_term_sn,reserved_device_info,reserved_ali_extend_params,sign,reserved_terminal_info";
					reurl = "/micropay";
					break;
				case "query":
				case "refresh":
					ss = "version,ins_cd,mchnt_cd,term_id,order_type,mchnt_order_no,random_str,sign,reserved_hb_is_seller";
					reurl = "/commonQuery";
					break;
				case "close":
				case "cancel":
					ss = "version,ins_cd,mchnt_cd,term_id,mchnt_order_no,random_str,sign,order_type,sub_appid";
					reurl = "/closeorder";
					break;
				case "return":
					ss = "version,ins_cd,mchnt_cd,term_id,mchnt_order_no,random_str,sign,order_type,refund_order_no,total_amt,refund_amt,operator_id,reserved_fy_term_id,reserved_origi_dt,reserved_addn_inf";
					reurl = "/commonRefund";
					p["service_id"] = "030";
					break;
			}
			// Credentials come from sys_config when present, otherwise from this object's
			// properties.
			if (sys_config == null)
			{
				p["ins_cd"] = ins_cd;
				p["mchnt_cd"] = mchnt_cd;
				p["term_id"] = term_id;
				apiKey = AppSecret;
			}
			else
			{
				p["ins_cd"] = sys_config["appid"];
				p["mchnt_cd"] = sys_config["PartnerID"];
				p["term_id"] = sys_config["OpenID"];
				apiKey = sys_config.GetString("SecretKey");
			}
			p["version"] = "1.0";
			p["random_str"] = global::g.xapi.nonce();
			p["sign"] = "";
			p["goods_des"] = Subject1;
			p["addn_inf"] = "";
			p["mchnt_order_no"] = order_tip + order_sn;
			p["curr_type"] = "CNY";
			// Amount in cents, truncated by the int cast: 12.345 gives 1234.
			p["order_amt"] = (int)(js.GetDecimal("cur_pay") * 100);
			// A refund gives back the whole amount, under the order's own number.
			p["total_amt"] = p["refund_amt"] = p["order_amt"];
			p["refund_order_no"] = p["mchnt_order_no"];
			p["term_ip"] = "255.255.255.0";
			p["txn_begin_ts"] = DateTime.Now.ToString("yyyyMMddHHmmss");
			p["goods_tag"] = "";
			p["auth_code"] = js["ScanPayNo"];
			p["sence"] = "1";
			p["reserved_sub_appid"] = "";
			p["reserved_limit_pay"] = "";
			p["reserved_expire_minute"] = "120";
			p["reserved_fy_term_id"] = "";
			p["reserved_fy_term_type"] = "4";
			p["reserved_fy_term_sn"] = "";
			// 添加明细
			if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
			{
				object[] arr = js["salesitems"] as object[];
				foreach (g.xdic o in arr)
				{
					if (o == null) continue;
					o["goods_id"] = o.GetString("barcode");
					o["wxpay_goods_id"] = "1001";
					o["goods_name"] = o.GetString("name");
					o["quantity"] = o.GetDecimal("amount");
					// Unit price in cents, rounded down: sum_sell 10.00 over amount 3 gives 333.
					o["price"] = Math.Floor(o.GetDecimal("sum_sell") / o.GetDecimal("amount") * 100);
					o.Remove("barcode");
					o.Remove("code");
					o.Remove("name");
					o.Remove("amount");
					o.Remove("sum_sell");
				}
			}
			paytime = js.GetDecimal("sum_pay").ToString("0.00");
			// Fields not on the operation's whitelist, and fields that are null or empty, are
			// dropped, so only the accepted non-empty values are signed and sent.
			var keyList = ss.ToLower().Split(',');
			foreach (var item in p.Keys.ToArray())
			{
				if (!keyList.Contains(item.ToLower())) p.Remove(item);
				if (p[item] == null || p[item].ToString() == string.Empty) p.Remove(item);
			}
			Sign = GenerateSign(p, apiKey);
			p["sign"] = Sign;
			reurl = url + reurl;
			g.xdic t = null;
			try
			{
				// 获取网页内容
				logfilename = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				if (!System.IO.Directory.Exists(logfilename)) System.IO.Directory.CreateDirectory(logfilename);
				logfilename += order_sn + "_" + DateTime.Now.Ticks + ".txt";
				date = DateTime.Now;
				// sign_data is added by GenerateSign for the log; removing it keeps it out of the
				// request body.
				p.Remove("sign_data");
				requestJson = global::g.xjson.to_string(p);
				ss = global::g.xjson.to_string(p);
				Result = forest.n_httpobject.GetWebMethodResult(reurl, Method, null, ss, "", "application/json");
				t = global::g.xjson.to_object(Result) as g.xdic;
			}
			catch (System.Exception ex)
			{
				Result = ex.Message + "\r\n\r\n" + ex.StackTrace;
				// A name-resolution failure while creating a payment becomes a synthetic DNSERROR
				// reply, which the status mapping below treats as ORDER_FAIL; every other
				// exception is rethrown.
				if (Func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
				{
					t = new g.xdic();
					t["result_code"] = "DNSERROR";
					t["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
					t["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
					dnsError = true;
				}
				else
					throw ex;
			}
			finally
			{
				try
				{
					// Written in finally so that failed requests are logged too; any error while
					// writing the log is ignored.
					System.IO.File.WriteAllText(logfilename, reurl + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + date.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + requestJson + "\r\n\r\n" + Result + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
				}
				catch { }
			}
			if (!dnsError)
			{
				forest.ForestJson.SetItem(js, "SaleMoney", a1);
				// A missing reply, or one under 10 characters, asks the operator to fetch the
				// result again.
				if (Result == null || Result.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
			}
			// Status defaults to "01"; success sets "00", and a successful cancel sets "09".
			t["Status"] = "01";
			Result = t.GetString("result_code").ToUpper();
			// For query and refresh, "000000" only says the query itself succeeded; the payment
			// state is read from trans_stat.
			if ((Func == "query" || Func == "refresh") && Result == "000000")
			{
				Result = t.GetString("trans_stat");
			}
			// Gateway codes are folded into four outcomes: ORDER_FAIL, FAIL, OK and WAIT, and any
			// code not listed falls to FAIL.
			switch (Result)
			{
				case "DNSERROR":
				case "CLOSED":
				case "REVOKED":
				case "REVERSE":
				case "REFUND":
				case "9999":
				case "1010":
				case "030001":
				case "030002":
				case "030003":
				case "030004":
				case "030005":
				case "030006":
				case "030007":
				case "030008":
				case "030009":
				case "030010":
				case "030011":
				case "030012":
				case "030013":
				case "030014":
				case "030015":
				case "030016":
				case "030017":
				case "030018":
				case "030020":
					Result = "ORDER_FAIL";
					t["code"] = "ORDER_FAIL";
					t["order_status"] = "ORDER_FAIL";
					t["trade_status"] = "ORDER_FAIL";
					break;
				case "PAYERROR":
				case "010001":
				case "010002":
				case "010003":
				case "010005":
				case "010006":
				case "010007":
				case "010008":
					// During payment creation these codes give FAIL; for other operations they
					// give ORDER_FAIL.
					if (Func == "createandpay")
					{
						Result = "FAIL";
						t["code"] = "FAIL";
						t["order_status"] = "ORDER_FAIL";
						t["trade_status"] = "ORDER_FAIL";
						break;
					}
					Result = "ORDER_FAIL";
					t["code"] = "ORDER_FAIL";
					t["order_status"] = "ORDER_FAIL";
					t["trade_status"] = "ORDER_FAIL";
					break;
				case "000000":
				case "SUCCESS":
					Result = "OK";
					t["code"] = "SUCCESS";
					t["Status"] = "00";
					t["order_status"] = "SUCCESS";
					t["trade_status"] = "TRADE_SUCCESS";
					break;
				case "USERPAYING":
				case "NOTPAY":
					Result = "WAIT";
					t["result_message"] = "正在等待用户输入密码！";
					t["rspMsg"] = "正在等待用户输入密码！";
					t["code"] = "WAIT_BUYER_PAY";
					t["order_status"] = "TRADE_SUCCESS";
					t["trade_status"] = "WAIT_BUYER_PAY";
					break;
				default:
					Result = "FAIL";
					t["code"] = "FAIL";
					t["order_status"] = Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					t["trade_status"] = "ORDER_FAIL";
					break;
			}
			t["retcode"] = Result;
			ss = p.GetString("RspDesc");
			t["Message"] = ss;
			t["sub_msg"] = ss;
			t["PayMent"] = PayMent;
			// Both amounts are sum_pay with two decimals, e.g. 12.5 becomes "12.50".
			t["SaleMoney"] = t["total_amount"] = paytime;
			if (Func == "cancel")
			{
				if (Result == "OK")
				{
					t["Status"] = "09";
					t["Message"] = "订单已取消!";
				}
			}
			return t;
		}
		public override object GetOnlinePayResult(g.xdic js)
		{
			forest.ForestJson.SetItem(js, "PayType", "query");
			// return_query is kept as Func; any other value becomes query, and billid becomes the
			// order number.
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			forest.ForestJson.SetItem(js, "order_sn", forest.ForestJson.GetItem(js, "billid"));
			var m1 = OnlinePay(js);
			return m1;
		}
		/// <summary>
		/// Cancel goes through OnlinePay, which uses the closeorder path and marks a successful
		/// reply as Status "09".
		/// </summary>
		public override object OnlinePayCancel(g.xdic js)
		{
			forest.ForestJson.SetItem(js, "PayType", "cancel");
			forest.ForestJson.SetItem(js, "Func", "cancel");
			forest.ForestJson.SetItem(js, "order_sn", forest.ForestJson.GetItem(js, "billid"));
			var m1 = OnlinePay(js);
			return m1;
		}
		/// <summary>
		/// Returns "FAIL", a newline, then "Status:01,Message:" followed by the exception message.
		/// </summary>
		public override string GetErrorReturnMessage(System.Exception ex)
		{
			string ss = string.Empty;
			ss = "FAIL\n";
			ss += "Status:01,Message:" + ex.Message;
			return ss;
		}
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
		/// <summary>
		/// Joins, in the fixed order of s1, the values present and non-empty in rq, each followed
		/// by "|", appends the key, and returns the MD5 of the result; the joined text is left in
		/// rq as sign_data and any old sign is removed first.
		/// </summary>
		public override string GenerateSign(g.xdic rq, string as_apb_nonce)
		{
			string s1 = string.Empty;
			string s2 = string.Empty;
			var u = new System.Text.StringBuilder();
			string as_apb_sign_type = string.Empty;
			s1 = "mchnt_cd,order_type,order_amt,mchnt_order_no,txn_begin_ts,goods_des,term_id,term_ip,auth_code,random_str,version,mchnt_key";
			rq.Remove("sign");
			var sd = s1.Split(',');
			foreach (var item in sd)
			{
				if (item.ToLower().StartsWith("reserved")) continue;
				if (!rq.ContainsKey(item)) continue;
				if (rq[item] == null || rq.GetString(item) == string.Empty) continue;
				switch (item.ToLower())
				{
					case "goods_detail":
						s2 = global::g.xjson.to_string(rq[item]);
						break;
					default:
						s2 = ((object)rq[item]).ToString();
						break;
				}
				u.Append(s2).Append("|");
			}
			u.Append(as_apb_nonce);
			s2 = u.ToString();
			as_apb_sign_type = global::g.xapi.md5(s2);
			rq["sign_data"] = s2;
			return as_apb_sign_type;
		}
	}
}
