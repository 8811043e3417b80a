/*
 * Builds, signs and POSTs requests to an online payment gateway to pay with a scanned code, query,
 * cancel or refund one order, then maps the gateway's reply onto the status fields the rest of the
 * program reads. OnlinePay does all the work. GetOnlinePayResult and OnlinePayCancel only set Func
 * and the order number in the same js dictionary and call it, and GenerateSign supplies the MD5
 * signature. Credentials come from sys_config when it is set, otherwise from the AppID, AppSecret
 * and MerchantCode properties. The numbered subclasses differ only in which static configuration
 * they copy into sys_config on construction.
 */
#region using
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Jalmevik.Forest;
#endregion

namespace Jalmevik.OnlinePay
{
	#region 联拓富
	/// <summary>
	/// 联拓富
	/// </summary>
	public class n_onlinepay_ltfu : n_onlinepay
	{
        /// <summary>
        /// Sent as appId only when sys_config is null; when sys_config is set, OnlinePay overwrites
        /// this from its AppID entry but the request takes appid from sys_config instead.
        /// </summary>
        internal string AppID { get; set; }

        internal string AppSecret { get; set; }

        /// <summary>
        /// Sent as merchantCode only when sys_config is null; otherwise PartnerID from sys_config
        /// is used.
        /// </summary>
        internal string MerchantCode { get; set; }

        /// <summary>
        /// First choice for the subject sent with a payment; when null or empty, OnlinePay falls
        /// back to Options WeiXin/subject and then to a fixed text.
        /// </summary>
        public string Subject { get; set; }

        public n_onlinepay_ltfu()
		{
			this.InterFaceType = "联拓富";
		}

		/// <summary>
		/// Works in place on js (order_sn, cur_pay, Total, organ, subject and salesitems may be
		/// rewritten), picks endpoint and field list from Func, signs, posts, and returns a new
		/// dictionary built from the JSON reply. Validation and transport failures are thrown,
		/// except a name-resolution failure while paying.
		/// </summary>
		public override object  OnlinePay (g.xdic js)
		{
			string ls_new_out_trade_no, ls_respcode, ls_str, ls_total_amount, ls_timestamp, ls_ScanPayNo, ls_subject;
            string ls_method = "POST", ls_Func, ls_sub_msg, ls_cur_pay;
            string ls_Organ, ls_order_url = "", ls_request_json = "", busdate;
            double ldec_sdk_money;
            string ls_order_sn="";
			string ls_PaymentType = ForestJson.GetItem(js, "payment");
			
			g.xdic ldcu_sale;
			g.xdic ldcu_sale2 = new g.xdic();

			ls_subject = (this.Subject==null?"":this.Subject);
			
			if(ls_subject==""&& Options !=null) ls_subject= Options.GetString("WeiXin","subject");
			
			if(ls_subject=="") ls_subject="微信支付付款";
			if (sys_config != null)
			{
				this.AppID = ForestJson.GetItem(sys_config, "AppID");
				this.AppSecret = ForestJson.GetItem(sys_config, "SecretKey");


            }
            ForestJson.SetItem(js, "subject", ls_subject);
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // SaleMoney, or sum_pay when SaleMoney is empty or not numeric, is only echoed back
            // into js and the result, not sent.
            ls_total_amount = ForestJson.GetItem(js, "SaleMoney");
			if(ls_total_amount==""||!base_function.IsNumber(ls_total_amount))
			  ls_total_amount=ForestJson.GetItem(js,"sum_pay");
			
			ls_order_sn=ForestJson.GetItem(js,"order_sn");
			
			// The length limit is checked before the billid fallback, so it applies only to an
			// order_sn supplied in js.
			if(ls_order_sn.Length>20) throw new Exception("订单号长度超长!");
			
			if(ls_order_sn=="") 
			{
				ls_order_sn=ForestJson.GetItem(js,"billid");
				js["order_sn"]=ls_order_sn;
			}
			
			// Func chooses the operation; PayType is read only when Func is empty.
			ls_Func=ForestJson.GetItem(js,"Func");
			
			if(ls_Func=="") 
				ls_Func=ForestJson.GetItem(js,"PayType");
			
			// cur_pay, the amount actually sent, is filled from the first non-empty of total_fee,
			// SaleMoney, pay_total and Total.
			if(ForestJson.GetItem(js,"cur_pay")=="")
			{
				js["cur_pay"]=js["total_fee"];

                if (ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["SaleMoney"];

                }

                if (ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["pay_total"];

                }

                if (ForestJson.GetItem(js,"cur_pay")=="")
				{
					js["cur_pay"]=js["Total"];

                }
			}
			
			// When paying, an order number shorter than 10 characters is replaced by the generated
			// one, and js is updated so the caller sees the number that was sent.
			if(ls_order_sn.Length<10 && ls_Func=="createandpay")
			{
				ls_order_sn=DateTime.Now.Ticks.ToString();
				// Worked example: with an 18-digit tick count, 20 - 18 = 2, so the first 2
				// characters of the yyyyMMddHHmmssfff timestamp are prefixed, giving exactly 20
				// characters, the limit checked above.
				ls_new_out_trade_no=DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20-ls_order_sn.Length);
				ls_order_sn=ls_new_out_trade_no+ls_order_sn;
				ForestJson.SetItem(js,"order_sn",ls_order_sn);
			}
			
			
			ls_Organ=ForestJson.GetItem(js,"organ");
			
