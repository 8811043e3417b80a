/*
 * Sends scan-to-pay, query, cancel, refund and terminal-registration requests to a payment gateway
 * over HTTP POST, and maps the gateway's replies onto status fields in a result dictionary.
 * OnlinePay does all the work: it normalizes the amount and order number in the caller's
 * dictionary, and picks credentials from sys_config or the instance properties. It then builds a
 * key-sorted parameter set filtered by a per-operation field list, signs it through GenerateSign
 * with MD5 or RSA, posts it, writes the exchange to a dated file, and translates retcode and
 * trxstatus. GetOnlinePayResult and OnlinePayCancel only set Func and order_sn before calling
 * OnlinePay. The derived classes either preset fields for a barcode payment or supply per-class
 * static credentials through sys_config.
 */
using System;
using System.Web;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;	
using Velvovio;
using Velvovio.Windows;
using Jalmevik.Forest;
using Jalmevik.Net;
using Jalmevik.OnlinePay;
using System.Security.Cryptography;

namespace Jalmevik.OnlinePay
{
	/// <summary>
	/// Instance properties supply credentials when sys_config has fewer than three keys; termno,
	/// subbranch and the coordinates taken from AddressInfo feed the request in both cases.
	/// </summary>
	public class n_onlinepay_tlzf : n_onlinepay
	{
		
		internal string AppID{set;get;}
		internal string AppSecret{set;get;}
		internal string cusid{set;get;}
		internal string public_key{set;get;}
		internal string private_key{set;get;}
		internal string termno{set;get;}		
		internal string subbranch{set;get;}
		private string __AddressInfo;
		/// <summary>
		/// A value whose first comma lies past index 0 is also split into coordinates, e.g.
		/// "120.1,30.2" gives longitude "120.1" and latitude "30.2". Text after a second comma is
		/// dropped. Null values, values without a comma and values starting with a comma leave both
		/// coordinates unchanged.
		/// </summary>
		internal string AddressInfo{set{__AddressInfo=value;
										if(value?.IndexOf(",")>0){
											string []array_longitude_latitude=value.Split(',');
											longitude=array_longitude_latitude[0];
											latitude=array_longitude_latitude[1];
										}
									}
									get{return __AddressInfo;}				
		}
		internal string longitude{set;get;}
		internal string latitude{set;get;}
		
		public string Subject { set; get; }
		public n_onlinepay_tlzf()
		{
			InterFaceType = "通联支付";
		} 
		
