/*
 * Micro-payment client that turns a request collection into a form body, posts it to a remote
 * payment service and maps the reply onto the status codes listed below. OnlinePay does the work
 * and picks its operation from PayType. GetOnlinePayResult and OnlinePayCancel only set PayType
 * and copy billid into order_sn before calling it. A login token from GetToken is cached in the
 * instance Token, so LogID, LogPass and PosCode must be set before the first call.
 */
namespace Jalmevik.OnlinePay {
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.RegularExpressions;
    using Jalmevik.Forest;
	using g;

	/// <summary>
	/// 微支付
	/// </summary>
	#region 响应参数状态码
	/// 响应参数状态码
	/// 编号	说明
	/// 00	成交
	/// 01	失败
	/// 09	订单已取消
	#endregion
    public class n_onlinepay_lxwzf : n_onlinepay_wzf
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

        /// <summary>
        /// Only sets the inherited InterFaceType label to a fixed text.
        /// </summary>
        public void CreateAndPay(string ls_input)
        {
            InterFaceType = "河南立讯";
        }
        
		/// <summary>
		/// 发送在线收款请求
		/// </summary>
		/// <param name="js">发送请求的Json集合参数</param>
		/// <returns>返回请求的结果Json集合</returns>
        public override object OnlinePay(xdic js)
        {
            string ls_input = string.Empty;
			string ls_subject = string.Empty;
			string ls_order_sn = string.Empty;
			string ls_sales_date = string.Empty;
            string ls_url = string.Empty;
			string ls_verb = "POST";
			string ls_result = string.Empty;
            string ls_status = string.Empty;
            string ls_message = string.Empty;
            string ls_token = string.Empty;
            string ls_pay_type = string.Empty;
            string ls_total = string.Empty;
            double li_pay;
            xdic jso = null;

            // Subject comes from the instance Subject, then the WeiXin options section, then a
            // fixed default. It is written back into js so the {subject} placeholder can be filled
            // from it.
            ls_subject = this.Subject == null ? string.Empty : this.Subject;
			if (ls_subject == string.Empty)
				ls_subject = Options.GetString("WeiXin", "subject");
			if (ls_subject == string.Empty)
				ls_subject = "微信支付付款";
			ForestJson.SetItem(js, "subject", ls_subject);

			// 单据号	
			ls_order_sn = ForestJson.GetItem(js,"order_sn");
			// Order numbers over 20 characters are rejected before any login or network call.
			if(ls_order_sn.Length > 20)
				throw new System.Exception("订单号长度超长!");
			
			ls_pay_type = ForestJson.GetItem(js,"PayType");
			// For a new payment with a number shorter than 20, the given number is replaced by the
			// current tick count, prefixed with the leading characters of a yyyyMMddHHmmssfff
			// timestamp to make exactly 20. For example, an 18-digit tick count gets the first 2
			// characters. Query and cancel keep their given number.
			if(ls_pay_type == "createandpay" && ls_order_sn.Length < 20) 
			{
				ls_order_sn = DateTime.Now.Ticks.ToString();
				ls_sales_date = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20 - ls_order_sn.Length);
				ls_order_sn = ls_sales_date + ls_order_sn ;
                ForestJson.SetItem(js, "order_sn", ls_order_sn);
			}
			
			// A cached token is reused; otherwise GetToken logs in, and an empty token stops the
			// request.
			if(this.Token == null || this.Token == String.Empty)
				ls_token = GetToken();
			else
				ls_token = this.Token;
			if(ls_token == string.Empty)
				throw new System.Exception("用户验证失败!");

			this.Token = ls_token;
            switch (ls_pay_type)
            {
                case "createandpay":
                    ls_total = ForestJson.GetItem(js,"Total");
					// Total must be present, numeric and strictly positive; zero or negative
					// amounts throw.
					if(ls_total == string.Empty || !base_function.IsNumber(ls_total))
						throw new System.Exception("微支付不允许空刷！");

					li_pay = double.Parse(ls_total);
					if(li_pay <= 0)
						throw new System.Exception("收银金额错误！");
					
                    ls_input = "token={token}&code={code}&mchorderid={order_sn}&money={SaleMoney}"
                             + "&shopid={Organ}&counterid={POSID}&operatorid={RECEID}&GoodsName={subject}"
                             + "&AuthCode={ScanPayNo}";
                    ls_url = "http://pay.example/api/alipay/WxMicro";
                    break;
                case "query":
                    ls_input = "token={token}&code={code}&Orderno={order_sn}";
                    ls_url = "http://pay.example/api/alipay/WxQuery";
                    break;
                case "cancel":
                    ls_input = "token={token}&code={code}&Orderno={order_sn}";
                    ls_url = "http://pay.example/api/alipay/WxRefundForNo";
                    break;
                default:
                    break;
            }

