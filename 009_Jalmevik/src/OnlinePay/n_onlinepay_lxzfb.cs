/*
 * Alipay client that signs a form request, sends it to a remote QR-code payment service and
 * reshapes the reply into Alipay-style fields. OnlinePay picks its operation from Func and pads
 * out_trade_no to 20 characters. It fills two copies of the template, raw for the nonce and
 * signature and URL-encoded for sending, then maps the reply status. ExecFunction wraps OnlinePay
 * for line-based text in and out, and GetOnlinePayResult prepares a query from billid.
 */
namespace Jalmevik.OnlinePay {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Jalmevik.Forest;
	using g;
    
	/// <summary>
	/// 支付宝支付
	/// </summary>
    public class n_onlinepay_lxzfb : n_onlinepay_zfb
    {
		/// <summary>
		/// 登录账号
		/// </summary>
		internal string LogID { get; set; }
		/// <summary>
		/// 登录密码
		/// </summary>
		internal string LogPass { get; set; }
		/// <summary>
		/// 终端编码
		/// </summary>
		internal string PosCode { get; set; }        
        /// <summary>
        /// 主题
        /// </summary>
        public string Subject { get; set; }
        public void CreateAndPay(string ls_input)
        {
            InterFaceType = "河南立讯";
        }

		/// <summary>
		/// 请求创建并支付
		/// </summary>
		/// <param name="js">Json集合请求参数</param>
		/// <returns>返回Json集合对象</returns>
        public override object OnlinePay(xdic js)
        {
            string ls_input = string.Empty;
            string ls_apbnonce = string.Empty;
            string ls_sign = string.Empty;
            string ls_url = string.Empty;
			string ls_verb = "GET";
			string ls_inpit2 = string.Empty;
			string ls_result = string.Empty;
            string ls_status = string.Empty;
            string ls_pay_type = string.Empty;
            string ls_subject = string.Empty;
            string ls_order_sn = string.Empty;
            string ls_sales_date = string.Empty;

			ls_pay_type = ForestJson.GetItem(js, "Func");
            ls_subject = this.Subject == null ? string.Empty : this.Subject;
			if (ls_subject == string.Empty)
				ls_subject = Options.GetString("WeiXin", "subject");
			if (ls_subject == string.Empty)
				ls_subject = "支付宝支付付款";

			ls_order_sn = ForestJson.GetItem(js,"out_trade_no");
			if(ls_order_sn.Length > 20)
				throw new System.Exception("订单号长度超长!");
				
			// Shorter numbers are prefixed with the leading characters of the 20-character
			// yyyyMMddHHmmssffffff timestamp. An 8-character number gets the first 12
			// (yyyyMMddHHmm), and an empty one gets the whole timestamp. The padded value is
			// written back so substitution and trade_no use it.
			if(ls_order_sn.Length < 20) 
			{
				ls_sales_date = DateTime.Now.ToString("yyyyMMddHHmmssffffff").Substring(0,20 - ls_order_sn.Length);
				ls_order_sn = ls_sales_date + ls_order_sn ;
				ForestJson.SetItem(js, "out_trade_no", ls_order_sn);
			}

            // Func selects the template and address; a Func matching no case leaves both empty.
            switch (ls_pay_type)
            {
                case "createandpay":
                    ls_input = "token={}&code={}&dynamickey={}&money={}&cardcode={}&mchorderid={}"
                             + "&shopid={}&counterid={}&operatorid={}&GoodsName={}";
					
					ls_url = "http://203.0.113.10:8089/Home/WZQrcode/scanQrcode";

                    break;
                case "query":
                    ls_input = "order_sn={out_trade_no}&password={password}&username={username}"
                             + "&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderStatus";

                    break;
                case "cancel":
                    ls_input = "money=0&order_sn={out_trade_no}&password={password}&username={username}"
                             + "&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderCancle";

                    break;
            }

			// ls_input keeps raw values and feeds the nonce and signature, while ls_inpit2 gets
			// URL-encoded values and is what is sent. Every substitution is applied to both so
			// they stay aligned.
			ls_inpit2 = ls_input;
            foreach (KeyValuePair<string, object> kvp in js)
            {
                switch (kvp.Key.ToLower())
                {
					// A password entry is inserted as the MD5 of its lower-cased text in both
					// copies.
					case "password":
						ls_input = ls_input.Replace("{" + kvp.Key + "}", g.xapi.md5(kvp.Value.ToString().ToLower()));
						ls_inpit2 = ls_inpit2.Replace("{" + kvp.Key + "}", g.xapi.md5(kvp.Value.ToString().ToLower()));
						break;
                    default:
                        // Keys match placeholders with their own casing, so OUT_TRADE_NO would
                        // leave {out_trade_no} unfilled.
                        ls_input = ls_input.Replace("{" + kvp.Key + "}", kvp.Value.ToString());
						ls_inpit2 = ls_inpit2.Replace("{" + kvp.Key + "}", n_httpobject.urlencode(kvp.Value.ToString()));

                        break;
                }
				
			}


            // Runs after the js loop, so username and password given in the request take
            // precedence over LogID and LogPass.
            ls_input = ls_input.Replace("{username}", this.LogID);
            ls_input = ls_input.Replace("{password}", g.xapi.md5(this.LogPass.ToLower()));

			ls_inpit2 = ls_inpit2.Replace("{username}", Jalmevik.Forest.n_httpobject.urlencode(this.LogID));
			ls_inpit2 = ls_inpit2.Replace("{password}", g.xapi.md5(this.LogPass.ToLower()));

			// Nonce and signature are computed from the raw text while {apb_nonce} and {sign} are
			// still unfilled. They must therefore come after all other substitutions and before
			// these two placeholders are replaced.
			ls_apbnonce = this.GetApbNonce(ls_input,"");
			ls_sign = GenerateSign(ls_input,ls_apbnonce,"","&SIGN_KEY_PLACEHOLDER");

            ls_input = ls_input.Replace("{apb_nonce}", ls_apbnonce);
            ls_input = ls_input.Replace("{sign}", ls_sign);

            ls_inpit2 = ls_inpit2.Replace("{apb_nonce}", ls_apbnonce);
            ls_inpit2 = ls_inpit2.Replace("{sign}", ls_sign);

			// The encoded copy goes out as the third argument of a GET.
			ls_result = n_httpobject.GetWebMethodResult(ls_url,ls_verb,ls_inpit2,null);
			xdic jso = g.xjson.to_object(ls_result) as g.xdic;
            // Reply fields are copied under Alipay names: buyer_email becomes buyer_logon_id,
            // activity_fee becomes total_fee and total_amount, the padded order number becomes
            // trade_no, and the current local time becomes send_pay_date.
            jso["payment"] = "支付宝";
            jso["buyer_logon_id"] = jso.GetString("buyer_email");
            jso["extend_info_list"] = "0000";
            jso["send_pay_date"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            jso["total_fee"] = jso.GetString("activity_fee");
            jso["total_amount"] = jso.GetString("activity_fee");
            jso["trade_no"] = ls_order_sn;
            jso["trade_status"] = "TRADE_SUCCESS";
            jso["pay_status"] = "SUCCESS";
            jso["retmsg"] = jso.GetString("msg");
            // A status of 1 means paid and 3 means waiting for the buyer; any other value sets
            // order_status to ORDER_FAIL for createandpay and FAIL otherwise.
            ls_status = jso.GetString("status");
            switch (ls_status)
            {
                case "1":
                    jso["order_status"] = "SUCCESS";
                    jso["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "3":
                    jso["order_status"] = "TRADE_SUCCESS";
                    jso["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                default:
                    jso["order_status"] = ls_pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    jso["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }

           return jso;
        }
        
		/// <summary>
		/// 查询交易结果
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
			// billid becomes both orderid and out_trade_no, so it meets the 20-character limit and
			// padding in OnlinePay.
			js["Func"] = "query";
			js["orderid"] = js["billid"];
			js["out_trade_no"] = js["billid"];

			object jso = this.OnlinePay(js);

			return jso;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;

            // Returns ORDER_FAIL, a trade_status FAIL line and the exception message.
            ls_return = "ORDER_FAIL\r\n";
            ls_return += string.Format("trade_status = FAIL\r\n");
            ls_return += ex.Message;

            return ls_return;
        }

        public override string ExecFunction(object obj1)
        {
            string ls_input = string.Empty;
            string[] ls_data = null;
            int li_pos = 0;
            string ls_billid = string.Empty;
            string ls_status = string.Empty;
            string ls_msg = string.Empty;
            string ls_trade = string.Empty;
            string ls_fee = string.Empty;
            string ls_return = string.Empty;
            string ls_func = string.Empty;

            xdic js = new xdic();
            ls_input = obj1 as string;
            // The first line, stripped of its carriage return, is the Func. Every line with an
            // equals sign after at least one character becomes a key and value split at the first
            // equals sign, and other lines are skipped. For example, the lines query and
            // out_trade_no=123 give Func query and out_trade_no 123.
            ls_data = ls_input.Split('\n');
            ls_func = ls_data[0].Replace("\r", "");
            js["Func"] = ls_func;
            foreach (string ls_row in ls_data)
            {
                li_pos = ls_row.IndexOf("=");
                if (li_pos < 1)
                {
                    continue;
                }
                ForestJson.SetItem(js, ls_row.Substring(0, li_pos), ls_row.Substring(li_pos + 1));
            }
            
            // The reply replaces js, so the fields read next are the service reply plus those
            // OnlinePay added.
            js = this.OnlinePay(js) as g.xdic;

            ls_status = js.GetString("status");
            ls_msg = js.GetString("msg");
            ls_trade = js.GetString("buyer_email");
            ls_fee = js.GetString("activity_fee");
            ls_billid = js.GetString("orderid");
            // Status 1 yields SUCCESS and key=value lines with trade_no from the reply orderid.
            // Status 3 yields TRADE_SUCCESS with a waiting trade_status. Anything else yields
            // ORDER_FAIL or FAIL by Func, plus retmsg.
            switch (ls_status)
            {
                case "1":
                    ls_return = "SUCCESS\r\n";
                    ls_return += string.Format("buyer_logon_id={0}\r\n", ls_trade);
                    ls_return += string.Format("extend_info_list={0}\r\n","0000");
                    ls_return += string.Format("send_pay_date={0}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    ls_return += string.Format("total_fee={0}\r\n", ls_fee);
                    ls_return += string.Format("trade_no={0}\r\n", ls_billid);
                    ls_return += string.Format("trade_status=TRADE_SUCCESS\r\n");
                    break;
                case "3":
                    ls_return = "TRADE_SUCCESS\r\n";
                    ls_return += string.Format("trade_status=WAIT_BUYER_PAY\r\n");
                    break;
                default:
                    ls_return = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ls_return += "\r\n";
                    ls_return += string.Format("retmsg={0}\r\n", ls_msg);
                    ls_return += string.Format("trade_status=FAIL\r\n");
                    break;
            }
            return ls_return;
        }

		/// <summary>
		/// 登录获取令牌
		/// </summary>
		public string GetToken()
		{
            string ls_url = string.Empty;
            string ls_input = string.Empty;
            string ls_result = string.Empty;
            string ls_verb = "GET";
            string ls_status = string.Empty;

			// Logs in over GET with URL-encoded LogID, LogPass and PosCode. A non-empty error_code
			// throws with Errormessage; otherwise the token field is returned, possibly empty.
			ls_url = "http://pay.example/api/alipay/login";
			ls_input = "username={username}&password={password}&Code={Code}";
			ls_input = ls_input.Replace("{username}", n_httpobject.urlencode(this.LogID));
			ls_input = ls_input.Replace("{password}", n_httpobject.urlencode(this.LogPass));
			ls_input = ls_input.Replace("{Code}", n_httpobject.urlencode(this.PosCode));

			ls_result = n_httpobject.GetWebMethodResult(ls_url,ls_verb,ls_input,null);
			xdic js = g.xjson.to_object(ls_result) as g.xdic;
			ls_status = js.GetString("error_code");
			if(ls_status != string.Empty)
				throw new System.Exception("登录失败："+js.GetString("Errormessage"));

			return js.GetString("token");
        }
    }
}
