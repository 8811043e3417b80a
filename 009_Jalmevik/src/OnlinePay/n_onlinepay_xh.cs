/*
 * Sends one payment-gateway request per call (charge a scanned code, query, cancel or refund) and
 * maps the reply onto the status fields the caller reads. OnlinePay fills in missing request
 * fields (subject, nonce, amount, order number, organ), picks a payment tag from the scanned
 * code's prefix and chooses an endpoint from Func or PayType. It AES-encrypts the payload, signs
 * the envelope and posts it. It writes the exchange to a dated log file, then decrypts a
 * successful reply. GetOnlinePayResult and OnlinePayCancel only preset Func and order_sn before
 * calling OnlinePay.
 */
using System;

using g;

namespace Jalmevik.OnlinePay
{

	public class n_onlinepay_xh : Jalmevik.OnlinePay.n_onlinepay
	{

		#region 变量定义

		/// <summary>
		/// Set from sys_config's AppID in OnlinePay; sent as open_id in the request envelope.
		/// </summary>
		internal string __open_id
		{
			get;
			set;
		}

		/// <summary>
		/// Set from sys_config's SecretKey; it is both the AES key and part of the signed string,
		/// but it is removed before the envelope is sent.
		/// </summary>
		internal string __open_key
		{
			get;
			set;
		}

		/// <summary>
		/// Base URL used only when sys_config gives no "parm" value; the endpoint path is appended
		/// to it.
		/// </summary>
		internal string __url
		{
			get;
			set;
		}

		public string __Subject
		{
			get;
			set;
		}