			// The organ is taken from js, then from Options Main/Organ; when both are empty js
			// gets "0000".
			if(ls_Organ==""){
				ls_Organ=Options.GetString("Main","Organ");
				ForestJson.SetItem(js,"organ",ls_Organ);
			}
			if (ls_Organ == "") ForestJson.SetItem(js, "organ", "0000");
			
			ls_ScanPayNo = ForestJson.GetItem(js,"ScanPayNo");

            // The first two characters of the scanned code choose the payment label returned as
            // PayMent, and for three of the prefixes also set pay_type in js; other prefixes keep
            // the payment value from js.
            if (ls_ScanPayNo!="")
			{
                switch (ls_ScanPayNo.Substring(0,2))
				{
					case "28":
					ls_PaymentType="支付宝";
					js["pay_type"]="2";
					break;
					case "13":
					ls_PaymentType="微信";
					js["pay_type"]="1";
					break;
					case "51":
					ls_PaymentType="翼支付";
					break;
					case "62":
					ls_PaymentType="银联云闪付";
					break;
					case "01":
					ls_PaymentType="数币";
					break;
					case "xx":
					ls_PaymentType="百度";
					js["pay_type"]="3";
					break;
				}
			}

            // These checks throw only when sys_config is null, since with sys_config the
            // credentials are read from it later.
            if ((this.AppID == null || this.AppID == "") && this.sys_config == null) throw new ServerWarningException("未能获取AppID，不能完成支付！");
            if ((this.AppSecret == null || this.AppSecret == "") && this.sys_config == null) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");

            // Each case sets the whitelist of request fields and the endpoint; an unmatched Func
            // leaves both empty.
            switch(ls_Func)
			{
				case "createandpay":
				// A payment needs a numeric cur_pay above zero; the value is also copied to Total.
				if (ForestJson.GetItem(js, "cur_pay") == "" || !base_function.IsNumber(ForestJson.GetItem(js, "cur_pay")))
					throw new Exception("微支付不允许空刷！");
				
				ldec_sdk_money=double.Parse(ForestJson.GetItem(js,"cur_pay"));
				if(ldec_sdk_money<=0) 
					throw new Exception("收银金额错误！");

                ls_cur_pay=ForestJson.GetItem(js,"cur_pay");
				
				if(base_function.IsNumber(ls_cur_pay)) 
					js["Total"]=ls_cur_pay;
				

                // Only fields of ldcu_sale2 whose names appear in this comma list are signed and
                // sent, so the same dictionary serves every operation.
                ls_request_json = "appId,sign,random,merchantCode,outTradeNo,totalAmount,authCode,unDiscountAmount,goodsDetail,subAppId,operatorId,orderRemark,subject";
				
				ls_order_url="https://api.liantuofu.com/open/pay";
				
				break;
				case "query":
				case "refresh":
				{
					
					ls_request_json = "appId,sign,random,merchantCode,outTradeNo,operatorId";
						
						
					ls_order_url="https://api.liantuofu.com/open/pay/query";
				}
				break;
                case "close":
                case "cancel":
				{
					
					ls_request_json = "appId,sign,random,merchantCode,outTradeNo,operatorId,reason";
						
						
					ls_order_url="https://api.liantuofu.com/open/cancel";
				}
                break;
				case "return":
                    
						
						ls_request_json = "appId,sign,random,merchantCode,refundNo,outTradeNo,outTransactionId,refundAmount,refundReason,operatorId";
						
				
					ls_order_url="https://api.liantuofu.com/open/refund";
				break;
				default:
				break;
			}
			g.xdic ldcu_resp;
			
			
			