		/// <summary>
		/// Every step reads and writes the caller's dictionary js, so keys such as SaleMoney,
		/// order_sn, organ and pay_type are changed for the caller as well as being used to build
		/// the request.
		/// </summary>
		public override object OnlinePay(g.xdic js)
		{
            string ls_format_data = string.Empty;
            string value = string.Empty;
            string ls_order_sn = string.Empty;

            string sUrl = string.Empty;
            string sMethod = "POST";
            string ls_data = string.Empty;
            string sResult = string.Empty;
            string ls_data_result = string.Empty;
            string ls_req = string.Empty;
            string ls_payname = string.Empty;
            string ls_err = string.Empty;
            string ls_fuctype1=string.Empty;
            string ls_fileresult = null;
            string ls_total="";
            string ls_trxid="";
            string errmsg="";
            string ls_pay_type=js.GetItem("payment");
            string ls_device_no="";
			string ls_sn="";
			string v_Remark="";
            string ls_path = null;
            double v_total = 0.0;
			string ls_format="";
            string ls_sign_type="";
            string ls_public_key = "";
			string ls_signeds="";
			string organ="";
			string option="";
			string busdate="";
			string appid="", appsecret="";
			string ls_cusid="";
			string ls_subject="";
			int si = 0;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();			
			System.Text.StringBuilder sb_params = new System.Text.StringBuilder();
			// The subject falls back to the WeiXin/subject option and then to a fixed text; later,
			// a non-empty parm in sys_config overrides it.
			ls_subject=Subject==null?"":Subject;
			if(ls_subject==string.Empty) ls_subject=Options.GetString("WeiXin", "subject");
			if (ls_subject==string.Empty) ls_subject = "微信支付付款";
			js.SetItem("subject", ls_subject);
			// The amount comes from SaleMoney, or from sum_pay when SaleMoney is empty or not
			// numeric. It is stored in js as whole cents, so "12.34" becomes "1234". The local
			// amount keeps the original text so it can be restored after the call.
			var amount = js.GetItem("SaleMoney");
			if(amount==string.Empty || !amount.IsNumber()) amount = js.GetItem("sum_pay");
			if (amount != string.Empty)
				js.SetItem("SaleMoney", (double.Parse(amount) * 100).ToString("0"));
			var order_sn = js.GetItem("order_sn");
			// Order numbers over 20 characters are rejected up front. An empty one is replaced by
			// billid, and anything shorter than 10 characters is regenerated inside the loop.
			if (order_sn.Length > 20) throw new Exception("订单号长度超长!");
			if (order_sn == string.Empty)
			{
				order_sn = js.GetItem("billid");				
				js["order_sn"] = order_sn;
			}
			// Func takes precedence over PayType when choosing the gateway operation.
			var func = js.GetItem("Func");
			if(func==string.Empty) func = js.GetItem("PayType");
            g.xdic result = null;
            // A second pass runs only when the gateway reports a missing terminal (trxstatus
            // 3045); every other outcome breaks out after one request.
            while (true)
            {
                // Builds a 20-character number: the tick count, prefixed with as many leading
                // characters of the timestamp as are needed. For example, an 18-digit tick string
                // gets the first two characters of the yyyyMMddHHmmssfff text.
                if (order_sn.Length < 10)
                {
                    order_sn = DateTime.Now.Ticks.ToString(); //当前时间截取19位(精确到纳秒),再加上时间格式化为17
                    ls_format_data = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - order_sn.Length);
                    order_sn = ls_format_data + order_sn;
                    js.SetItem("order_sn", order_sn);
                }


                // When neither js nor the Main/Organ option gives an organ, js gets "0000" but the
                // local organ stays empty; all later code reads js["organ"].
                organ = js.GetItem("organ");
				if(organ==string.Empty) {
					organ=Options.GetString("Main","Organ");
					js.SetItem("organ",organ);					
				}
				if(organ==string.Empty) js.SetItem("organ","0000");
                value = js.GetItem("ScanPayNo");

                // The first two characters of the scanned code pick the wallet name returned as
                // PayMent. Only the 28, 10 to 15 and "xx" prefixes also set pay_type, and an
                // unknown prefix keeps the payment value read from js.
                if (value != string.Empty)
                {

                    switch (value.Substring(0, 2))
                    {
                        case "28":
                            ls_pay_type = "支付宝";
                            js["pay_type"] = "2";
                            break;
                        case "10":
                        case "11":
                        case "12":
                        case "13":
                        case "14":
                        case "15":
                            ls_pay_type = "微信";
                            js["pay_type"] = "1";
                            break;
                        case "51":
                            ls_pay_type = "翼支付";
                            break;
                        case "62":
                            ls_pay_type = "银联云闪付";
                            break;
                        case "01":
                            ls_pay_type = "数币";
                            break;
                        case "xx":
                            ls_pay_type = "百度";
                            js["pay_type"] = "3";
                            break;
                    }
                }





                // A sys_config with at least three keys replaces the instance values entirely,
                // including termno, AddressInfo and the RSA keys. Without it, AppID, AppSecret and
                // cusid must all be set, or a ServerWarningException stops the payment.
                if (sys_config != null && sys_config.Keys.Count >= 3)
                {
                    appid = sys_config.GetString("AppID");
                    appsecret = sys_config.GetString("SecretKey");
                    ls_cusid = sys_config.GetString("PartnerID");
                    subbranch = sys_config.GetString("OpenID");
                    termno=sys_config.GetString("LogID");
					AddressInfo=sys_config.GetString("LogPass");
					public_key=sys_config.GetString("public_key");
					private_key=sys_config.GetString("private_key");
                    ls_subject = sys_config.GetString("parm") == string.Empty ? ls_subject : sys_config.GetString("parm");
                }
                else
                {
                    if (AppID == null || AppID == string.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");
                    if (AppSecret == null || AppSecret == string.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
                    if (cusid == null || cusid == string.Empty) throw new ServerWarningException("未正确配置cusid，不能完成支付！");
                    appid = AppID;
                    appsecret = AppSecret;
                    ls_cusid = cusid;
                }
				// A configured address with no terminal number forces a terminal registration in
				// place of the requested operation.
				if(AddressInfo!=string.Empty && termno == string.Empty){
                    func = "addterm";										
				}

                // Each operation names, as a comma list, the parameters it may send, and sets its
                // endpoint; an unrecognised func leaves both empty.
                switch (func)
                {
					case "addterm":
						ls_data = "orgid,cusid,appid,version,termno,devicetype,termsn,operation,termstate,termaddress,signtype,sign";
						sUrl = "https://vsp.allinpay.com/cusapi/merchantapi/addterm";
						break;



					case "createandpay":
						var total = double.Parse(amount);
						if(total<=0)throw new Exception("收银金额错误！");
						ls_data = "orgid,cusid,appid,version,randomstr,trxamt,reqsn,body,remark,authcode,limit_pay,goods_tag,benefitdetail,sub_appid,chnlstoreid,subbranch,idno,extendparams,truename,asinfo,fqnum,notify_url,signtype,unpid,sign,terminfo,operatorid";
						sUrl = "https://vsp.allinpay.com/apiweb/unitorder/scanqrpay";
						break;

					case "cancel":

						ls_data = "cusid,appid,version,reqsn,trxamt,oldreqsn,randomstr";
						sUrl = "https://vsp.allinpay.com/apiweb/unitorder/cance";
						break;



					case "return":
					case "return_query":
						ls_data = "orgid,cusid,appid,version,trxamt,reqsn,oldreqsn,oldtrxid,remark,benefitdetail,randomstr,signtype,sign";
						sUrl = "https://vsp.allinpay.com/apiweb/unitorder/refund";
						break;
					case "query":

						ls_data = "cusid,appid,version,reqsn,randomstr,";
						sUrl = "https://vsp.allinpay.com/apiweb/unitorder/query";
						break;
                }
                // These copies in js are not used to build the request; they appear in the JSON
                // written to the result file.
                js["cusid"] = ls_cusid;
                js["appid"] = appid;
                js["version"] = "11";
                js["randomstr"] = base_function.GenerateGUID().Replace("-", "").ToUpper();
                js["trxamt"] = js["SaleMoney"];
                js["reqsn"] = js["order_sn"];
                js["body"] = ls_subject;
                js["remark"] = js["organ"];
                js["authcode"] = js.GetString("ScanPayNo") == string.Empty ? js.GetString("card_id") : js.GetString("ScanPayNo");
                js["limit_pay"] = "NO";
				js["subbranch"]=string.IsNullOrEmpty(subbranch)?js["organ"]:subbranch;				
                js["oldreqsn"] = js["order_sn"];
				// The SortedDictionary yields keys in ascending order, which is the order the
				// signed string is built in. It holds the union of every operation's fields;
				// ls_data decides which ones are actually sent.
				SortedDictionary<string, object> sArray = new SortedDictionary<string, object>() { };
				sArray["orgid"] = "";
				sArray["cusid"] = ls_cusid;
				sArray["appid"] = appid;
				// Terminal registration uses version 12; every other operation uses 11.
				sArray["version"] = func=="addterm"?"12":"11";
				sArray["randomstr"] = base_function.GenerateGUID().Replace("-", "").ToUpper();
				sArray["trxamt"] = js["SaleMoney"];
				sArray["reqsn"] = js["order_sn"];
				sArray["body"] = ls_subject;
				sArray["remark"] = js["organ"];
				sArray["authcode"] = js.GetString("ScanPayNo") == string.Empty ? js.GetString("card_id") : js.GetString("ScanPayNo");
				sArray["limit_pay"] ="";
				sArray["goods_tag"] ="";
				sArray["benefitdetail"]="";
				sArray["sub_appid"]="";
				sArray["chnlstoreid"]="";
				sArray["subbranch"]=string.IsNullOrEmpty(subbranch)?js["organ"]:subbranch;
				sArray["idno"]="";
				sArray["extendparams"]="";
				sArray["truename"]="";
				sArray["asinfo"]="";
				sArray["fqnum"]="";
				sArray["notify_url"]="";
				sArray["signtype"]="";
				sArray["unpid"]="";
				sArray["sign"]="";
				sArray["terminfo"]="";
				sArray["operatorid"] = js["receid"];
				sArray["oldtrxid"]=js.GetString("ScanPayNo")==string.Empty?js.GetString("card_id"):js.GetString("ScanPayNo");
				sArray["oldreqsn"]="";
				sArray["termno"]=termno;
				sArray["devicetype"]="11";
				sArray["termsn"]=termno;
				sArray["operation"]="00";
				sArray["termstate"]="00";
				sArray["termaddress"]="示例省-示例市-示例区-示例路1号1楼";
				sArray["signtype"]=func=="addterm"?"":"";
				// With a terminal number, the terminal details are nested as one object and later
				// sent as URL-encoded JSON.
				if(termno!=string.Empty){
					g.xdic terminfo=new g.xdic();
					terminfo["termno"]=termno;
					terminfo["devicetype"]="11";
					terminfo["termsn"]=termno;
					terminfo["longitude"]=longitude;
					terminfo["latitude"]=latitude;
					sArray["terminfo"]=terminfo;
				}
				#region 生成支付所需要的数据
				if (sArray != null)
				{
					sb_params = new System.Text.StringBuilder();
					sb = new System.Text.StringBuilder();
					// Wrapping the list in commas lets each key match only as a whole name, so
					// ",reqsn," does not match inside ",oldreqsn,". Appending key lets the secret
					// enter the signed string.
					ls_data = "," + ls_data.ToLower() + ",key,";			
					sArray["key"] = appsecret;
					// Example: for a query with appid A, cusid C and key K, the signed text reads
					// appid=A&cusid=C&key=K&randomstr=…&reqsn=…&version=11. The body holds the
					// same pairs URL-encoded, without key.
					foreach (KeyValuePair<string, object> temp in sArray)
					{
						// Empty values are neither sent nor signed, which also drops sign, and
						// drops key when appsecret is empty.
						if (temp.Value == null || temp.Value.ToString() == string.Empty) continue;
						if (ls_data.IndexOf("," + temp.Key.ToLower()+",") < 0) continue;

						switch (temp.Key)
						{
							// The secret goes only into the signed string, never into the request
							// body.
							case "key":
								sb_params.Append(temp.Key).Append("=").Append(temp.Value.ToString()).Append("&");		
								break;
							case "terminfo":
									sb.Append(temp.Key).Append("=").Append(n_httpobject.urlencode(g.xjson.to_string(temp.Value))).Append("&");
									sb_params.Append(temp.Key).Append("=").Append(g.xjson.to_string(temp.Value)).Append("&");
								break;
							default:
									sb.Append(temp.Key).Append("=").Append(n_httpobject.urlencode(temp.Value.ToString())).Append("&");
									sb_params.Append(temp.Key).Append("=").Append(temp.Value.ToString()).Append("&");
								break;
						}

					}
					// Drops the trailing & left by the last pair.
					sb_params.Length--;
					ls_format_data = sb_params.ToString();
					// Without an app secret the string is signed with SHA1-RSA using private_key.
					// Otherwise it is MD5-hashed, and the secret is covered through its key= pair.
					if(appsecret==string.Empty){						
						ls_signeds =GenerateSign(ls_format_data,private_key,"RSA");
					}else{
						ls_signeds =GenerateSign(ls_format_data,private_key);
					}
					// The body already ends in &, so the signature becomes its last pair.
					sb.Append("sign="+n_httpobject.urlencode(ls_signeds));
					ls_req = sb.ToString();
				}
				#endregion
                result = null;
                bool lb_dns_error = false;
                try
                {
                    try
                    {
                        ls_fileresult = n_httpobject.GetWebMethodResult(sUrl, sMethod, null, ls_req);
                        // The directory is set only after the call returns. If the call throws,
                        // CreateDirectory(null) in the finally block fails inside its empty catch,
                        // and no file is written.
                        ls_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.Date.ToString("yyyy-MM-dd") + "\\";
                    }
                    catch (Exception ex)
                    {
                        // Only a name-resolution failure during a payment becomes a result; it is
                        // recognised by the Chinese or English exception text, and single quotes
                        // are stripped from the message. Any other error propagates to the caller.
                        if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:")||ex.Message.StartsWith("The remote name could not be resolve")) )
                        {
                            result = new g.xdic();
                            result["code"] = "DNS Error!";
                            result["err_msg"] = ex.Message.Replace("'","");
                            lb_dns_error = true;
                        }
                        else throw ex;
                        
                    }
                    
                }
                finally         //保存交易结果数据
                {
                    try
                    {
                        // The secret is masked before the request text is written to disk.
                        string ls_log_data = string.IsNullOrEmpty(appsecret) ? ls_format_data : ls_format_data.Replace("key=" + appsecret, "key=******");
                        if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
                        // One file per request, named by order number and tick count, inside a
                        // folder for the current date.
                        ls_path = ls_path + order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                        File.WriteAllText(ls_path, g.xjson.to_string(js) + "\r\n\r\nurl:\r\n" + sUrl + "\r\n\r\ndata:\r\n" + ls_log_data+ "\r\n\r\nreq:\r\n" + ls_req + "\r\n\r\nresult\r\n" + ls_fileresult, Encoding.Default);
                    }
                    catch { }
                }
                if (!lb_dns_error)
                {
                    // js gets back the original amount text after the cents value was sent.
                    js.SetItem("SaleMoney", amount);
                    // A missing or very short reply is raised as a warning so the caller can query
                    // again.
                    if (ls_fileresult == null || ls_fileresult.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                    ls_fileresult = ls_fileresult.Replace("\r\n", "");
                    result = g.xjson.to_object(ls_fileresult) as g.xdic;
                }

                // Status starts as 01 and becomes 00 only for a completed payment.
                result["Status"] = "01";
                ls_data_result = result.GetString("retcode").ToUpper();
                // A non-SUCCESS retcode ends the loop as FAIL, with retmsg as the error text. This
                // includes the synthesized DNS result, which carries no retcode.
                if (ls_data_result != "SUCCESS")
                {
                    ls_data_result = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                    result["errmsg"] = result["retmsg"];
                    break;
                }
                // The gateway's total_fee replaces SaleMoney in both the result and js.
                result["SaleMoney"] = result["total_fee"];
                js["SaleMoney"] = result["total_fee"];
                bool lb_retry = false;
                bool lb_fail = false;
                ls_data_result = result.GetItem("trxstatus");
                switch (ls_data_result)
                {
                    // Statuses 3999 and 1001 count as a failed order when errmsg contains any of
                    // the listed phrases; otherwise the customer is treated as still paying.
                    case "3999":
                    case "1001":
                        errmsg = result.GetItem("errmsg");
                        if (errmsg.IndexOf("未找到订单") >= 0 || errmsg.IndexOf("交易失败") >= 0 || errmsg.IndexOf("支付失败") >= 0 || errmsg.IndexOf("不存在此订单") >= 0 || errmsg.IndexOf("交易不存在") >= 0 ||
                            errmsg.IndexOf("交易未支付") >= 0 || errmsg.IndexOf("金额错误") >= 0)
                        {
                            ls_data_result = "NOTFOUND";
                            result["code"] = "ORDER_FAIL";
                            result["order_status"] = "ORDER_FAIL";
                            result["trade_status"] = "ORDER_FAIL";
                        }
                        else
                        {
                            ls_data_result = "USERPAYING";
                        }
                        break;
                    // On a query, a pending payment fails once three minutes have passed since
                    // busdate, so busdate 10:00 fails from 10:03 on. A busdate that does not parse
                    // as a date skips this check.
                    case "2008":
                    case "2000":
                        ls_data_result = "WAIT";
                        if (func == "query")
                        {
                            ls_data = js.GetItem("busdate");
                            if (ls_data.IsDateTime())
                            {
                                if (DateTime.Now >= DateTime.Parse(ls_data).AddMinutes(3))
                                {
                                    result["retmsg"] = "订单支付超时失败！";
                                    lb_fail = true;
                                    break;
                                }
                            }
                        }
                        result["code"] = "WAIT_BUYER_PAY";
                        result["order_status"] = "TRADE_SUCCESS";
                        result["trade_status"] = "WAIT_BUYER_PAY";                        
                        break;                        
                    case "0000":
                        ls_data_result = "OK";
                        result["code"] = "SUCCESS";
                        result["Status"] = "00";
                        result["order_status"] = "SUCCESS";
                        result["trade_status"] = "TRADE_SUCCESS";
                        break;
                    case "3088"://原交易支付失败
                        errmsg = result.GetItem("errmsg");
                        ls_data_result = "NOTFOUND";
                        result["code"] = "ORDER_FAIL";
                        result["order_status"] = "ORDER_FAIL";
                        result["trade_status"] = "ORDER_FAIL";
						break;
					// A missing terminal triggers a single retry as addterm: si blocks any further
					// retry, and the cleared order_sn forces a new 20-character number. The second
					// pass sends the registration, not the original request, and its result is
					// what gets returned.
					case "3045":
						if(result.GetString("errmsg").IndexOf("终端不存在")>=0 && si==0)
						{
							si++;
							func="addterm";
							order_sn="";
							lb_retry = true;
						}
						else
						{
							errmsg = result.GetItem("errmsg");
							result["code"] = "ORDER_FAIL";
							result["order_status"] = "ORDER_FAIL";
							result["trade_status"] = "ORDER_FAIL";
						}
						break;
                    // VSP501 and every unlisted status, like the query timeout above, end as FAIL.
                    case "VSP501":
                    default:
                        lb_fail = true;
                        break;
                }
                if (lb_fail)
                {
                    ls_data_result = "FAIL";
                    result["code"] = "FAIL";
                    result["order_status"] = func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    result["trade_status"] = "ORDER_FAIL";
                }
                if (!lb_retry) break;
            }

            // retcode now holds the internal outcome (OK, WAIT, USERPAYING, NOTFOUND, FAIL, or the
            // raw 3045 status) in place of the gateway code.
            result["retcode"] = ls_data_result;
			errmsg = result.GetString("errmsg");
			result["Message"] = errmsg;
			result["sub_msg"] = errmsg;			
			result["PayMent"] = ls_pay_type;
			result["refund_sn"]=result["trxid"];

			// Refund results name the wallet from the gateway's trxcode.
			if (func == "return"||func=="return_query")
			{
				switch(result.GetString("trxcode"))
				{

					case "VSP513": result["payment"]="支付宝";break;
					case "VSP503": result["payment"]="微支付";break;
					case "VSP553": result["payment"]="银联云闪付";break;
					case "VSP613": result["payment"]="数币";break;
				}

			}



			// A successful cancel is marked Status 09. For the other operations, a success reports
			// the original amount text rather than the cents value.
			if(func=="cancel"){
				if (ls_data_result == "OK")
				{
					result["Status"] = "09";
					result["Message"] = "订单已取消!";
				}
			}else{
					if (ls_data_result == "OK") result["SaleMoney"] = result["total_amount"] = amount;
			}

            return result;
		}

        /// <summary>
        /// A Func of return_query is kept, so refund queries still use the refund endpoint;
        /// anything else becomes query. order_sn is always replaced by billid.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            js.SetItem("PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            js.SetItem("order_sn", js.GetItem("billid"));
            var ls_result = OnlinePay(js);
            return ls_result;
        }

        /// <summary>
        /// Cancels by bill number; OnlinePay builds the cancel request from billid.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            js.SetItem("PayType", "cancel");
            js.SetItem("Func", "cancel");
            js.SetItem("order_sn", js.GetItem("billid"));
            var ls_result = OnlinePay(js);            
            return ls_result;
        }
        /// <summary>
        /// Formats a failure as a FAIL line followed by Status:01 and the exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string reval = string.Empty;
            {
                reval = "FAIL\n";
                reval += "Status:01,Message:" + ex.Message;
            }
            return reval;
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
        /// <summary>
        /// For RSA, as_apb_nonce holds the PEM private key; the MD5 branch does not read it.
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
			string ls_output = string.Empty;
			switch(as_type){
				case "RSA":
					RSACryptoServiceProvider rsaCsp = DecodePemPrivateKey(as_apb_nonce);
					byte[] ByteData = System.Text.Encoding.UTF8.GetBytes(ls_str);
					byte[] rsa_output = rsaCsp.SignData(ByteData, "SHA1");
					string ls_reval=Convert.ToBase64String(rsa_output);
					return ls_reval;
				default:
					ls_output = g.xapi.md5(ls_str).ToUpper();
					return ls_output;
			}
		}
	}
	
	/// <summary>
	/// Maps barcode-payment fields onto the names the parent reads, then mirrors the settled amount
	/// into three more result fields.
	/// </summary>
	public class n_onlinepay_tlzfb : n_onlinepay_tlzf
	{
		public override object OnlinePay(g.xdic js)
		{
			// pay_type starts as 2, but a ScanPayNo prefix that the parent maps to a pay_type
			// overrides it.
			js.SetItem("pay_type","2");
			js.SetItem("Total",js.GetItem("total_fee"));
			js.SetItem("ScanPayNo",js.GetItem("dynamic_id"));		
			js.SetItem("order_sn",js.GetItem("billid"));	
			g.xdic result=base.OnlinePay(js) as g.xdic;
			// SaleMoney holds total_fee from the gateway, or the original amount text after a
			// success.
			result["total_amount"]=result["SaleMoney"];
			result["buyer_pay_amount"]=result["SaleMoney"];
			result["total_fee"]=result["SaleMoney"];
			return result;
		}
		public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
	}
	/// <summary>
	/// Each numbered subclass keeps its own static credentials, so four separate merchant setups
	/// can coexist. The constructor puts them into a three-key sys_config, which is enough for
	/// OnlinePay to take its sys_config branch.
	/// </summary>
	public class n_onlinepay_tlzf1 : n_onlinepay_tlzf
	{
		internal static string __AppID { get; set; }
		internal static string __AppSecret { get; set; }
		internal static string __cusid { get; set; }
		public n_onlinepay_tlzf1(){
			sys_config = new g.xdic("AppID", __AppID, "AppSecret", __AppSecret, "cusid", __cusid);
		}
	}
	public class n_onlinepay_tlzf2 : n_onlinepay_tlzf
	{
		internal static string __AppID { get; set; }
		internal static string __AppSecret { get; set; }
		internal static string __cusid { get; set; }
		public n_onlinepay_tlzf2(){
			sys_config = new g.xdic("AppID", __AppID, "AppSecret", __AppSecret, "cusid", __cusid);
		}
	}
	public class n_onlinepay_tlzf3 : n_onlinepay_tlzf
	{
		internal static string __AppID { get; set; }
		internal static string __AppSecret { get; set; }
		internal static string __cusid { get; set; }
		public n_onlinepay_tlzf3(){
			sys_config = new g.xdic("AppID", __AppID, "AppSecret", __AppSecret, "cusid", __cusid);
		}
	}
	public class n_onlinepay_tlzf4 : n_onlinepay_tlzf
	{
		internal static string __AppID { get; set; }
		internal static string __AppSecret { get; set; }
		internal static string __cusid { get; set; }
		public n_onlinepay_tlzf4(){
			sys_config = new g.xdic("AppID", __AppID, "AppSecret", __AppSecret, "cusid", __cusid);
		}
	}
}