		/// <summary>
		/// Suffix appended to the Alipay, Weixin or Union prefix when the scanned code sets
		/// pmt_tag.
		/// </summary>
		public string __pmt_tag
		{
			get;
			set;
		}
		#endregion
		public override Object OnlinePay(xdic js)
		{
			string ls_path = string.Empty, ls_url = string.Empty, ls_mercID = string.Empty,
				ls_methodName = string.Empty, ls_transType = string.Empty, ls_response = string.Empty,
				ls_errcode = string.Empty, ls_openid = string.Empty, ls_payType = string.Empty,
				ls_sequenceID = string.Empty, ls_cur_pay = string.Empty, ls_Subject = string.Empty,
				ls_nonce = string.Empty, ls_organ = string.Empty, ls_interfaceVersion = "1.0.0.2", ls_method = "POST",
				ls_userCode = string.Empty, ls_pass = string.Empty, ls_func = string.Empty, ls_ScanPayNo = string.Empty,
				ls_ScanPayType = string.Empty, ls_sign = string.Empty, ls_data = string.Empty, ls_retcode = string.Empty,
				ls_message = string.Empty, ls_html = string.Empty, ls_file = string.Empty, ls_total = string.Empty;

			decimal ldec_cur_pay = 0;

			xdic parm = new xdic();
			// A null or empty __Subject falls back to a fixed default, which becomes ord_name and
			// refund_ord_name.
			ls_Subject = this.__Subject == null ? string.Empty : this.__Subject;
			if(ls_Subject == string.Empty) ls_Subject = "微信支付付款";
			Forest.ForestJson.SetItem(js, "subject", ls_Subject);

			//生成随机字符串
			Forest.ForestJson.SetItem(js, "nonce_str", (Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

			// ls_cur_pay only feeds the SaleMoney and total_amount values in the reply; the amount
			// actually charged comes from cur_pay below.
			ls_cur_pay = Forest.ForestJson.GetItem(js, "SaleMoney");
			if(ls_cur_pay == string.Empty || !Forest.base_function.IsNumber(ls_cur_pay)) ls_cur_pay = Forest.ForestJson.GetItem(js, "sum_pay");

			ls_sequenceID = Forest.ForestJson.GetItem(js, "order_sn");
			// The order number must fit in 20 characters, the same length the generated number
			// below is cut to.
			if(ls_sequenceID.Length > 20) throw new Exception("订单号长度超长!");
			if(ls_sequenceID == string.Empty)
			{
				ls_sequenceID = Forest.ForestJson.GetItem(js, "billid");
				js["order_sn"] = ls_sequenceID;
			}

			ls_func = Forest.ForestJson.GetItem(js, "Func");
			if(ls_func == string.Empty) ls_func = Forest.ForestJson.GetItem(js, "PayType");

			//格式化传入的金额
			if(Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
			{
				js["cur_pay"] = js["total_fee"];
				if(Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["SaleMoney"];
				}
				if(Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["pay_total"];
				}
				if(Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
				{
					js["cur_pay"] = js["Total"];
				}
			}

			// With an 18-digit tick count, Substring(0, 2) keeps the first two digits of the
			// timestamp, so the new number is 2 + 18 = 20 characters.
			if(ls_sequenceID.Length < 10 && ls_func == "createandpay")
			{
				//传入订单号无效，生成新的订单号
				ls_userCode = DateTime.Now.Ticks.ToString();
				ls_transType = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_userCode.Length);
				ls_sequenceID = ls_transType + ls_userCode;
				Forest.ForestJson.SetItem(js, "order_sn", ls_sequenceID);
			}


			ls_organ = Forest.ForestJson.GetItem(js, "organ");
			if(ls_organ == string.Empty && this.Options != null)
			{
				ls_organ = this.Options.GetString("Main", "Organ");
				Forest.ForestJson.SetItem(js, "organ", ls_organ);
			}
			if(ls_organ == string.Empty) Forest.ForestJson.SetItem(js, "organ", "0000");


			// The first two digits of the scanned code pick the wallet: 28 is Alipay, 10 to 15 is
			// WeChat and 62 is UnionPay. 01 only sets the type; other prefixes leave pmt_tag as it
			// was.
			ls_ScanPayNo = Forest.ForestJson.GetItem(js, "ScanPayNo");
			if(ls_ScanPayNo != string.Empty)
			{
				switch(ls_ScanPayNo.Substring(0, 2))
				{
					case "28":
						ls_ScanPayType = "支付宝";
						js["pmt_tag"] = "Alipay" + this.__pmt_tag;
						break;
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						ls_ScanPayType = "微信";
						js["pmt_tag"] = "Weixin" + this.__pmt_tag;
						break;
					case "62":
						ls_ScanPayType = "银联云闪付";
						js["pmt_tag"] = "Union" + this.__pmt_tag;
						break;
					case "01":
						ls_ScanPayType = "数币";
						break;
					case "51":
						break;
					case "20":
						break;
					case "91":
						break;
					case "xx":
						break;
				}
			}
			// Only createandpay validates and parses an amount, so for query, cancel and return
			// ldec_cur_pay stays 0 and the sent original and trade amounts are 0.
			switch(ls_func)
			{
				case "createandpay":// 统一下单并支付
					ls_total = Forest.ForestJson.GetItem(js, "cur_pay");
					// A missing or non-numeric amount, or one of 0 or less, aborts the charge
					// before any request is built.
					if(ls_total == string.Empty ||
						!Forest.base_function.IsNumber(ls_total)) throw new Exception("微支付不允许空刷！");
					ldec_cur_pay = decimal.Parse(ls_total);
					if(ldec_cur_pay <= 0) throw new Exception("收银金额错误！");
					ls_total = Forest.ForestJson.GetItem(js, "cur_pay");
					if(Forest.base_function.IsNumber(ls_total)) js["Total"] = ls_total;
					ls_path = "out_no,pmt_tag,pmt_name,ord_name,original_amount,trade_amount,remark,notify_url,auth_code";
					ls_url = "/mct1/payorder";
					break;
				case "query":// 查询订单
					ls_path = "out_no";
					ls_url = "/mct1/paystatus";
					break;
				case "cancel":// 撤销订单
					ls_path = "out_no";
					ls_url = "/mct1/paycancel";
					break;
				case "return":// 统一退款
					ls_path = "out_no,refund_out_no,refund_ord_name,refund_amount,remark,shop_pass";
					ls_url = "/mct1/payrefund";
					break;
			}

			if(sys_config != null)
			{
				parm["url"] = sys_config.GetString("parm");

				// A non-empty config value replaces the computed pmt_tag: OpenID for Alipay, LogID
				// for UnionPay, and AgentID for every other type, including no scanned code at
				// all.
				switch(ls_ScanPayType)
				{
					case "支付宝":
						js["pmt_tag"] = sys_config.GetString("OpenID") == string.Empty ? js["pmt_tag"] : sys_config.GetString("OpenID");
						break;
					case "银联云闪付":
						js["pmt_tag"] = sys_config.GetString("LogID") == string.Empty ? js["pmt_tag"] : sys_config.GetString("LogID");
						break;
					case "微信":
					case "微支付":
					default:
						js["pmt_tag"] = sys_config.GetString("AgentID") == string.Empty ? js["pmt_tag"] : sys_config.GetString("AgentID");
						break;
				}
				this.__open_id = sys_config.GetString("AppID");
				this.__open_key = sys_config.GetString("SecretKey");

			}

			//urlEncode
			xdic js_data = new xdic();
			js_data["out_no"] = ls_sequenceID;
			js_data["pmt_tag"] = js.GetString("pmt_tag");
			js_data["pmt_name"] = "";
			js_data["ord_name"] = ls_Subject;
			js_data["original_amount"] = Math.Truncate(ldec_cur_pay * 100);
			js_data["trade_amount"] = Math.Truncate(ldec_cur_pay * 100);
			js_data["remark"] = "";
			js_data["notify_url "] = "";
			js_data["auth_code"] = Forest.ForestJson.GetItem(js, "ScanPayNo");
			// A refund gives back the whole amount (cur_pay) under the order's own number.
			js_data["refund_out_no"] = ls_sequenceID;
			js_data["refund_ord_name"] = ls_Subject;
			js_data["refund_amount"] = Math.Truncate(js.GetDecimal("cur_pay") * 100);

			// The whole payload is sent as one encrypted hex string in the data field.
			ls_data = this.AesEncrypt(xjson.to_string(js_data), this.__open_key);

			// The string is signed in insertion order: data, open_id, open_key, timestamp.
			// open_key is removed only after signing, so the key affects the signature without
			// being sent.
			xdic ls_rs = new xdic("data", ls_data, "open_id", this.__open_id, "open_key", this.__open_key, "timestamp", xapi.timestamp());
			ls_sign = this.GenerateSign(ls_rs, this.__open_key);

			ls_rs["sign"] = ls_sign;
			ls_rs.Remove("open_key");

			ls_data = "";
			foreach(var key in ls_rs)
			{
				ls_data += key.Key + "=" + key.Value.ToString() + "&";
			}
			ls_data = ls_data.Substring(0, ls_data.Length - 1);

			// Logs go to one folder per day; each request gets its own file named by order number
			// and ticks.
			ls_file = Jalmevik.NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
			if(!System.IO.Directory.Exists(ls_file)) System.IO.Directory.CreateDirectory(ls_file);
			xdic rs_return = null;
			try
			{
				ls_url = (parm.GetString("url") == string.Empty ? this.__url : parm.GetString("url")) + ls_url;
				ls_file = ls_file + ls_sequenceID + "_" + DateTime.Now.Ticks.ToString() + ".txt";
				ls_response = Forest.n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_data, null, null, 2, System.Text.Encoding.UTF8, null);
				rs_return = xjson.to_object(ls_response) as xdic;
				// Only errcode "0" carries an encrypted data field; it is decrypted and put back
				// into the reply as an object, so js_data now holds the response payload rather
				// than the request.
				if(rs_return.GetString("errcode") == "0")
				{
					js_data = null;

					ls_data = rs_return.GetString("data");
					ls_data = this.AesDecrypt(ls_data, this.__open_key);

					js_data = xjson.to_object(ls_data) as xdic;
					rs_return["data"] = js_data;
					ls_response = "data:\r\n" + xjson.to_string(js_data) + "\r\n\r\n" + xjson.to_string(rs_return);
				}
				else
				{
					ls_response = xjson.to_string(rs_return);
				}
			}
			catch(Exception ex)
			{
				ls_response = "data:\r\n" + xjson.to_string(js_data) + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace;
				// Only a failed name lookup during createandpay becomes a synthetic DNSERROR
				// reply; every other exception is passed on to the caller.
				if(ls_func == "createandpay" && (
					ex.Message.IndexOf("未能解析此远程名称") >= 0 ||
					ex.Message.IndexOf("The remote name could not be resolve") >= 0
						))
				{
					rs_return = new xdic();
					rs_return["code"] = "DNS Error!";
					rs_return["status"] = "DNSERROR";
					rs_return["errcode"] = "DNSERROR";
					rs_return["err_msg"] = ex.Message.Replace("'", "");
				}
				else
					throw ex;
			}
			finally
			{
				// Log-write failures are swallowed so they cannot change the result or hide an
				// exception being rethrown.
				try
				{
					System.IO.File.WriteAllText(ls_file, ls_url + "\r\n\r\n" + xjson.to_string(js) + "\r\n\r\n" + ls_data + "\r\n\r\n" + ls_response, System.Text.Encoding.Default);
				}
				catch
				{
				}
			}

			// The first mapping uses only the transport-level errcode: "00" means success, "01"
			// failure, and every unknown code falls to the default FAIL branch.
			ls_retcode = rs_return.GetString("errcode");
			ls_errcode = ls_retcode;
			rs_return["Status"] = "01";

			switch(ls_retcode)
			{
				case "0":// 访问成功
					ls_retcode = "OK";
					rs_return["Status"] = "00";
					rs_return["order_status"] = "SUCCESS";
					rs_return["trade_status"] = "TRADE_SUCCESS";

					break;
				case "DNSERROR":// 访问失败					
					ls_retcode = "FAIL";
					rs_return["code"] = "FAIL";
					rs_return["order_status"] = "FAIL";
					rs_return["order_status"] = rs_return["trade_status"] = rs_return["result_code"] = "ORDER_FAIL";
					rs_return["result_message"] = rs_return["subMsg"] = "支付服务器无法访问!";
					break;
				case "8002":
					ls_retcode = "FAIL";
					rs_return["order_status"] = "ORDER_FAIL";
					rs_return["trade_status"] = "ORDER_FAIL";
					rs_return["err_msg"] = "订单不存在";
					break;
				case "100":// 系统维护中
				case "200":// 非法请求
				case "201":// 参数错误
				case "300":// 操作失败
				default:// 访问失败					
					ls_retcode = "FAIL";
					rs_return["order_status"] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					rs_return["trade_status"] = "ORDER_FAIL";
					break;
			}
			// For these two codes the payment status inside js_data overrides the first mapping.
			// For DNSERROR, js_data still holds the request payload built above.
			if(ls_errcode == "0" || ls_errcode == "DNSERROR")
			{
				//更改错误的返回代码
				try
				{
					// trade_result is a JSON string nested in the reply; if it is absent or has no
					// respDesc, err_msg keeps its earlier value.
					xdic rs1 = xjson.to_object(js_data?.GetString("trade_result")) as xdic;
					rs_return["err_msg"] = rs1["respDesc"];
				}
				catch
				{
				}

				ls_retcode = string.Empty;
				ls_retcode = js_data?.GetString("status");

				// Status "1" is paid, "4" failed, "2" and "9" still waiting (retcode WAIT), and
				// anything else, including a null js_data, is FAIL.
				switch(ls_retcode)
				{
					case "1"://付款成功
						ls_retcode = "OK";
						rs_return["Status"] = "00";
						rs_return["order_status"] = "SUCCESS";
						rs_return["trade_status"] = "TRADE_SUCCESS";
						rs_return["total_amount"] = rs_return["SaleMoney"] = ls_cur_pay;
						break;
					case "4":// 失败
						ls_retcode = "FAIL";
						rs_return["code"] = "FAIL";
						rs_return["order_status"] = (ls_func == "createandpay") ? "ORDER_FAIL" : "FAIL";
						rs_return["trade_status"] = "TRADE_CLOSED";
						break;
					case "2": //等待付款
					case "9": //付款中
						ls_retcode = "WAIT";
						rs_return["order_status"] = "TRADE_SUCCESS";
						rs_return["trade_status"] = "WAIT_BUYER_PAY";
						break;
					default:
						ls_retcode = "FAIL";
						rs_return["order_status"] = (ls_func == "createandpay") ? "ORDER_FAIL" : "FAIL";
						rs_return["trade_status"] = "ORDER_FAIL";
						break;
				}
			}

			rs_return["retcode"] = ls_retcode;
			ls_message = rs_return.GetString("err_msg");
			rs_return["sub_msg"] = ls_message;
			rs_return["Message"] = ls_message;

			//撤单状态单独处理
			if(ls_func == "cancel")
			{
				if(ls_retcode == "OK")
				{
					rs_return["Status"] = "09";
					rs_return["Message"] = "订单已取消!";
				}
			}
			else
			{
				if(ls_retcode == "OK")
					rs_return["SaleMoney"] = ls_cur_pay;
			}

			return rs_return;
		}

		public virtual void SetOnlinePayType(xdic parm)
		{
		}
		public override Object GetOnlinePayResult(xdic js)
		{
			// Both PayType and Func are set, and Func wins inside OnlinePay, so return_query is
			// passed through unchanged. The order number is always replaced by billid.
			Forest.ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = (js.GetString("Func") == "return_query") ? "return_query" : "query";
			Forest.ForestJson.SetItem(js, "order_sn", Forest.ForestJson.GetItem(js, "billid"));
			Object rs = this.OnlinePay(js);
			return rs;
		}
		public override Object OnlinePayCancel(xdic js)
		{
			// Forces the cancel branch, which posts only out_no-relevant data to the cancel
			// endpoint, and uses billid as the order number.
			Forest.ForestJson.SetItem(js, "PayType", "cancel");
			Forest.ForestJson.SetItem(js, "Func", "cancel");
			Forest.ForestJson.SetItem(js, "order_sn", Forest.ForestJson.GetItem(js, "billid"));
			Object rs = this.OnlinePay(js);
			return rs;
		}
		public override string GetErrorReturnMessage(Exception ex)
		{
			string ls_return = string.Empty;
			ls_return = "FAIL\n";
			ls_return += string.Format("Status:01,Message:{0}", ex.Message);
			return ls_return;
		}
		/// <summary>
		/// Joins every key=value pair in the dictionary's order with '&amp;', writing null values
		/// as empty. The result goes through xapi.sha1 and then xapi.md5.
		/// </summary>
		public override string GenerateSign(xdic rs, string as_apb_nonce)
		{

			string signature = string.Empty, signList = string.Empty;

			foreach(var key in rs)
			{
				signList += key.Key + "=" + (key.Value == null ? "" : key.Value.ToString()) + "&";
			}
			signList = signList.Substring(0, signList.Length - 1);
			signature = xapi.md5(xapi.sha1(signList));
			return signature;
		}
		/// <summary>
		/// ECB with PKCS7 padding; the key is the UTF-8 bytes of the given string, so Rijndael
		/// needs it to be 16, 24 or 32 bytes. Empty input returns null, and the output is
		/// upper-case hex.
		/// </summary>
		public override string AesEncrypt(string str, string key)
		{
			if(String.IsNullOrEmpty(str)) return null;
			Byte[] toEncryptArray = System.Text.Encoding.UTF8.GetBytes(str);

			System.Security.Cryptography.RijndaelManaged rm = new System.Security.Cryptography.RijndaelManaged
			{
				Key = System.Text.Encoding.UTF8.GetBytes(key),
				Mode = System.Security.Cryptography.CipherMode.ECB,
				Padding = System.Security.Cryptography.PaddingMode.PKCS7
			};

			System.Security.Cryptography.ICryptoTransform cTransform = rm.CreateEncryptor();
			Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

			return xapi.hex(resultArray).ToUpper();
		}
		/// <summary>
		/// Reverses AesEncrypt: hex to bytes, decrypt with the same key settings, UTF-8 text. Empty
		/// input returns null.
		/// </summary>
		public override string AesDecrypt(string str, string key)
		{
			if(String.IsNullOrEmpty(str)) return null;

			Byte[] toEncryptArray = xapi.unhex(str);

			System.Security.Cryptography.RijndaelManaged rm = new System.Security.Cryptography.RijndaelManaged
			{
				Key = System.Text.Encoding.UTF8.GetBytes(key),
				Mode = System.Security.Cryptography.CipherMode.ECB,
				Padding = System.Security.Cryptography.PaddingMode.PKCS7
			};

			System.Security.Cryptography.ICryptoTransform cTransform = rm.CreateDecryptor();
			Byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

			return System.Text.Encoding.UTF8.GetString(resultArray);
		}
	}
}