			try
			{
				// Each sale item is renamed to the gateway's keys: code becomes goodsId, name
				// goodsName, amount quantity, and sum_sell becomes a unit price; the old keys are
				// removed.
				if(js["salesitems"]!=null && js["salesitems"] is object[])
				{
					object[] ldcu_sales = js["salesitems"] as object[];
					foreach(object ldcu_obj in ldcu_sales)
					{
						g.xdic ldcu_item = ldcu_obj as g.xdic;
						ldcu_item["goodsId"] = ldcu_item["code"];
                        // Quotes become # and & and = are removed, as & and = separate the
                        // key=value pairs built below; an empty name gets a fixed placeholder.
                        ldcu_item["goodsName"] = ldcu_item.GetString("name") == "" ? "无名" : ldcu_item.GetString("name").Replace("\"","#").Replace("&","").Replace("=","");
						ldcu_item["quantity"] = ldcu_item["amount"];
						// Worked example: sum_sell 10.00 and amount 3 give 10.00 / 3 = 3.333...,
						// rounded to 3.33.
						ldcu_item["price"] = Math.Round(ldcu_item.GetDecimal("sum_sell")/ldcu_item.GetDecimal("amount"), 2);
						ldcu_item.Remove("barcode");
						ldcu_item.Remove("name");
						ldcu_item.Remove("amount");
						ldcu_item.Remove("sum_sell");
						
						ldcu_item.Remove("code");
						
					}
				}
			}
			catch
			{}
			
			// ldcu_sale holds only the credentials and the resulting sign; the sent fields live in
			// ldcu_sale2.
			ldcu_sale = new g.xdic();
			
            if (this.sys_config != null)
            {
                ldcu_sale["appId"] = this.sys_config.GetString("appid");
                ldcu_sale["MerchantCode"] = this.sys_config.GetString("PartnerID");
                ldcu_sale["AppSecret"] = this.sys_config.GetString("SecretKey");
            }
            else
            {
                ldcu_sale["appId"] = this.AppID;
                ldcu_sale["MerchantCode"] = this.MerchantCode;
                ldcu_sale["AppSecret"] = this.AppSecret;
            }
			
			ldcu_sale2["appId"]=ldcu_sale["appId"];
			// random is the current millisecond as three digits.
			ldcu_sale2["random"]=  DateTime.Now.ToString("fff");
			ldcu_sale2["merchantCode"]=ldcu_sale["MerchantCode"];
			ldcu_sale2["outTradeNo"]=ls_order_sn;
			// totalAmount is taken from cur_pay, which is validated above.
			ldcu_sale2["totalAmount"]=js.GetDecimal("cur_pay");
			ldcu_sale2["authCode"]=js["ScanPayNo"];
			ldcu_sale2["unDiscountAmount"]=0;
			ldcu_sale2["goodsDetail"]=js["salesitems"];
			// operatorId is receid when numeric, otherwise "1001".
			ldcu_sale2["operatorId"]=base_function.IsNumber(js.GetString("receid")) ? js.GetString("receid") : "1001";
			ldcu_sale2["subject"]=ls_subject;
			ldcu_sale2["reason"]="订单关闭";
			// A refund names the gateway's number of the paid order (ScanPayNo) and refunds
			// cur_pay under the order's own number.
			ldcu_sale2["refundNo"]=ls_order_sn;
			ldcu_sale2["outTransactionId"]=js["ScanPayNo"];
			ldcu_sale2["refundAmount"]=js.GetDecimal("cur_pay");
			ldcu_sale2["refundReason"]="订单退款";

