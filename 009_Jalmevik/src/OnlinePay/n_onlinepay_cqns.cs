/*
 * Builds, signs and sends payment requests to one bank's open-API gateway and maps the reply into
 * a common result dictionary. OnlinePay first normalizes the incoming xdic: subject, amounts,
 * order number, organ code and payment label. It then picks a remote method and an allowed field
 * list from Func or PayType and fills an envelope and a business-field dictionary. It signs the
 * sorted envelope with GenerateSign, posts it and logs request and response to a dated file.
 * GetOnlinePayResult and OnlinePayCancel only set Func, PayType and order_sn before calling
 * OnlinePay, and the private key is loaded once and cached in privateKey1 for later signatures.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using g;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_cqns : n_onlinepay 
	{
		internal string appId { get ; set ; }
		internal string loctnNo { get ; set ; }
		internal string public_Key { get ; set ; }
		/// <summary>
		/// Holds either PEM key text (over 100 characters) or a certificate file path; GenerateSign
		/// reads it only until privateKey1 is set.
		/// </summary>
		internal string private_Key { get ; set ; }
		internal string feeUnitCd { get ; set ; }
		internal string sPublic_key { get ; set ; }
		public string Subject { get ; set ; }
		/// <summary>
		/// Cached signing key; once set, later GenerateSign calls ignore their key argument.
		/// </summary>
		private RSACryptoServiceProvider privateKey1 = null;

		public n_onlinepay_cqns()
		{
			InterFaceType = "重庆农信";
		}
		public override object OnlinePay(xdic js)
		{
			string ls_sign = string.Empty
				 , ls_sql = string.Empty
				 , ls_methodName = "POST"
				 , ls_subject = string.Empty
				 , ls_organ = string.Empty
				 , ls_order_sn = string.Empty
				 , ls_warn = string.Empty
				 , ls_strpay = string.Empty
				 , ls_sum_pay = string.Empty
				 , ls_total = string.Empty
				 , ls_apiall = string.Empty
				 , ls_body = string.Empty
				 , ls_resultCode = string.Empty
				 , ls_rsa = string.Empty
				 , ls_qs = string.Empty
			     , ls_SaleMoney = string.Empty;
			double ll_decimal = 0;
			xdic ldc_json = new xdic();
			xdic ldc_b = new xdic();
			xdic ldc_r = null;
			xdic ldc_rsp = null;
			string ls_result = string.Empty;
			string ls_return = js.GetItem("payment");
			
			DateTime startTime = DateTime.Now;
			
			// The subject comes from the Subject property, then from the Options setting, then
			// from a fixed default.
			ls_subject = (Subject??String.Empty);
			if(ls_subject == String.Empty && Options!=null)ls_subject = Options.GetString("WeiXin","subject");
			if(ls_subject==String.Empty)ls_subject = "微信支付付款";
			js.SetItem("subject",ls_subject);
			js.SetItem("nonce_str",(base_function.GenerateGUID().Replace("-","")+DateTime.Now.Ticks.ToString()).Substring(0,32));
			
			ls_SaleMoney = js.GetItem("SaleMoney");
			if(ls_SaleMoney == string.Empty || !base_function.IsNumber(ls_SaleMoney))ls_SaleMoney = js.GetItem("sum_pay");
			// A non-zero SaleMoney is rewritten in cents, e.g. "12.34" becomes "1234";
			// ls_SaleMoney keeps the original text and is written back once a reply is parsed.
			if((ls_SaleMoney!=string.Empty?decimal.Parse(ls_SaleMoney):0)!=0)js.SetItem("SaleMoney",(double.Parse(ls_SaleMoney)*100).ToString("0"));
			
			ls_order_sn = js.GetItem("order_sn");
			// Only a supplied order_sn is length-checked; a billid fallback is taken as it is.
			if(ls_order_sn.Length>20)throw new Exception("订单号长度超长!");
			if(ls_order_sn==string.Empty)
			{
				ls_order_sn = js.GetItem("billid");
				js["order_sn"] = ls_order_sn;
			}
			
			//支付类型
			ls_sign = js.GetItem("Func");
			if(ls_sign==string.Empty)ls_sign = js.GetItem("PayType");
			// cur_pay falls back in order to total_fee, SaleMoney (already in cents by this
			// point), pay_total and Total.
			if(js.GetItem("cur_pay")==string.Empty)
			{
				js["cur_pay"] = js["total_fee"];
				if(js.GetItem("cur_pay")==string.Empty)
				{
					js["cur_pay"] = js["SaleMoney"];
				}
				if(js.GetItem("cur_pay")==string.Empty)
				{
					js["cur_pay"] = js["pay_total"];
				}
				if(js.GetItem("cur_pay")==string.Empty)
				{
					js["cur_pay"] = js["Total"];
				}
			}	
			
			// When paying, numbers shorter than 10 characters, including an empty billid, are
			// replaced by a generated one.
			if(ls_order_sn.Length<10 && ls_sign=="createandpay")
			{
				// The generated number is always 20 characters: the tick count is prefixed by the
				// start of the timestamp. With an 18-digit tick count, the prefix is the first two
				// characters of the year.
				ls_order_sn = DateTime.Now.Ticks.ToString();
				ls_sql = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20-ls_order_sn.Length);
				ls_order_sn = ls_sql+ls_order_sn;
				js.SetItem("order_sn",ls_order_sn);
			}
			
			//机构代码
			ls_organ = js.GetItem("organ");
			if(ls_organ==string.Empty && Options!=null)
			{
				ls_organ = Options.GetString("Main","Organ");
				js.SetItem("organ",ls_organ);
			}
			if(ls_organ==string.Empty)js.SetItem("organ","0000");
			
			
			ls_strpay = js.GetItem("ScanPayNo");
			if(ls_strpay!=string.Empty)
			{
				// The first two characters of the scanned code choose the payment label returned
				// as PayMent. Some prefixes also set pay_type; unknown prefixes keep the incoming
				// payment value.
				switch(ls_strpay.Substring(0,2))
				{
					case "28":
						ls_return = "支付宝";
						js["pay_type"] = "2";
						break;
					case "10":
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						ls_return = "微信";
						js["pay_type"] = "1";
						break;
					case "51":
						ls_return = "翼支付";
						break;
					case "62":
						ls_return = "银联云闪付";
						break;
					case "01":
						ls_return = "数币";
						break;
					case "xx":
						ls_return = "百度";
						js["pay_type"] = "3";
						break;
				}
			}
			
			// Every Func except shoplist needs appId and private_Key before anything is built.
			if(ls_sign.ToLower()!="shoplist")
			{
				if(appId==null || appId == string.Empty)throw new ServerWarningException("未能获取AppID，不能完成支付！");
				if(private_Key==null || private_Key == string.Empty)throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
			}
			
			// A Func not listed here leaves ls_apiall empty, so the filter below strips every
			// business field, and the method name stays "POST".
			switch(ls_sign)
			{
				case "createandpay"://付钱下单
					ls_sum_pay = js.GetItem("cur_pay");
					if(ls_sum_pay==string.Empty || !base_function.IsNumber(ls_sum_pay))
					{
						throw new Exception("微支付不允许空刷！");
					}
					
					ll_decimal = double.Parse(ls_sum_pay);
					if(ll_decimal<=0)throw new Exception("收银金额错误！");
					ls_sum_pay = js.GetItem("cur_pay");
					if(base_function.IsNumber(ls_sum_pay))js["Total"] = ls_sum_pay;
					
					ls_apiall = "txChnl,getTime,loctnNo,traderName,backA,usrNo,devcNo,termNo,docId,feeUnitCd,tmCode,batchno,longitude,latitude,termIp,devCode,noteAmt,txAmt,recNum,orderGoodsArray,rmrk,crNum,discountArray,versionNo";
					ls_methodName = "PAYI1SM0001";
					break;
				case "cancel":
					ls_apiall = "txChnl,getTime,loctnNo,traderName,backA,usrNo,devcNo,termNo,docId,feeUnitCd,tmCode,batchno,longitude,latitude,termIp,noteAmt,oldTxSeqNo,origTellerSeq,qryEndTm,rmrk,versionNo";
					ls_methodName = "PAYI1SM0003";
					// A cancel request is never sent; this throw ends OnlinePay before any
					// envelope is built.
					throw new Exception("农商行支付,不允许取消!\r\n等待30秒使自动失效!");
				case "return":
					ls_apiall = "txChnl,getTime,loctnNo,traderName,backA,usrNo,devcNo,termNo,docId,feeUnitCd,tmCode,batchno,longitude,latitude,termIp,noteAmt,oldTxSeqNo,origTellerSeq,qryEndTm,rmrk,versionNo";
					ls_methodName = "PAYI1SM0003";
					break;
				case "query":
				case "return_query":
				case "refresh":
					ls_apiall = "txChnl,getTime,loctnNo,traderName,backA,usrNo,devcNo,termNo,docId,feeUnitCd,tmCode,batchno,longitude,latitude,termIp,oldTxSeqNo,origTellerSeq,qryEndTm,rmrk,versionNo";
					ls_methodName = "PAYI1SM0004";
					break;
			}
			
			// These copies under other key names go only into js, which is written to the log
			// file; the request is built from ldc_b and ldc_json.
			js["merchant_order_sn"] = js["order_sn"];
			js["type"] = js["pay_type"];
			js["auth_code"] = js["ScanPayNo"];
			js["total_fee"] = js["cur_pay"];
			js["merchant_refund_sn"] = js["order_sn"];
			js["goods_tag"] = "样板科技";
			js["limit"] = 100;
			// Under 50 sale lines are rewritten into goods_detail. The price is the unit price in
			// cents, rounded down, e.g. sum_sell 10 and amount 3 give 333.
			if(js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length<50)
			{
				var obj = js["salesitems"] as object[];
				foreach(xdic itm in obj)
				{
					if(itm==null)continue;
					itm["goods_id"] = itm.GetString("barcode");
					itm["goods_name"] = itm.GetString("name");
					itm["quantity"] = itm.GetDecimal("amount");
					itm["price"] = Math.Floor(itm.GetDecimal("sum_sell")/itm.GetDecimal("amount")*100);			//原价
					itm.Remove("barcode");
					itm.Remove("code");
					itm.Remove("name");
					itm.Remove("amount");
					itm.Remove("sum_sell");
				}
				
				js["detail"] = new xdic(
					"cost_price",Math.Floor(js.GetDecimal("Total")*100)
					,"receipt_id",js["receipt"]
					,"goods_detail",obj
				);
			}
			
			// sum_pay as two-decimal yuan text, returned later as SaleMoney and total_amount.
			ls_total = js.GetDecimal("sum_pay").ToString("0.00");
			
			// Envelope fields; together with bizInfo they form the signed text.
			ldc_b["appId"]=appId;
			ldc_b["method"]=ls_methodName;
			ldc_b["format"]="JSON";
			ldc_b["charSet"]="UTF-8";
			ldc_b["signType"]="RSA2";
			ldc_b["time"]=DateTime.Now.ToString("yyyyMMddHHmmss");
			ldc_b["ver"]="0.0.1";
			ldc_b["seq"]=xapi.nonce();
			ldc_b["custIp"]="255.255.255.0";
			
			ldc_json["txChnl"]="74";
			ldc_json["getTime"]=js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
			ldc_json["loctnNo"]=loctnNo;
			ldc_json["traderName"]="";
			ldc_json["backA"]=js.GetString("organ");
			ldc_json["usrNo"]=js.GetString("receid");
			ldc_json["devcNo"]=js.GetString("posid");
			ldc_json["termNo"]=js.GetString("posid");
			// Only createandpay uses the order number as docId; other calls get ticks plus a
			// random four-digit suffix.
			ldc_json["docId"]=ls_sign=="createandpay"?ls_order_sn:DateTime.Now.Ticks.ToString()+new Random().Next(1000,9999).ToString();
			ldc_json["feeUnitCd"]=feeUnitCd;
			ldc_json["tmCode"]="A888";
			ldc_json["batchno"]="";
			ldc_json["longitude"]="";
			ldc_json["latitude"]="";
			ldc_json["termIp"]="";
			ldc_json["devCode"]=js["ScanPayNo"];
			// Amounts go in whole cents with the fraction cut off, e.g. 12.345 becomes 1234.
			ldc_json["noteAmt"]=Math.Truncate(js.GetDecimal("sum_pay")*100);
			ldc_json["txAmt"]=Math.Truncate(js.GetDecimal("sum_pay")*100);
			ldc_json["recNum"]="";
			ldc_json["rmrk"]="";
			ldc_json["crNum"]="";
			ldc_json["discountArray"]="";
			ldc_json["versionNo"]="";
			ldc_json["oldTxSeqNo"]="";
			ldc_json["origTellerSeq"]=ls_order_sn;
			ldc_json["qryEndTm"]=js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
			
			// Commas around each name make IndexOf match whole names only. Fields missing from the
			// method's list, or empty like traderName, are removed. The keys are copied to an
			// array first because the dictionary changes inside the loop.
			ls_apiall = "," + ls_apiall.ToLower() + ",";
			var rhDic = ldc_json.Keys.ToArray();
			foreach(var key in rhDic)
			{
				if(ls_apiall.IndexOf("," + key.ToLower() + ",")<0)
				{
					ldc_json.Remove(key);
				}
				else
				{
					if(ldc_json[key] == null || ldc_json[key].ToString() == string.Empty)
					{
					    ldc_json.Remove(key);
					}
				}
			}
			ldc_b["bizInfo"]=ldc_json;
			
			ls_body = string.Empty;
			// The signed text is key=value pairs sorted by key and joined with &, with bizInfo as
			// JSON, e.g. appId=..&bizInfo={..}&charSet=UTF-8&... sign is added afterwards, so it
			// is not part of its own input.
			var query = ldc_b.OrderBy(s => s.Key);
			foreach (var item in query)
			{
				switch(item.Key)
				{
					case "bizInfo":
						ls_body += item.Key + "=" + xjson.to_string(ldc_json) + "&";
						break;
					default:
						ls_body += item.Key + "=" + item.Value.ToString() + "&";
						break;
				}
			}
			if(ls_body.EndsWith("&"))ls_body = ls_body.Substring(0,ls_body.Length-1); //去掉最后一个&
			ls_rsa = GenerateSign(ls_body,private_Key);
			ldc_b["sign"]=ls_rsa;
			
			var url = "https://open.cqrcb.com/openbank/openapi/api/request";					//正式机
			ldc_r = null;
			try
			{
				ls_qs = n_httpobject.BuildRequest(ldc_b,"bizInfo");
				// Each call logs to ResultFiles under a folder named for the day, in a file named
				// from the order number and the current ticks.
				ls_warn = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				if(!Directory.Exists(ls_warn))Directory.CreateDirectory(ls_warn);
				ls_warn = ls_warn + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() +".txt";
				
				startTime = DateTime.Now;
				ls_result = n_httpobject.GetWebMethodResult(url, "POST", ls_qs 
				                                           ,xjson.to_string(ldc_json)
				                                           ,null,"application/json",2);
			}
			catch(Exception err)
			{

				ls_result = err.Message + "\r\n\r\n" + err.StackTrace;
				// During createandpay, a DNS failure becomes a built reply with rspCode DNSERROR,
				// which the switch below maps to FAIL and ORDER_FAIL. Any other error is rethrown
				// after the finally block writes the log.
				if(ls_sign=="createandpay" && (err.Message.StartsWith("未能解析此远程名称") || err.Message.StartsWith("The remote name could not be resolve")))
				{
					ldc_r = new xdic();
					ldc_r["code"] = "DNS Error!";
					ldc_r["err_msg"] = "订单创建失败:"+err.Message.Replace("'","");
					ldc_r["sub_msg"] = "订单创建失败:"+err.Message.Replace("'","");
					
					ldc_rsp = new xdic();
					ldc_rsp["rspCode"] = "DNSERROR";
					ldc_rsp["rspMsg"] = "订单创建失败:"+err.Message.Replace("'","");
				}else{
					throw err;
				}
			}
			finally
			{
				// Logging errors are swallowed so they never replace the payment result or
				// exception.
				try{File.WriteAllText(ls_warn,url + "\r\n\r\n"
				                      +xjson.to_string(js) + "\r\n\r\n"
				                      +"请求数据:\r\n"+xjson.to_string(ldc_b)+ "\r\n\r\n"
				                      +"签名数据:\r\n"+ls_body+ "\r\n\r\n"
				                      +"签名结果:\r\n"+ls_rsa+ "\r\n\r\n"
				                      +"qs:\r\n"+ls_qs+ "\r\n\r\n"
				                      +"POST:\r\n"+xjson.to_string(ldc_json)+ "\r\n\r\n"
				                      + "Start:" + startTime.ToString("yyyy-MM-dd HH:mm:ss.fff")+ "\r\n\r\n"
				                      +ls_body+ "\r\n\r\n"+ls_result+ "\r\n\r\n"
				                      + "End:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),Encoding.Default);}catch{}
			}
			
			if(ldc_r==null)
			{
				js.SetItem("SaleMoney",ls_SaleMoney);
				
				//解析返回结果
				if(ls_result==null || ls_result.Length<10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
				ldc_r = xjson.to_object(ls_result) as xdic;
				
				ls_body = ldc_r.GetString("bizInfo");
				ldc_rsp = xjson.to_object(ls_body) as xdic;
				if(ldc_r.GetString("code")!="00000000")
				{
					ldc_rsp["rspCode"] = "FFFFFF";
				}

				// A fresh dictionary means the caller receives only the mapped fields below, not
				// the raw reply.
				ldc_r = new xdic();
			}
			// Status stays "01" unless rspCode is "000000".
			ldc_r["Status"] = "01";
			ls_resultCode = ldc_rsp.GetString("rspCode").ToUpper();

			switch(ls_resultCode)
			{
				case "FFFFFF":
					ls_resultCode = "ORDER_FAIL";
					ldc_r["code"] = "ORDER_FAIL";
					ldc_r["order_status"] = "ORDER_FAIL";
					ldc_r["trade_status"] = "ORDER_FAIL";
					break;
				// For a query, a busdate at least 30 seconds old turns "111111" into FAIL. For
				// example, busdate 10:00:00 checked at 10:00:31 fails, and the break leaves the
				// switch. Otherwise it means waiting for the buyer.
				case "111111":
					if(ls_sign == "query")
					{
						ls_sql = js.GetItem("busdate");
						if(base_function.IsDateTime(ls_sql))
						{
							if(DateTime.Now>=DateTime.Parse(ls_sql).AddSeconds(30))
							{
								ldc_rsp["result_message"] = "订单支付超时失败！";
								ls_resultCode = "FAIL";
								ldc_r["code"] = "FAIL";
								ldc_r["order_status"] = "ORDER_FAIL";
								ldc_r["trade_status"] = "ORDER_FAIL";
								break;
							}
						}
					}
					ls_resultCode = "WAIT";
					ldc_r["result_message"] = "正在等待用户输入密码！";
					ldc_r["rspMsg"] = "正在等待用户输入密码！";
					ldc_r["code"] = "WAIT_BUYER_PAY";
					ldc_r["order_status"] = "TRADE_SUCCESS";
					ldc_r["trade_status"] = "WAIT_BUYER_PAY";
					break;
				case "000000":
					ls_resultCode = "OK";
					ldc_r["code"] = "SUCCESS";
					ldc_r["Status"] = "00";
					ldc_r["order_status"] = "SUCCESS";
					ldc_r["trade_status"] = "TRADE_SUCCESS";
					break;
				default:
					ls_resultCode = "FAIL";
					ldc_r["code"] = "FAIL";
					ldc_r["order_status"] = ls_sign=="createandpay"?"ORDER_FAIL":"FAIL";
					ldc_r["trade_status"] = "ORDER_FAIL";
					break;
			}
			ldc_r["retcode"] = ls_resultCode;
			ls_warn = ldc_rsp.GetString("rspMsg");
			ldc_r["Message"] = ls_warn;
			ldc_r["sub_msg"] = ls_warn;
			
			// PayMent is the label chosen from the scanned-code prefix, or the incoming payment
			// value.
			ldc_r["PayMent"] = ls_return;
			ldc_r["SaleMoney"] = ldc_r["total_amount"] = ls_total;
			if(ls_sign=="cancel")
			{
				if(ls_resultCode=="OK")
				{
					ldc_r["Status"] = "09";
					ldc_r["Message"] = "订单已取消!";
				}
			}
		return ldc_r;}
		
		/// <summary>
		/// Func is always non-empty here, so OnlinePay dispatches on it and never falls back to
		/// PayType.
		/// </summary>
		public override object GetOnlinePayResult(xdic js)
		{
			js.SetItem("PayType","query");
			// A return_query request keeps its name, and every other request becomes a plain
			// query. Either way the switch in OnlinePay uses the query method and field list.
			js["Func"] = js.GetString("Func")=="return_query"?"return_query":"query";
			js.SetItem("order_sn",js.GetItem("billid"));
			
			object obj = OnlinePay(js);
			return obj;}
		
		/// <summary>
		/// OnlinePay's cancel branch throws before sending, so this call ends in that exception.
		/// </summary>
		public override object OnlinePayCancel(xdic js)
		{
			js.SetItem("PayType","cancel");
			js.SetItem("Func","cancel");
			js.SetItem("order_sn",js.GetItem("billid"));
			
			object obj = OnlinePay(js);
			return obj;}

		public override string GetErrorReturnMessage(Exception ex)
		{
			string ls_result=string.Empty;
			// The error text is FAIL on its own line, followed by Status:01 and the exception
			// message.
			ls_result = "FAIL\n";
			ls_result += "Status:01,Message:"+ex.Message;
			return ls_result;}
		
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
		
		/// <summary>
		/// Signs the UTF-8 bytes of ls_data with RSA and SHA-256 and returns the signature as
		/// Base64.
		/// </summary>
		public override string GenerateSign(string ls_data,string pfxFile,string as_pwd="",string as_type="")
		{
			// 加载私钥
			if(privateKey1==null)
			{
				// Key text over 100 characters goes to DecodePemPrivateKey. Anything shorter is
				// opened as a certificate file with as_pwd, and its private key parameters are
				// imported into a new provider.
				if(pfxFile.Length>100)
				{
					privateKey1 = DecodePemPrivateKey(pfxFile);	
				}else{
					X509Certificate2 mycert = new X509Certificate2(pfxFile, as_pwd, X509KeyStorageFlags.Exportable);
					RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)mycert.PrivateKey;
					
					privateKey1 = new RSACryptoServiceProvider();
					privateKey1.ImportParameters(privateKey.ExportParameters(true));
				}
			}
			
			// 对数据进行签名
			
			// 数据必须转化为byte[]格式
			byte[] dataBytes = UTF8Encoding.UTF8.GetBytes(ls_data);
			
			byte[] signBytes = privateKey1.SignData(dataBytes, "SHA256");
			string signedValue = Convert.ToBase64String(signBytes);
			
			return signedValue;}
	}
}