            // Only js keys whose name appears as a placeholder (compared case-insensitively) are
            // substituted. subject is URL-encoded. Other values go in unchanged through a
            // case-insensitive Regex.Replace, which treats the key text as a regular expression
            // pattern.
            foreach (KeyValuePair<string, object> kvp in js)
            {
                if (ls_input.ToLower().IndexOf("{" + kvp.Key.ToLower() + "}") < 0) continue;
                switch (kvp.Key.ToLower())
                {
                    case "subject":
                       ls_input = ls_input.Replace("{" + kvp.Key + "}", n_httpobject.urlencode(kvp.Value.ToString()));
                        break;
                    default:
                        ls_input = Regex.Replace(ls_input, "{" + kvp.Key + "}", kvp.Value.ToString(), RegexOptions.IgnoreCase);
                        break;
                }
            }

            // These run after the js loop, so js entries named token or code take precedence over
            // the cached token and PosCode.
            ls_input = ls_input.Replace("{token}", ls_token);
            ls_input = ls_input.Replace("{username}", this.LogID);
            ls_input = ls_input.Replace("{code}", this.PosCode);

            // The filled text goes as the fourth argument of a POST, whereas GetToken passes its
            // text as the third argument of a GET.
            ls_result = n_httpobject.GetWebMethodResult(ls_url, ls_verb, null, ls_input);
            jso = g.xjson.to_object(ls_result) as g.xdic;
            ls_status = jso.GetString("Code");

            // Status starts as 01 and the reply Code decides the rest: 0 gives retcode OK and
            // Status 00, 1 gives WAIT with Status still 01 and trade_status WAIT_BUYER_PAY, and
            // anything else gives FAIL.
            jso["Status"] = "01";
            switch (ls_status)
            {
                case "0":
                    ls_status = "OK";
                    jso["Status"] = "00";
                    jso["order_status"] = "SUCCESS";
                    jso["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "1":
                    ls_status = "WAIT";
                    jso["order_status"] = "TRADE_SUCCESS";
                    jso["trade_status"] = "WAIT_BUYER_PAY";
                    break;
                default:
                    ls_status = "FAIL";
                    jso["order_status"] = ls_pay_type == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    jso["trade_status"] = "ORDER_FAIL";
                    break;

            }


            jso["retcode"] = ls_status;

            // ErrorMessage is copied into Message, retmsg and sub_msg, so callers reading any of
            // these names see the same text.
            ls_message = jso.GetString("ErrorMessage");
            jso["Message"] = ls_message;
            jso["retmsg"] = ls_message;
            jso["sub_msg"] = ls_message;
            // A successful cancel sets Status to 09 (cancelled in the table above) and replaces
            // Message. A successful pay or query echoes SaleMoney from the request, falling back
            // to sum_pay when SaleMoney is empty.
            if (ls_pay_type == "cancel")
            {
                if (ls_status == "OK")
                {
                    jso["Status"] = "09";
                    jso["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_status == "OK")
                {
                    jso["SaleMoney"] = ForestJson.GetItem(js, "SaleMoney");
                    if (ForestJson.GetItem(jso, "SaleMoney") == string.Empty)
                        jso["SaleMoney"] = ForestJson.GetItem(js, "sum_pay");
                }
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
            // Func stays return_query when the caller asked for that and becomes query otherwise;
            // PayType query is what selects the query template.
            if(js.GetString("Func") == "return_query")
				js["Func"] = "return_query";
			else
				js["Func"] = "query";

			ForestJson.SetItem(js, "PayType", "query");
			// 单据号
			ForestJson.SetItem(js,"order_sn", ForestJson.GetItem(js,"billid"));

			object jso = this.OnlinePay(js);

            return jso;
        }
        
		/// <summary>
		/// 发送在线交易撤销请求
		/// </summary>
		/// <param name="js">发送请求的Json集合变量</param>
		/// <returns>返回请求结果的Json集合变量</returns>
        public override object OnlinePayCancel(xdic js)
        {
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js,"order_sn", ForestJson.GetItem(js,"billid"));

			object jso = this.OnlinePay(js);

            return jso;
        }

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_return = string.Empty;

            // Returns two lines: FAIL, then Status 01 with the exception message.
            ls_return = "FAIL\n";
            ls_return += "Status:01,Message:" + ex.Message;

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

			// Login values are URL-encoded and sent as a GET. Any non-empty error_code throws with
			// Errormessage; otherwise the token field is returned, and an empty one makes
			// OnlinePay throw.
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