            ls_str = "";
            ls_timestamp = "";
            // Wrapping the list as ",appid,sign,...," makes the IndexOf test below match whole
            // names only, case-insensitively.
            ls_request_json = "," + ls_request_json.ToLower() + ",";
            foreach (KeyValuePair<string, object> item in ldcu_sale2)
            {
                if (ls_request_json.IndexOf("," + item.Key.ToLower() + ",") < 0) continue;
                

                {
                    // Null values, such as authCode without ScanPayNo, are left out of both
                    // strings and so out of the signature.
                    if (item.Value == null)
                    {

                        continue;
                    }

                    // ls_str is the raw string that is signed; ls_timestamp is the same pairs
                    // URL-encoded, used as the POST body.
                    ls_str += (ls_str == "" ? "" : "&");
					ls_timestamp += (ls_timestamp=="" ? "":"&");

                    switch (item.Key)
                    {
                        case "goodsDetail":
                                // goodsDetail is serialized as JSON in both strings, encoded only
                                // in the body.
                                ls_str += item.Key + "=" + g.xjson.to_string(item.Value);
							ls_timestamp += item.Key + "=" + n_httpobject.urlencode(g.xjson.to_string(item.Value));
                                break;

                        default:
                            ls_str += item.Key + '=' + item.Value.ToString();
							ls_timestamp += item.Key + '=' + n_httpobject.urlencode(item.Value.ToString());
                            break;
                    }

                }
            }
            // Both strings are reordered by QueryStringSort so the signed text and the body list
            // fields in the same order.
            ls_str = base_function.QueryStringSort(ls_str);
			ls_timestamp=base_function.QueryStringSort(ls_timestamp);

            ldcu_sale["sign"] = GenerateSign(ls_str,ldcu_sale.GetString("AppSecret"));
			
			// sign is appended after sorting, so it is the last pair in the body and is never part
			// of the signed text.
			ls_timestamp += "&sign="+ldcu_sale["sign"];
			
			// Each request and reply is logged under ResultFiles in a folder named by day, one
			// file per call named by order number and ticks.
			string lds_finalpath = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd")+"\\";
			if(!Directory.Exists(lds_finalpath)) 
				Directory.CreateDirectory(lds_finalpath);
			
			ldcu_resp = null;
			{
				
                
				try
				{
					lds_finalpath =lds_finalpath+ ls_order_sn+"_"+DateTime.Now.Ticks.ToString()+".txt";
					
					// ls_timestamp is reused: it now holds the gateway's reply text in place of
					// the request body.
					ls_timestamp=n_httpobject.GetWebMethodResult(ls_order_url,ls_method,null,ls_timestamp);
					try
					{
						System.IO.File.WriteAllText(lds_finalpath,ls_order_url+"\r\n\r\n"+g.xjson.to_string(js)+"\r\n\r\n"+ls_str+"\r\n\r\n"+ls_timestamp,System.Text.Encoding.Default);
					}
					catch{}
				}
                catch (Exception e)
                {
                    try
                    {
						// If the call threw, ls_timestamp still holds the request body, so the log
						// shows what was sent plus the error.
						System.IO.File.WriteAllText(lds_finalpath,ls_order_url+"\r\n\r\n"+g.xjson.to_string(js)+"\r\n\r\n"+ls_str+"\r\n\r\n"+ls_timestamp+ "\r\n\r\n\r\n"+e.Message+"\r\n\r\n\r\n"+e.StackTrace, System.Text.Encoding.Default);
                    }
                    catch { }
					
					// A name-resolution failure while paying becomes a synthetic reply; its code
					// is not SUCCESS or FAILED, so it ends as FAIL below. All other errors are
					// rethrown.
					if(ls_Func=="createandpay" && (e.Message.StartsWith("未能解析此远程名称:") || e.Message.StartsWith("The remote name could not be resolve")))
					{
						ldcu_resp= new g.xdic();
					
						ldcu_resp["code"] = "DNS Error!";
						ldcu_resp["err_msg"] =e.Message.Replace("'","");
					}
					else
						throw e;
                }
			
			}
			
