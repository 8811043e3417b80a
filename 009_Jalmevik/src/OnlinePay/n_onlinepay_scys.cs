/*
 * Builds, signs and sends payment, query and refund requests to one scan-to-pay gateway, then maps
 * the reply onto the order_status, trade_status, retcode and Status fields that callers read.
 * OnlinePay does the work: it normalises the incoming dictionary, picks a field whitelist and path
 * from Func, encrypts the filtered payload with 3DES under a secret derived from deviceNo and
 * deviceKey, and posts it with an MD5 signature. GetOnlinePayResult and OnlinePayCancel only
 * rewrite Func, PayType and order_sn before calling it. deviceKey must be set before the data
 * secret is computed, so OnlinePay calls Authen first whenever the key is empty.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Jalmevik.Net;
using Jalmevik.Forest;
namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_scys : n_onlinepay
	{
		/// <summary>
		/// Of these four, only mer_no survives the field filter in OnlinePay; mer_code, term_code
		/// and organiz_no go into the payload but appear in no whitelist. organiz_no still reaches
		/// the gateway as the envelope's organizNo.
		/// </summary>
		internal string mer_no { get; set; }
		internal string mer_code { get; set; }
		internal string term_code { get; set; }
		internal string organiz_no { get; set; }

		internal string public_key { get; set; }
		internal string private_key { get; set; }
		
		internal string AppSecret { get; set; }
		internal string deviceNo { get; set; }
		/// <summary>
		/// Empty until Authen binds the device and stores the returned device_key; GetDataSecrect
		/// hashes it into every request secret.
		/// </summary>
		internal string deviceKey { get; set; }
		internal string EncryptType { get; set; }
		internal string url { get; set; } = "";

		public n_onlinepay_scys()
		{
			url = "https://stg1-qr.wpgjcs.com";
			deviceNo = "YOUR_DEVICE_NO";
		}
		/// <summary>
		/// Handles createandpay, query and cancel in one method, chosen by Func (or PayType when
		/// Func is empty), and returns the gateway reply dictionary with status fields added.
		/// </summary>
		public override object OnlinePay(g.xdic js)
		{
			string ls_fields = string.Empty;
			string ls_url = string.Empty;
			string ls_action = "POST";
			string ls_input = string.Empty;
			string order_title = string.Empty;
			string loc_billid = string.Empty;
			string ls_status = string.Empty;
			string ls_msg = string.Empty;
			string organ = string.Empty;
			string func = string.Empty;

			//收银入账
			string ls_total_pay = string.Empty;
			string ls_sale_money = string.Empty;
			double ll_funcret = 0;

			string ErrLogPath = string.Empty;
			string bar = string.Empty;
			string bank = string.Empty;
			object[] rows = null;
			DateTime begindate = DateTime.Now;
			string ls_secret = string.Empty;
			string ls_signature = string.Empty;
			string ret = string.Empty;

			if (order_title == string.Empty) order_title = "微信支付付款";
			ForestJson.SetItem(js, "subject", order_title);
			ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

			ls_sale_money = ForestJson.GetItem(js, "SaleMoney");
			// SaleMoney wins when it is numeric; otherwise sum_pay is used unchecked. This value
			// becomes order_amt and the reported SaleMoney.
			if (ls_sale_money == string.Empty || !base_function.IsNumber(ls_sale_money)) ls_sale_money = ForestJson.GetItem(js, "sum_pay");

			loc_billid = ForestJson.GetItem(js, "order_sn");
			// The 20-character limit applies only to a caller-supplied order_sn, because the
			// billid fallback below is not measured.
			if (loc_billid.Length > 20) throw new Exception("订单号长度超长!");
			if (loc_billid == string.Empty)
			{
				loc_billid = ForestJson.GetItem(js, "billid");
				js["order_sn"] = loc_billid;
			}
			func = ForestJson.GetItem(js, "Func");
			if (func == string.Empty) func = ForestJson.GetItem(js, "PayType");

			// Only runs when cur_pay is empty. Sources are tried in the order total_fee,
			// SaleMoney, pay_total, Total, and the first non-empty value wins.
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
			// For a new payment with a short bill id, builds a 20-character id from the current
			// time. For example, an 18-digit tick count leaves room for 2 characters, so the id is
			// the first two characters of the year followed by the ticks.
			if (loc_billid.Length < 10 && func == "createandpay")
			{
				loc_billid = DateTime.Now.Ticks.ToString();
				string hd = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - loc_billid.Length);
				loc_billid = hd + loc_billid;
				ForestJson.SetItem(js, "order_sn", loc_billid);
			}

			organ = ForestJson.GetItem(js, "organ");
			if (organ == string.Empty && Options != null)
			{
				organ = Options.GetString("Main", "Organ");
				ForestJson.SetItem(js, "organ", organ);
			}
			if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

			g.xdic as_dic = new g.xdic();
			// The first two characters of ScanPayNo select only the display label returned in
			// payment. Substring(0,2) needs at least two characters.
			bar = ForestJson.GetItem(js , "ScanPayNo");
			if (bar != string.Empty)
			{
				switch (bar.Substring(0,2))
				{
					case "28": bank = "支付宝"; break;
					case "10": case "11": case "12": case "13": case "14": case "15":
							bank = "微支付"; break;
					case "62": bank = "银联云闪付"; break;
					case "01": bank = "数币"; break;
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
					// The unit price is the line total divided by the quantity, for example
					// sum_sell 10 over amount 3 gives 3.33. An amount of 0 makes the decimal
					// division throw.
					row["price"] = Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount"), 2);
				}
			}
			// Any other func value leaves ls_fields and ls_url empty, so the filter below removes
			// every payload key.
			switch (func)
			{
				case "createandpay":
					ls_total_pay = ForestJson.GetItem(js, "cur_pay");//获取真实实收金额
					if (ls_total_pay == string.Empty || !base_function.IsNumber(ls_total_pay))
					{
						throw new Exception("微支付不允许空刷！");
					}

					ll_funcret = double.Parse(ls_total_pay);
					if (ll_funcret <= 0d) throw new Exception("收银金额错误！");
					ls_total_pay = ForestJson.GetItem(js, "cur_pay");
					if (base_function.IsNumber(ls_total_pay)) js["Total"] = ls_total_pay;
					ls_fields = "device_no,mer_no,payway_code,mer_order_id,order_title,order_amt,bar_code,face_code,open_id,sub_open_id,longlatitude,ch_tracking_no,qr_auth_code,qr_auth_code,operater_no,notifyurl";
					ls_url = "/payment/order";
					break;
				case "query":
					ls_fields = "device_no,mer_no,mer_order_id";
					ls_url = "/query/order";
					break;
				case "cancel":
					ls_fields = "device_no,mer_no,order_id,trade_no,qr_auth_code,order_amt,refund_code,operater_no,refund_notifyurl";
					ls_url = "/refund/order";
					break;
			}

			as_dic["device_no"] = deviceNo;
			as_dic["mer_no"] = mer_no;
			as_dic["mer_code"] = mer_code;
			as_dic["term_code"] = term_code;
			as_dic["bar_code"] = js["ScanPayNo"];
			as_dic["open_id"] = "";
			// The gateway order id joins corpid, organ and the bill id with underscores, and
			// trade_no reuses the same string, so refunds address the order by that composite id.
			as_dic["mer_order_id"] = corpid + "_" + js.GetString("organ") + "_" + loc_billid;
			as_dic["order_title"] = order_title;
			// Falls back to 0 when the sale money is not numeric, and always formats with two
			// decimals, for example 12.5 becomes "12.50".
			as_dic["order_amt"] = global::g.xapi.sdec(ls_sale_money, 0).ToString("0.00");
			as_dic["longlatitude"] = "0";
			as_dic["operater_no"] = js["receid"];
			as_dic["organiz_no"] = organiz_no;
			as_dic["trade_no"] = as_dic["mer_order_id"];

			// Wrapping the list and each key in commas makes IndexOf match whole names only, so
			// ",mer_no," is found but a partial name such as ",no," is not. A key is kept only if
			// it is listed, non-null and non-empty.
			ls_fields = "," + ls_fields.ToLower() + ",";
			foreach (string key in as_dic.Keys.ToList())
			{
				if (!(ls_fields.IndexOf("," + key.ToLower() + ",") >= 0 && as_dic[key] != null) || string.IsNullOrEmpty(as_dic.GetString(key))) as_dic.Remove(key);
			}

			// The outer envelope stays unencrypted. serialNo and timestamp are fresh per call and
			// are what GetAppSecrect hashes.
			g.xdic request = new g.xdic(new object[]{
				"serialNo" , base_function.GenerateGUID().Replace("-","").ToUpper(),
				"version" , "1.0",
				"timestamp" , DateTime.Now.ToString("yyyyMMddHHmmssfff"),
				"data" , string.Empty,
				"signature" , string.Empty,
				"extras" , "",
				"organizNo" , organiz_no,
				"deviceNo" , deviceNo
			});
			// Must run before GetDataSecrect, which hashes deviceKey. Authen also writes data and
			// signature into this request, and the two lines after the encryption overwrite them.
			if (string.IsNullOrEmpty(deviceKey)) Authen(null, request);
			ls_secret = GetDataSecrect(request);
			// 3DES in ECB mode uses the first 24 characters of the data secret as its key.
			ls_input = Encrypt3Des(global::g.xjson.to_string(as_dic), ls_secret.Substring(0, 24), CipherMode.ECB, "");
			// The signature is the MD5 of the ciphertext followed by the secret; Authen checks
			// replies the same way.
			ls_signature = global::g.xapi.md5(ls_input + ls_secret);
			request["data"] = ls_input;
			request["signature"] = ls_signature;

			ls_url = url + ls_url;
			g.xdic output = new g.xdic();
			g.xdic r = new g.xdic();
			try
			{
				// Each exchange is logged under ApplicationPath\ResultFiles\<date>\, and the
				// directory is created on first use.
				ErrLogPath = (NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\");
				if (!Directory.Exists(ErrLogPath)) Directory.CreateDirectory(ErrLogPath);

				begindate = DateTime.Now;
				ls_input = global::g.xjson.to_string(request);
				ret = n_httpobject.GetWebMethodResult(ls_url, ls_action, null, n_httpobject.urlencode(ls_input), null, "application/json");
				output = global::g.xjson.to_object(ret) as g.xdic;
				ls_status = output.GetString("code");
				// Known error codes and the waiting-for-password code are answered without
				// decrypting anything. Every other code is treated as carrying an encrypted data
				// field.
				switch (ls_status)
				{
					case "1001":
					case "1003":
					case "4004":
					case "e004":
						r["order_status"] = "3";
						r["err_msg"] = output["msg"];
						break;
					case "4005":
						r["order_status"] = "0";
						r["err_msg"] = "等待用户输入密码!";
						break;
					default:
						ls_input = output.GetString("data");
						string ls_data = Decrypt3Des(ls_input, ls_secret, CipherMode.ECB, "");
						r = global::g.xjson.to_object(ls_data) as g.xdic;
						break;
				}
			}
			catch (Exception ex)
			{
				ret = ex.Message + "\r\n\r\n" + ex.StackTrace;
				// Only an unresolved host name during payment creation becomes a failed order
				// result; every other exception is rethrown after the finally block logs it.
				if (func == "createandpay"
				&& (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve"))
				)
				{
					r = new g.xdic();

					r["order_status"] = "3";
					r["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
					r["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
				}
				else
				{
					throw ex;
				}
			}
			finally
			{
				// The log file name is the bill id plus the current ticks, so repeated calls for
				// one order do not overwrite each other. Any write failure is swallowed.
				ErrLogPath = ErrLogPath + loc_billid + "_" + DateTime.Now.Ticks.ToString() + ".txt";

				try
				{
					string body = ls_url + "\r\n\r\n" + global::g.xjson.to_string(js) + "\r\n\r\nStart:" + begindate.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_input + "\r\n\r\n" + ret + "\r\n\r\n请求signature:" + ls_signature + "\r\n\r\ndeviceNo:" + deviceNo + "\r\n\r\ndata:" + global::g.xjson.to_string(r) + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
					File.WriteAllText(ErrLogPath, body, System.Text.Encoding.Default);
				}
				catch { }
			}

			// r's order_status maps to retcode: 1 gives OK, 3 and 5 give FAIL, and anything else,
			// including the 0 used for password entry, gives WAIT.
			ls_status = r.GetString("order_status");
			switch (ls_status)
			{
				case "1":
					ls_status = "OK";

					output["Status"] = "00";
					output["order_status"] = "SUCCESS";
					output["trade_status"] = "TRADE_SUCCESS";
					break;
				case "3":
					ls_status = "FAIL";

					output["order_status"] = "ORDER_FAIL";
					output["trade_status"] = "ORDER_FAIL";
					output["sub_msg"] = output["transStatusDesc"];
					break;
				case "5":
					ls_status = "FAIL";

					output["code"] = "FAIL";
					output["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					output["trade_status"] = "TRADE_CLOSED";
					output["result_message"] = "订单已撤销";
					break;
				default:
					ls_status = "WAIT";

					output["order_status"] = "TRADE_SUCCESS";
					output["trade_status"] = "WAIT_BUYER_PAY";
					break;
			}
			output["retcode"] = ls_status;

			// Message comes from the raw reply's err_msg, not from r.
			ls_msg = output.GetString("err_msg");

			output["posid"] = js["posid"];
			output["receid"] = js["receid"];
			output["receipt"] = js["receipt"];

			output["Message"] = ls_msg;
			output["payment"] = bank;

			// A successful cancel reports Status 09, while a successful payment or query reports
			// the original sale money as SaleMoney and total_amount.
			if (func == "cancel")
			{
				if (ls_status == "OK")
				{
					output["Status"] = "09";
					output["Message"] = "订单已取消!";
				}
			}
			else
			{
				if (ls_status == "OK") output["SaleMoney"] = output["total_amount"] = ls_sale_money;
			}
			return output;
		}
		/// <summary>
		/// Forces a query, keeping return_query if the caller asked for it, and addresses the order
		/// by billid.
		/// </summary>
		public override object GetOnlinePayResult(g.xdic js)
		{
			ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object ret = OnlinePay(js);
			return ret;
		}
		/// <summary>
		/// Forces a cancel addressed by billid; OnlinePay then posts the cancel field list to the
		/// refund path.
		/// </summary>
		public override object OnlinePayCancel(g.xdic js)
		{
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			object ret = OnlinePay(js);
			return ret;
		}
		/// <summary>
		/// Produces a two-line text of the form "FAIL\nStatus:01,Message:&lt;exception
		/// message&gt;".
		/// </summary>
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
		/// AES in ECB mode with PKCS7 padding, Base64 output. Empty input returns null, and the key
		/// length must be one AES accepts.
		/// </summary>
		public override string AesEncrypt(string str, byte[] key)
		{
			//配置加密选项  
			if (string.IsNullOrEmpty(str)) return null;
			byte[] keyArray = System.Text.Encoding.UTF8.GetBytes(str);

			var getCacheAesCompositeKey = new RijndaelManaged();
			getCacheAesCompositeKey.Key = key;
			getCacheAesCompositeKey.Mode = CipherMode.ECB;
			getCacheAesCompositeKey.Padding = PaddingMode.PKCS7;//填充字节，默认模式  
			// ECB uses no IV, so the zero IV has no effect on the output.
			getCacheAesCompositeKey.IV = new byte[16];
			//获取加密对象  
			var desEncrypt = getCacheAesCompositeKey.CreateEncryptor();
			//开始加密工作
			byte[] result = desEncrypt.TransformFinalBlock(keyArray, 0, keyArray.Length);
			//返回转base64的加密的字符串。   
			return Convert.ToBase64String(result, 0, result.Length);
		}
		/// <summary>
		/// Binds deviceNo with the gateway and stores the returned device_key. as_parm must be the
		/// request envelope, because its serialNo and timestamp feed the secret and the whole
		/// dictionary is posted.
		/// </summary>
		public override object Authen(IForestConnection sqlca , object as_parm)
		{
			string ls_input = string.Empty;
			string ls_output = string.Empty;
			string url = string.Empty;
			global::g.xdic lds_dic = as_parm as global::g.xdic;
			string secrect = GetAppSecrect(lds_dic);
			string sign = string.Empty;

			lds_dic.Remove("token");

			global::g.xdic as_dic = new global::g.xdic(new object[]{
				"device_no" , deviceNo,
				"hardware_no" , deviceNo
			});
			url = this.url + "/device/bind";
			ls_input = Encrypt3Des(global::g.xjson.to_string(as_dic) , secrect.Substring(0,24) , System.Security.Cryptography.CipherMode.ECB , "");
			lds_dic["data"] = ls_input;
			sign = global::g.xapi.md5(ls_input + secrect);
			lds_dic["signature"] = sign;
			ls_input = n_httpobject.urlencode(global::g.xjson.to_string(lds_dic));
			ls_output = n_httpobject.GetWebMethodResult(url, "POST", null, ls_input, "", "application/json;charset=UTF-8");
			as_dic = global::g.xjson.to_object(ls_output) as global::g.xdic;
			// The reply carries its own serialNo and timestamp, so its secret is derived again
			// from the reply before the signature is checked.
			secrect = GetAppSecrect(as_dic);
			string data = as_dic.GetString("data");
			string signature = as_dic.GetString("signature");
			sign = global::g.xapi.md5(data + secrect);
			// A mismatched signature throws before any decryption, leaving deviceKey unchanged.
			if (signature != sign) throw new Exception("验签失败!");
			ls_output = Decrypt3Des(data, secrect, System.Security.Cryptography.CipherMode.ECB, "");
			as_dic = global::g.xjson.to_object(ls_output) as global::g.xdic;
			deviceKey = as_dic.GetString("device_key");

			return true;
			
		}

		/// <summary>
		/// Takes the characters at even positions of serialNo plus timestamp and hashes them. For
		/// example, "ABCDEF" becomes "ACE"; a 32-character serial and a 17-character timestamp give
		/// 49 characters and keep 25.
		/// </summary>
		private string GetAppSecrect(g.xdic rq)
		{
			string deviceKey = string.Empty;
			string ls_serial_stamp = rq.GetString("serialNo") + rq.GetString("timestamp");

			StringBuilder sb = new StringBuilder();
			for (int index = 0; index < ls_serial_stamp.Length; index = index + 2)
			{
				sb.Append(ls_serial_stamp[index]);
			}
			string ls_even_chars = sb.ToString();
			deviceKey = global::g.xapi.md5(ls_even_chars);

			return deviceKey;
		}

		/// <summary>
		/// The secret is the MD5 of three concatenated hashes: deviceNo hashed twice, then
		/// deviceKey. It depends only on the device, not on the request.
		/// </summary>
		private string GetDataSecrect(g.xdic rq)
		{
			string md5_1 = global::g.xapi.md5(rq.GetString("deviceNo"));
			string md5_2 = global::g.xapi.md5(rq.GetString("deviceNo"));
			string md5_3 = global::g.xapi.md5(deviceKey);
			string secrect = global::g.xapi.md5(md5_1 + md5_2 + md5_3);

			return secrect;
		}
	}
}