			if (ldcu_resp == null)
			{
				ForestJson.SetItem(js,"SaleMoney",ls_total_amount);
				
				// A reply under 10 characters is treated as missing and raises a warning the
				// caller can retry on.
				if (ls_timestamp == null || ls_timestamp.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
				
				ldcu_resp = g.xjson.to_object(ls_timestamp) as g.xdic;
			}

            // Status defaults to "01" and becomes "00" only on a successful order.
            ldcu_resp["Status"] = "01";
            ls_respcode = ldcu_resp.GetString("code").ToUpper();

            // Only SUCCESS and FAILED codes go on to the order-status check; anything else is
            // marked FAIL for all status fields.
            switch (ls_respcode)
            {
                case "SUCCESS":
					
						;
						break;
					case "FAILED":
					// Worked example: code FAILED with subCode USER_PAYING and no CLOSED
					// orderStatus gives orderStatus USERPAYING, which the next switch maps to
					// WAIT.
					ldcu_resp["orderStatus"] = (ldcu_resp.GetString("orderStatus") == "CLOSED" ? "CLOSED":(ldcu_resp.GetString("subCode") == "USER_PAYING" ? "USERPAYING" : "CLOSED"));
                    break;
                default:
                    ls_respcode = "FAIL";
                    ldcu_resp["code"] = "FAIL";
                    ldcu_resp["order_status"] = (ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                    ldcu_resp["orderStatus"] =(ls_Func== "createandpay" ? "ORDER_FAIL" : "FAIL");
                    ldcu_resp["trade_status"] = "ORDER_FAIL";

                    break;
            }

            if (ls_respcode != "FAIL")
            {
                // The order status decides retcode: USERPAYING gives WAIT, SUCCESS gives OK,
                // NOTPAY and CLOSED give ORDER_FAIL, anything else FAIL.
                ls_respcode = ldcu_resp.GetString("orderStatus").ToUpper();
                switch (ls_respcode)
                {
                    //订单状态:USERPAYING（用户支付中）、SUCCESS（成功）、FAILED（失败）、NOTPAY（未支付）、CLOSED（已关闭）
                    case "USERPAYING":
                    //付款中
                    ls_respcode = "WAIT";
							// While querying, a payment still pending three minutes after busdate
							// is turned into FAIL; the break leaves the switch before the waiting
							// fields are set.
							if(ls_Func=="query")
							{
								busdate = ForestJson.GetItem(js,"busdate");
								
					if(base_function.IsDateTime(busdate))
					if(DateTime.Now>= DateTime.Parse(busdate).AddMinutes(3))
					{
						ldcu_resp["result_message"]="订单支付超时失败！";
						ls_respcode = "FAIL";
						ldcu_resp["code"] = "FAIL";
						ldcu_resp["order_status"] = "FAIL";
						ldcu_resp["trade_status"] = "ORDER_FAIL";
						break;
					}
							}
			
						// A pending payment reports order_status TRADE_SUCCESS alongside the
						// WAIT_BUYER_PAY codes.
						ldcu_resp["code"] = "WAIT_BUYER_PAY";
						ldcu_resp["order_status"] = "TRADE_SUCCESS";
						ldcu_resp["trade_status"] = "WAIT_BUYER_PAY";
					
                    break;
                    case "SUCCESS":
					ls_respcode = "OK";
						ldcu_resp["code"]="SUCCESS";
						ldcu_resp["Status"] = "00";
						ldcu_resp["order_status"] = "SUCCESS";
						ldcu_resp["trade_status"] = "TRADE_SUCCESS";
                    break;
                    case "NOTPAY":
					case "CLOSED":
					ls_respcode = "ORDER_FAIL";
						ldcu_resp["code"]="ORDER_FAIL";
						ldcu_resp["order_status"] = "ORDER_FAIL";
						ldcu_resp["trade_status"] = "ORDER_FAIL";
						// trade_status is written twice; TRADE_CLOSED is the value that remains.
						ldcu_resp["trade_status"] = "TRADE_CLOSED";
						ldcu_resp["result_message"]="订单已撤销";
                    break;

                default:
                    ls_respcode = "FAIL";
                    ldcu_resp["code"] = "FAIL";
			ldcu_resp["order_status"] = "FAIL";
					ldcu_resp["order_status"] = (ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
						ldcu_resp["trade_status"] = "ORDER_FAIL";
                    break;
                }
            }
			
			
			
            // retcode carries the summary the caller reads: OK, WAIT, ORDER_FAIL or FAIL.
            ldcu_resp["retcode"] = ls_respcode;
			ldcu_resp["SaleMoney"]=ls_total_amount;
			ldcu_resp["total_amount"]=ls_total_amount;
			// The gateway's subMsg is copied into Message and sub_msg.
			ls_sub_msg=ldcu_resp.GetString("subMsg");
            ldcu_resp["Message"] = ls_sub_msg;
            ldcu_resp["sub_msg"] = ls_sub_msg;
			ldcu_resp["PayMent"]=ls_PaymentType;

            // A successful cancel reports Status "09" with a fixed message in place of the
            // gateway's.
            if (ls_Func == "cancel")
            {
                if (ls_respcode == "OK")
                {
                    ldcu_resp["Status"] = "09";
                    ldcu_resp["Message"] = "订单已取消!";
                }
            }

            return ldcu_resp;
		}

        /// <summary>
        /// Appends "&amp;key=" and the secret to the sorted pairs and returns the lowercase MD5;
        /// for "a=1&amp;b=2" and secret k the hash input is "a=1&amp;b=2&amp;key=k".
        /// </summary>
        public override string GenerateSign(string ls_str, string as_apb_nonce,string as_type="",string as_keepword="")
        {
            string lds_str;

            lds_str = ls_str + "&key=" + as_apb_nonce;
            
            return global::g.xapi.md5(lds_str).ToLower();
            
        }

        /// <summary>
        /// Turns js into a query, keeping Func return_query when it is already set, and runs it
        /// through OnlinePay.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = (js.GetString("Func") == "return_query") ? "return_query":"query";

            // The query is keyed by the order_sn already in js, or by billid when there is none.
            if (Jalmevik.Forest.ForestJson.GetItem(js, "order_sn") == "")
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            object obj = this.OnlinePay(js);
            return obj;
        }

		
		/// <summary>
		/// Sets both PayType and Func to cancel and runs the cancel through OnlinePay with the same
		/// order number.
		/// </summary>
		public override object OnlinePayCancel (g.xdic js)
		{
			Jalmevik.Forest.ForestJson.SetItem(js,"PayType","cancel");
            Jalmevik.Forest.ForestJson.SetItem(js,"Func", "cancel");

            // The cancel is keyed by the order_sn already in js, or by billid when there is none.
            if (Jalmevik.Forest.ForestJson.GetItem(js, "order_sn") == "")
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
			
			object obj = this.OnlinePay(js);
		
			return obj;
		}

        /// <summary>
        /// Returns "FAIL", a newline, then "Status:01,Message:" followed by the exception text.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string lds_str = string.Empty;

            lds_str = "FAIL\n";
            lds_str += "Status:01,Message:" + ex.Message;

            return lds_str;
        }

        /// <summary>
        /// Passes the input straight to DllExecuteOnlinePay and returns its string.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
           return DllExecuteOnlinePay(ls_input);
        }
    }

    #endregion

    #region 联拓富1
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu1 : n_onlinepay_ltfu
    {
        /// <summary>
        /// Each numbered subclass keeps its own static configuration; it is copied into sys_config
        /// in the constructor, so it must be set before an instance is created, and reassigning it
        /// later does not change existing instances.
        /// </summary>
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu1()
        {
            this.sys_config = __config;
        }
    }
    #endregion


    #region 联拓富2
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu2 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu2()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 联拓富3
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu3 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu3()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 联拓富4
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu4 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu4()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 联拓富5
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu5 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu5()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 6
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu6 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu6()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 7
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu7 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu7()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 8
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu8 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu8()
        {
            this.sys_config = __config;
        }
    }
    #endregion
    #region 9
    /// <summary>
    /// 扫付
    /// </summary>
    public class n_onlinepay_ltfu9 : n_onlinepay_ltfu
    {
        internal static g.xdic __config { get; set; }

        public n_onlinepay_ltfu9()
        {
            this.sys_config = __config;
        }
    }
    #endregion
}
