/*
 * Provides subclasses of n_onlinepay for payment channels. Two of them only route ExecFunction to
 * base helpers, while n_onlinepay_abc and n_onlinepay_bjjl build, sign and send scan-code payment
 * requests. In both of those, OnlinePay normalizes the caller's g.xdic (subject, order number,
 * amount, organ) and picks a pay type from the first two digits of ScanPayNo. It then signs a JSON
 * request, posts it with n_httpobject, writes request and reply to a dated file under ResultFiles,
 * and maps the reply onto shared result keys such as Status, retcode, order_status and
 * trade_status. The query and cancel entry points only rewrite Func, PayType and order_sn in js
 * and call OnlinePay, which also writes values back into the caller's js.
 */
using System;
using Open.ServiceFactory;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
	#region class n_onlinepay_zfb

	/// <summary>
	/// Channel whose ExecFunction hands the input to the base DllExecuteAlipay.
	/// </summary>
	public class n_onlinepay_zfb : n_onlinepay
	{
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteAlipay(ls_input);
		}
	}

	#endregion

	#region class n_onlinepay_wzf

	/// <summary>
	/// Channel whose ExecFunction hands the input to the base DllExecuteWeiPay.
	/// </summary>
	public class n_onlinepay_wzf : n_onlinepay
	{
		public override string ExecFunction(object ls_input)
		{
			return DllExecuteWeiPay(ls_input);
		}
	}

	#endregion
	
	#region class n_onlinepay_abc

	/// <summary>
	/// Channel that signs a JSON envelope with an RSA certificate key using SHA1 and posts it for
	/// createandpay, query and refresh.
	/// </summary>
	public class n_onlinepay_abc : n_onlinepay
	{
		/// <summary>
		/// Must be non-empty or OnlinePay stops with a ServerWarningException before any request is
		/// built.
		/// </summary>
		internal string AppSecret  {get;set;}
        /// <summary>
        /// Sent as MerchantID inside the Merchant block of the envelope; an empty value stops
        /// OnlinePay.
        /// </summary>
        internal string MerchantID  { get; set; }
        /// <summary>
        /// Copied into every order as TerminalNo.
        /// </summary>
        internal string TerminalNo { get; set; }
        /// <summary>
        /// Either the key text itself (more than 100 characters, decoded as PEM) or a file name
        /// under the Certificate folder of the application path; read only on the first signing.
        /// </summary>
        internal string pfxFile { get; set; }
        /// <summary>
        /// Password for the certificate file; must be set even when pfxFile holds PEM text, because
        /// OnlinePay checks it before signing.
        /// </summary>
        internal string MerchantCertPassword { get; set; }

		public n_onlinepay_abc()
		{
			// Label for this channel, kept in the base InterFaceType.
			this.InterFaceType    = "农行支付";
		}

		/// <summary>
		/// Normalizes js, builds the TrxRequest for createandpay or query/refresh, signs and posts
		/// it, then folds the gateway reply into one g.xdic carrying Status, retcode, order_status
		/// and trade_status. Any other Func value throws before anything is sent.
		/// </summary>
		public override object OnlinePay(g.xdic js)
		{
			string ls_api    = string.Empty;
			string ls_sign   = string.Empty ;
			string ls_sig    = string.Empty;
			string ls_at     = string.Empty;
			string ls_url    = string.Empty;
			string ls_method = "POST";
			string ls_req    = string.Empty;
			string ls_subject = string.Empty;
			string ls_out_id = string.Empty;
			string ls_trade_no = string.Empty;
			string ls_total = string.Empty;
			string ls_num = string.Empty;
			string ls_fee = string.Empty;
			string ls_scene = string.Empty;
			string ls_auth = string.Empty;
			string ls_operation = string.Empty;
			string ls_PayMent = string.Empty;
			string ls_code = string.Empty;
			string ls_message = string.Empty;
			string ls_payment = ForestJson.GetItem(js, "payment");
			string ls_Func = string.Empty;
			double li_pay = 0;
			string ls_scene2   = string.Empty;
			string ls_scene3   = string.Empty;
			string ls_scene4   = string.Empty;
			string ls_scene55  = string.Empty;
			string ls_scene66  = string.Empty;
			string ls_scene7   = string.Empty;
			string ls_scene71  = string.Empty;
			string ls_scene8   = string.Empty;
			string ls_scene9   = string.Empty;
			string ls_scene10  = string.Empty;
			string ls_scene11  = string.Empty;
			string ls_scene12  = string.Empty;
			string ls_organ    = string.Empty;
			string ls_temppath = string.Empty;
			g.xdic rs_account    = new g.xdic();
			g.xdic rs_income     = new g.xdic();
			g.xdic js_set        = null;
			string RequestDate = string.Empty;
			string ReponseDate = string.Empty;
			string Signature   = string.Empty;
			// Subject falls back from ShopName to organ to a fixed text, and is written back into
			// js.
			ls_subject = js.GetString("ShopName");
			if (ls_subject == string.Empty) ls_subject = js.GetString("organ");
			if (ls_subject == string.Empty) ls_subject = "微信支付付款";
			ForestJson.SetItem(js, "subject", ls_subject);
			// 32-character nonce made from a GUID without dashes followed by the tick count, cut
			// to its first 32 characters.
			ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
			ls_fee = ForestJson.GetItem(js, "SaleMoney");
			// ls_fee keeps the incoming SaleMoney, or sum_pay when SaleMoney is not numeric, so it
			// can be restored into js after the call and reported as SaleMoney and total_amount.
			if (ls_fee == string.Empty || !base_function.IsNumber(ls_fee)) ls_fee = ForestJson.GetItem(js, "sum_pay");

			ls_out_id = ForestJson.GetItem(js, "order_sn");
			// Only an explicit order_sn is length-checked; a billid taken as the fallback below is
			// not.
			if (ls_out_id.Length>20) throw new Exception("订单号长度超长!");
			if (ls_out_id == string.Empty)
			{
				ls_out_id = ForestJson.GetItem(js, "billid");
				js["order_sn"] = ls_out_id;
			}
			ls_Func = ForestJson.GetItem(js, "Func");
			if (ls_Func == string.Empty) ls_Func = ForestJson.GetItem(js, "PayType");
			// cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
			// Total, and is the amount sent as OrderAmount.
			if(ForestJson.GetItem(js, "cur_pay") == string.Empty)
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
			// When paying, any order number shorter than 10 characters, including an empty billid,
			// is replaced by a generated one, and js is updated so the caller sees the number that
			// was sent.
			if (ls_out_id.Length < 10 && ls_Func == "createandpay")
			{
				ls_out_id   = DateTime.Now.Ticks.ToString();
				// Pads the tick count to 20 characters with the front of a millisecond timestamp:
				// with an 18-digit tick count, 20 - 18 = 2 timestamp characters are prefixed.
				ls_temppath = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0,20-ls_out_id.Length);
				ls_out_id   = ls_temppath + ls_out_id;
				ForestJson.SetItem(js, "order_sn", ls_out_id);
			}
			ls_organ = ForestJson.GetItem(js, "organ");
			// organ falls back to the Main/Organ option and then to "0000" in js; ls_organ itself
			// stays empty in that last case, which affects OrderNo below.
			if (ls_organ == string.Empty)
			{
				ls_organ = Options.GetString("Main", "Organ");
				ForestJson.SetItem(js, "organ", ls_organ);
			}
			if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
			// Default PaymentType; the prefix switch below may set it again.
			js["PaymentType"] = "8";
			ls_temppath = ForestJson.GetItem(js, "ScanPayNo");

			if (ls_temppath != string.Empty)
			{
				// The first two digits of the scanned code choose the wallet. Prefix 28 sets
				// ALI_PAY with AliPayOrderReq, 10 through 15 set MICROPAY with UnifiedOrderReq,
				// and 01 only sets the payment label. Any other prefix leaves PayTypeID and
				// TrxType as given in js.
				switch (ls_temppath.Substring(0, 2))
				{
					case "28":
						ls_payment = "支付宝";
						js["PayTypeID"] = "ALI_PAY";
						js["TrxType"] = "AliPayOrderReq";
						js["PaymentType"] = "9";
						break;
					case "10"://--10 11 12 13 14 15微信
					case "11":
					case "12":
					case "13":
					case "14":
					case "15":
						ls_payment = "微信";
						js["PayTypeID"] = "MICROPAY";
						js["TrxType"] = "UnifiedOrderReq";
						js["PaymentType"] = "8";
						break;
					case "01":
						ls_payment = "数币";
						break;
				}
			}
			// Configuration is checked only after js has been modified, so a failure here still
			// leaves the defaults above written into js.
			if (this.MerchantID == null || this.MerchantID == String.Empty) throw new ServerWarningException("未能获取AppID，不能完成支付！");
			if (this.AppSecret == null || this.AppSecret == String.Empty) throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
            if (this.MerchantCertPassword == null || this.MerchantCertPassword == string.Empty) throw new ServerWarningException("未正确配置MerchantCertPassword，不能完成支付！");

            switch (ls_Func)
			{
				case "createandpay":
					ls_total = ForestJson.GetItem(js, "cur_pay");
					
					if (ls_total == string.Empty || !base_function.IsNumber(ls_total))
					{
						throw new Exception("微支付不允许空刷！");
					}
					// The amount must parse and be above zero; "0" or "-1" stop the payment with
					// an exception.
					li_pay = double.Parse(ls_total);
					if (li_pay <= 0) throw new Exception("收银金额错误！");
					ls_total = ForestJson.GetItem(js, "cur_pay");
					// Total is overwritten with the numeric cur_pay.
					if(base_function.IsNumber(ls_total)) js["Total"] = ls_total;
					ls_req = "PayTypeID,OrderNo,ExpiredDate,OrderAmount,Fee,AccountNo,CurrencyCode,ReceiverAddress,InstallmentMark,InstallmentCode,InstallmentNum,BuyIP,OrderDesc,OrderDate,OrderTime,orderTimeoutDate,OpenID,LimitPay,OrderItems";
					ls_url = "https://pay.abchina.com/ebus/trustpay/ReceiveMerchantTrxReqServlet";
					break;
				case "query":
				case "refresh":
					// query and refresh send a Query transaction, replacing any TrxType set by the
					// prefix switch.
					js["TrxType"] = "Query";
					ls_req = "PayTypeID,OrderNo,QueryDetail";
					ls_url = "https://pay.abchina.com/ebus/trustpay/ReceiveMerchantTrxReqServlet";
					break;
				default:
					throw new Exception("暂不支持的操作!");
			}

			g.xdic rs_Order = new g.xdic();
			rs_Order["PayTypeID"] = js["PayTypeID"];
			// busdate supplies both OrderDate (yyyy-MM-dd) and OrderTime (HH:mm:ss); it is also
			// used later for the two-minute wait limit.
			rs_Order["OrderDate"] = js.GetDateTime("busdate").ToString("yyyy-MM-dd");
			rs_Order["OrderTime"] = js.GetDateTime("busdate").ToString("HH:mm:ss");
            rs_Order["ExpiredDate"] = 120;
            rs_Order["CurrencyCode"] = "156";
            
           
			// The order number sent is the third and fourth characters of organ followed by the
			// local order number: organ "0312" with order "1234567890" gives "121234567890". An
			// organ shorter than 4 characters adds nothing.
			rs_Order["OrderNo"] = (ls_organ.Length >= 4 ? ls_organ.Substring(2,2) : string.Empty)+ls_out_id;
			rs_Order["OrderAmount"] = js["cur_pay"];
			rs_Order["AccountNo"] = js["ScanPayNo"];
			rs_Order["InstallmentMark"] = "0";
			rs_Order["OrderDesc"] = ls_subject;
            rs_Order["TerminalNo"] = TerminalNo;
			// Only query, not refresh, switches PayTypeID to ImmediatePay and asks for no detail.
			if (ls_Func == "query")
			{
				rs_Order["PayTypeID"] = "ImmediatePay";
				rs_Order["QueryDetail"] = "0";
			}
			// Each sale item is rewritten in place into ProductID, ProductName, UnitPrice and Qty,
			// and its source keys are removed, so the items inside the caller's js change too.
			// Null entries are skipped.
			if(js.ContainsKey("salesitems"))
			{
				object[] items = js["salesitems"] as object[];
				foreach (g.xdic item in items)
				{
					if (item == null) continue;
					//ProductID,ProductName,UnitPrice,Qty
					item["ProductID"]= item.GetString("barcode");
					item["ProductName"]= item.GetString("name");
					item["UnitPrice"]= item.GetDecimal("sum_sell");
					item["Qty"]= item.GetDecimal("amount");
					item.Remove("barcode");
					item.Remove("code");                    
					item.Remove("name");             
					item.Remove("amount");           
					item.Remove("sum_sell");
				}
				rs_Order["OrderItems"]   = items;
			}

			// Fixed transaction settings; TrxType and PaymentType come from js as set by the
			// prefix switch or the query branch.
			rs_income["TrxType"] = js["TrxType"];
			rs_income["PaymentType"] = js["PaymentType"];
			rs_income["PaymentLinkType"] = "1";
			rs_income["ReceiveAccount"] = "";
			rs_income["ReceiveAccName"] = "";
			rs_income["NotifyType"] = "0";
			rs_income["ResultNotifyURL"] = "http://127.0.0.1/Merchant/MerchantResult.aspx";
			rs_income["MerchantRemarks"] = "";
			rs_income["IsBreakAccount"] = "0";
			rs_income["SplitAccTemplate"] = "";
			rs_income["LimitPay"] = "";
			rs_income["CommodityType"] = "0201";
			rs_income["MerModelFlag"] = "0";
			rs_income["SubMerchantID"] = "";
			// createandpay nests the order under Order, while query copies the order fields flat
			// into the request, keeping any key already in rs_income.
			if (ls_Func == "createandpay")
			{			     
				rs_income["Order"] = rs_Order;
			}
			else if (ls_Func == "query")
			{
				foreach (KeyValuePair<string, object> rs_item in rs_Order)
				{
					if (rs_income.ContainsKey(rs_item.Key)) continue;
					rs_income[rs_item.Key] = rs_item.Value;
				}
			}

			// Envelope holds the version and format, the merchant block and the transaction
			// request.
			rs_account["Version"]   = "V3.0.0";
			rs_account["Format"]  = "JSON";
            rs_account["Merchant"] = new g.xdic("ECMerchantType", "EBUS", "MerchantID", this.MerchantID);
			rs_account["TrxRequest"] = rs_income;
			ls_req = g.xjson.to_string(rs_account);
			// The signature covers exactly the JSON text in ls_req. js_item then serializes the
			// same rs_account again, so rs_account must not change between the two serializations.
			ls_sign = GenerateSign(ls_req, this.AppSecret, "", this.MerchantCertPassword);
			g.xdic js_item = new g.xdic();
			js_item["Message"] = rs_account;
			js_item["Signature-Algorithm"] = "SHA1withRSA";
			js_item["Signature"] = ls_sign;
			string ls_data = g.xjson.to_string(js_item);
                
			g.xdic js_account = null;
			bool lb_closed = false;

			try
			{
				// Builds the log path ResultFiles\<day>\<order>_<ticks>.txt; errors here are
				// swallowed so they do not stop the payment call.
				RequestDate = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
				if (!Directory.Exists(RequestDate)) Directory.CreateDirectory(RequestDate);
				RequestDate = RequestDate + ls_out_id + "_" + DateTime.Now.Ticks.ToString() + ".txt";
			}
			catch
			{
			}
			try
			{
				ls_at = n_httpobject.GetWebMethodResult(ls_url, ls_method, null, ls_data, "", "application/json", 1, Encoding.Default);
				// Restores SaleMoney in js to the value read at the start.
				ForestJson.SetItem(js, "SaleMoney", ls_fee);
				// Replies shorter than 10 characters count as no reply; this exception passes
				// through the catch below and is rethrown after logging.
				if (ls_at == null || ls_at.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");

				js_set = g.xjson.to_object(ls_at) as g.xdic;
				// The outer Message node holds ReturnCode, which is mapped first. 0000 marks a
				// createandpay as paid (Status 03), AP6705 closes the order and skips the later
				// Status mapping, 2307 becomes Status 99, and anything else is treated as waiting.
				js_account = g.xdic_ext.query(js_set, "MSG.Message") as g.xdic;
				ReponseDate = js_account.GetString("ReturnCode");
				switch (ReponseDate)
				{
                    case "0000":
                        js_account["Status"] = ls_Func == "createandpay" ? "03" : "";
                        break;
                    case "AP6705":
                        lb_closed = true;
                        ReponseDate = "ORDER_FAIL";
                        js_account["code"] = "ORDER_FAIL";
                        js_account["order_status"] = "ORDER_FAIL";
                        js_account["trade_status"] = "TRADE_CLOSED";
                        break;
                    case "2307":
                        js_account["Status"] = "99";
                        break;
                    default:
                        ReponseDate = "WAIT";
                        js_account["order_status"] = "TRADE_SUCCESS";
                        js_account["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                }
                // When a TrxResponse node exists it replaces js_account, so a Status set in the
                // switch above only survives when that node is absent.
                if (!lb_closed)
                {
                    g.xdic rs = g.xdic_ext.query(js_set, "MSG.Message.TrxResponse") as g.xdic;
                    if (rs != null)
                    {
                        js_account = rs;
                        js_account["status"] = js_account["ReturnCode"];
                        js_account["return_msg"] = js_account["ErrorMessage"];
                        Signature = rs.GetString("Order");
                        // Order holds base64-encoded JSON. Values of 10 characters or fewer are
                        // treated as empty, and a decoded order replaces js_account again, keeping
                        // only ErrorMessage from the response as return_msg.
                        Signature = (Signature.Length <= 10 ? string.Empty : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Signature)));
                        if (Signature.Length > 10)
                        {
                            js_account = g.xjson.to_object(Signature) as g.xdic;
                            js_account["return_msg"] = rs["ErrorMessage"];
                            // The decoded order is appended to the logged response.
                            ls_at += "\r\n\r\nOrder:\r\n" + Signature;
                        }
                    }
                }
			}
			catch (Exception err)
			{
				ls_at = err.Message + "\r\n\r\n"+err.StackTrace;
				// Only a name-resolution failure during createandpay becomes a result (Status 99,
				// later mapped to FAIL). Every other exception is rethrown after the finally block
				// writes the log.
				if (ls_Func == "createandpay" && (err.Message.StartsWith("未能解析此远程名称:") || err.Message.StartsWith("The remote name could not be resolve")))
				{
					js_account = new g.xdic();
					js_account["Status"] = "99";
					js_account["code"] = "DNS Error!";
					js_account["err_msg"] = err.Message.Replace("'","");
				}
				else
					throw err;
			}
			finally
			{
				// The log holds the URL, the caller's js after normalization, the signed request
				// text, and the raw reply or error text.
				File.WriteAllText(RequestDate, ls_url + "\r\n\r\n" +g.xjson.to_string(js) + "\r\n\r\n" +ls_req + "\r\n\r\n" +ls_at, Encoding.Default);
			}
            // Second mapping, on the Status of the order or response; skipped when AP6705 already
            // closed the order.
            if (!lb_closed)
            {
                switch (js_account.GetString("Status"))
                {
                    case "AP6403":
                    case "01": //等待支付。
                    case "02": //等待支付。
                        // A payment still waiting more than two minutes after busdate is treated
                        // as cancelled: busdate 10:00 checked at 10:03 jumps to case 05.
                        if (js.GetDateTime("busdate") < DateTime.Now.AddMinutes(-2))
                        {
                            js_account["return_msg"] = "交易失败,支付超时!";
                            goto case "05";
                        }
                        ReponseDate = "WAIT";
                        js_account["order_status"]= "TRADE_SUCCESS";
                        js_account["trade_status"]= "WAIT_BUYER_PAY";
                        break;
                    case "AP6705":
                    case "2307":
                    case "99":
                    case "AP6404":
                        ReponseDate = "FAIL";
                        js_account["code"]= "FAIL";
                        js_account["order_status"]= "FAIL";
                        // The later order_status assignment wins, so a failed order ends with
                        // ORDER_FAIL.
                        js_account["order_status"]= "ORDER_FAIL";
                        js_account["trade_status"]= "ORDER_FAIL";
                        js_account["result_message"]= "订单支付失败";
                        break;
                    case "03": //交易成功                    
                        ReponseDate = "OK";
                        js_account["code"]= "SUCCESS";
                        // Success is reported to callers as Status 00 rather than the gateway's
                        // 03.
                        js_account["Status"] = "00";
                        js_account["order_status"]= "SUCCESS";
                        js_account["trade_status"]= "TRADE_SUCCESS";
                        break;
                    case "05": //已撤销      
                        ReponseDate = "FAIL";
                        js_account["code"]= "FAIL";
                        js_account["order_status"]= "FAIL";
                        js_account["order_status"]= (ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL");
                        js_account["trade_status"]= "TRADE_CLOSED";
                        js_set["result_message"]= "订单已撤销";
                        break;
                    case "04":
                    case "07":
                    case "00":
                    // Unknown statuses, including an empty one, are reported as still waiting.
                    default:
                        ReponseDate = "WAIT";
                        js_account["order_status"]= "TRADE_SUCCESS";
                        js_account["trade_status"]= "WAIT_BUYER_PAY";
                        break;
                }
            }
			// Amounts in the result come from the request (ls_fee), not from the gateway reply.
			js_account["SaleMoney"] = ls_fee;
			js_account["total_amount"] = ls_fee;
			js_account["retcode"]       = ReponseDate;
			// return_msg from the reply becomes Message and sub_msg; retcode is OK, FAIL, WAIT or
			// ORDER_FAIL as chosen above.
			ls_scene = js_account.GetString("return_msg");
			js_account["Message"] = ls_scene;
			js_account["sub_msg"] = ls_scene;
			js_account["PayMent"] = ls_payment;
			if (ls_Func == "cancel")
			{
				if (ReponseDate == "OK")
				{
					js_account["Status"] = "09";
					js_account["Message"] = "订单已取消!";
				}
			}
			return js_account;
		}
        /// <summary>
        /// Signs the UTF-8 bytes of ls_data with SHA1 RSA and returns the signature as base64;
        /// as_keepword is the certificate password. The key is loaded once and cached in
        /// privateKey1, so later changes to pfxFile or the password have no effect on this
        /// instance.
        /// </summary>
        public override string GenerateSign(string ls_data, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {

            string filePath=string.Empty;
            if (this.privateKey1 == null)
            {
                if (this.pfxFile.Length > 100)
                {
                    this.privateKey1 = DecodePemPrivateKey(this.pfxFile);
                }
                else
                {
                    filePath = NoName.ApplicationPath + "\\Certificate\\" + this.pfxFile;
                    {
                        // Exportable allows the private parameters to be exported; they are copied
                        // into a fresh RSACryptoServiceProvider that then does the signing.
                        System.Security.Cryptography.X509Certificates.X509Certificate2 cer = new System.Security.Cryptography.X509Certificates.X509Certificate2(filePath, as_keepword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable);
                        RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)cer.PrivateKey;
                        this.privateKey1 = new RSACryptoServiceProvider();
                        this.privateKey1.ImportParameters(privateKey.ExportParameters(true));
                    }
                }
            }
            byte[] content = Encoding.UTF8.GetBytes(ls_data);
            byte[] signContent = privateKey1.SignData(content, "SHA1");
            string signContentBase64 = Convert.ToBase64String(signContent);
            return signContentBase64;
        }

        /// <summary>
        /// Cached signing key, set on the first GenerateSign call.
        /// </summary>
        private System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;

        /// <summary>
        /// Runs a status query through OnlinePay with billid as the order number. Func stays
        /// return_query when given and is otherwise set to query.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var js_result = OnlinePay(js);
            return js_result;
        }

        /// <summary>
        /// Routes a cancel through OnlinePay with Func and PayType set to cancel and billid as the
        /// order number.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var js_result = OnlinePay(js);
            return js_result;
        }


        /// <summary>
        /// Builds error text in the form "FAIL\nStatus:01,Message:&lt;exception message&gt;".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string json = string.Empty;
            json = "FAIL\n";
            json += "Status:01,Message:" + ex.Message;
            return json;
        }


        /// <summary>
        /// Hands the input to the base DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
		{
			return DllExecuteOnlinePay(ls_input);
		}
	}

	#endregion

    #region class n_onlinepay_bjjl

    /// <summary>
    /// Channel that posts a flat JSON request signed with MD5, for pay (C), cancel or close (D),
    /// return (R) and query or refresh (G).
    /// </summary>
    public class n_onlinepay_bjjl : n_onlinepay
    {
        /// <summary>
        /// Merchant and terminal numbers, used only when sys_config is null.
        /// </summary>
        internal string mid { get; set; }
        internal string tid { get; set; }
        /// <summary>
        /// Secret appended to the JSON before hashing; used only when sys_config is null.
        /// </summary>
        internal string AppSecret { get; set; }        
        /// <summary>
        /// Base address; the pay path is appended to it.
        /// </summary>
        internal string url { get; set; }

        public n_onlinepay_bjjl()
        {
            this.InterFaceType = "北京嘉利";
        }

        /// <summary>
        /// Normalizes js like the other channel and builds a flat request with pay type and
        /// transaction type codes. It removes empty fields, signs and posts the request, then maps
        /// respCode 00 to success and anything else to ORDER_FAIL.
        /// </summary>
        public override object OnlinePay(g.xdic js)
        {
            string ls_api = string.Empty;
            string ls_sign = string.Empty;
            string ls_sig = string.Empty;
            string ls_at = string.Empty;
            string ls_url = string.Empty;
            string ls_method = "POST";
            string ls_req = string.Empty;
            string ls_subject = string.Empty;
            string ls_out_id = string.Empty;
            string ls_trade_no = string.Empty;
            string ls_total = string.Empty;
            string ls_num = string.Empty;
            string ls_fee = string.Empty;
            string ls_scene = string.Empty;
            string ls_auth = string.Empty;
            string ls_operation = string.Empty;
            string ls_PayMent = string.Empty;
            string ls_code = string.Empty;
            string ls_message = string.Empty;
            string ls_payment = ForestJson.GetItem(js, "payment");
            string ls_Func = string.Empty;
            double li_pay = 0;
            string ls_scene2 = string.Empty;
            string ls_scene3 = string.Empty;
            string ls_scene4 = string.Empty;
            string ls_scene55 = string.Empty;
            string ls_scene66 = string.Empty;
            string ls_scene7 = string.Empty;
            string ls_scene71 = string.Empty;
            string ls_scene8 = string.Empty;
            string ls_scene9 = string.Empty;
            string ls_scene10 = string.Empty;
            string ls_scene11 = string.Empty;
            string ls_scene12 = string.Empty;
            string ls_organ = string.Empty;
            string ls_temppath = string.Empty;
            string plUrl = string.Empty;


            g.xdic rs = new g.xdic();
            g.xdic rs_account = new g.xdic();
            g.xdic js_set = new g.xdic();
            string pfxFile = string.Empty;
            string RequestDate = string.Empty;
            string ReponseDate = string.Empty;
            string Signature = string.Empty;
            DateTime li_time = DateTime.Now;
            // ls_subject is always empty here, so the subject comes from the WeiXin/subject option
            // or the fixed text.
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_fee = ForestJson.GetItem(js, "SaleMoney");
            if (ls_fee == string.Empty || !base_function.IsNumber(ls_fee)) ls_fee = ForestJson.GetItem(js, "sum_pay");
            ls_out_id = ForestJson.GetItem(js, "order_sn");
            if (ls_out_id.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_out_id == string.Empty)
            {
                ls_out_id = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_id;

            }
            ls_Func = ForestJson.GetItem(js, "Func");
            if (ls_Func == string.Empty) ls_Func = ForestJson.GetItem(js, "PayType");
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
            if (ls_out_id.Length < 10 && ls_Func == "createandpay")
            {
                ls_out_id = DateTime.Now.Ticks.ToString();
                ls_temppath = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_id.Length);
                ls_out_id = ls_temppath + ls_out_id;
                ForestJson.SetItem(js, "order_sn", ls_out_id);
            }
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);

            }
            if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            ls_temppath = ForestJson.GetItem(js, "ScanPayNo");

            if (ls_temppath != string.Empty)
            {
                // Prefixes 28, 10 to 15, 62 and 01 each set payType, while "xx" only sets pay_type
                // in js. Any other prefix leaves payType unset, and the empty-field pass below
                // drops it.
                switch (ls_temppath.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        rs_account["payType"] = "ZFBA";
                        break;
                    case "10"://--10 11 12 13 14 15微信
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微信";
                        rs_account["payType"] = "WEIX";
                        break;
                    case "62":
                        ls_payment = "银联云闪付";
                        rs_account["payType"] = "UPAY";
                        break;
                    case "01":
                        ls_payment = "数币";
                        rs_account["payType"] = "DCEP";
                        break;
                    case "xx":
                        ls_payment = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Func selects tranType; an unknown Func leaves it unset and the request is still
            // sent.
            switch (ls_Func)
            {
                case "createandpay":
                    ls_total = ForestJson.GetItem(js, "cur_pay");
                    if (ls_total == string.Empty || !base_function.IsNumber(ls_total))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    li_pay = double.Parse(ls_total);
                    if (li_pay <= 0) throw new Exception("收银金额错误！");
                    rs_account["tranType"] = "C";
                    break;
                case "cancel":
                case "close":
                    rs_account["tranType"] = "D";
                    break;
                case "return":
                    rs_account["tranType"] = "R";
                    break;
                case "query":
                case "refresh":
                    rs_account["tranType"] = "G";
                    break;
                default:
                    break;
            }
            // Credentials come from the instance properties when sys_config is null, otherwise
            // from the PartnerID, agentID, SecretKey and Parm entries of sys_config.
            if (sys_config == null)
            {
                js_set["mid"] = this.mid;
                js_set["tid"] = this.tid;
                pfxFile = this.AppSecret;
                ls_url = this.url + "/comlink-interface-boc/comlink/pay";
            }
            else
            {
                js_set["mid"] = sys_config.GetString("PartnerID");
                js_set["tid"] = sys_config.GetString("agentID");
                pfxFile = sys_config.GetString("SecretKey");
                ls_url = sys_config.GetString("Parm") + "/comlink-interface-boc/comlink/pay";
            }
            // Keeps the cur_pay text to report as SaleMoney and total_amount in the result.
            plUrl = js.GetString("cur_pay");
            rs_account["posNo"] = js["posid"];
            rs_account["posNo"] = js_set["posNo"];
            // Amount in cents; the int cast drops any fraction, so cur_pay 12.345 gives 1234.
            rs_account["txnAmt"] = ((int)(js.GetDecimal("cur_pay") * 100)).ToString();//交易金额
            rs_account["sysTrace"] = "";//终端流水
            rs_account["orgSysTrace"] = "";//原交易终端流水号
            rs_account["orgTxnTime"] = "";//原交易日期
            rs_account["scanCode"] = js["ScanPayNo"];//付款码
            rs_account["tradeNo"] = "";//支付平台订单号
            rs_account["retUrl"] = "";//后台通知地址
            rs_account["mid"] = js_set["mid"];//商户号
            rs_account["merName"] = "";//商户名称
            rs_account["tid"] = js_set["tid"];//终端号
            rs_account["merTradeNo"] = ls_out_id;//商户订单号
            rs_account["discountAmt"] = "0";//优惠金额

            // Keys are copied to a list first because removing from the dictionary while
            // enumerating it would throw. Null or empty fields are removed, so they are neither
            // sent nor signed.
            List<string> keyList = System.Linq.Enumerable.ToList(rs_account.Keys);
            foreach (string item in keyList)
            {
                if (rs_account[item] == null || rs_account.GetString(item) == string.Empty) rs_account.Remove(item);
            }
            // The signature goes into rs, which is passed to GetWebMethodResult apart from the
            // JSON body. The body below is serialized from the same rs_account that was signed.
            ls_req = GenerateSign(rs_account, pfxFile);
            rs["sign"] = ls_req;
            g.xdic js_account = null;

            try
            {
                RequestDate = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(RequestDate)) Directory.CreateDirectory(RequestDate);
                RequestDate = RequestDate + ls_out_id + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                li_time = DateTime.Now;
                ls_at = g.xjson.to_string(rs_account);
                ls_scene = n_httpobject.GetWebMethodResult(ls_url, "POST", null, ls_at, rs, "application/json");
                // Tabs and line breaks are stripped from the reply before it is logged and parsed.
                ls_scene = ls_scene.Replace("\t", "").Replace("\r\n", "").Replace("\n", "");
            }
            catch (Exception err)
            {
                ls_scene = err.Message + "\r\n\r\n" + err.StackTrace + "\r\n\r\n" + err.InnerException?.ToString();
                // A name-resolution failure during createandpay yields a result with no respCode,
                // which the mapping below turns into ORDER_FAIL. Other exceptions are rethrown
                // after the log is written.
                if (ls_Func == "createandpay" && (err.Message.StartsWith("未能解析此远程名称") || err.Message.StartsWith("The remote name could not be resolve")))
                {
                    js_account = new g.xdic();
                    js_account["code"] = "DNS Error!";
                    js_account["err_msg"] = "订单创建失败:" + err.Message.Replace("'", "");
                    js_account["sub_msg"] = "订单创建失败:" + err.Message.Replace("'", "");
                    rs_account["respCode"] = "FFFFFF";
                }
                else
                    throw err;
            }
            finally
            {
                try
                {
                    // Logs the request, timings and reply; a failing write is ignored.
                    File.WriteAllText(RequestDate, ls_url + "\r\n\r\n" + g.xjson.to_string(js) + "\r\n\r\n请求数据:\r\n" + g.xjson.to_string(rs_account) + "\r\n\r\nStart:" + li_time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + ls_at + "\r\n\r\n" + ls_scene + "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
                }
                catch
                {

                }
            }
            // The reply is parsed only when the DNS branch did not already build a result;
            // SaleMoney in js is restored first.
            if (js_account == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_fee);
                if (ls_scene == null || ls_scene.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                js_account = g.xjson.to_object(ls_scene) as g.xdic;
            }

            // Status starts as 01 and becomes 00 only for respCode 00; a successful cancel or
            // close later changes it to 09.
            js_account["Status"] = "01";
            ReponseDate = js_account.GetString("respCode");
            //按照返回代码判断订单状态
            switch (ReponseDate)
            {
                case "00": //交易成功
                    ReponseDate = "OK";
                    js_account["code"] = "SUCCESS";
                    js_account["Status"] = "00";
                    js_account["order_status"] = "SUCCESS";
                    js_account["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:// 返回异常              
                    ReponseDate = "ORDER_FAIL";
                    js_account["code"] = "ORDER_FAIL";
                    js_account["order_status"] = "ORDER_FAIL";
                    js_account["trade_status"] = "ORDER_FAIL";
                    break;
            }
            js_account["retcode"] = ReponseDate;
            ls_message = js_account.GetString("respMsg");
            js_account["Message"] = ls_message;
            js_account["sub_msg"] = ls_message;
            js_account["PayMent"] = ls_payment;
            // Both amounts take the cur_pay text saved before the request.
            js_account["SaleMoney"] = js_account["total_amount"] = plUrl;
            if (ls_Func == "cancel" || ls_Func == "close")
            {
                if (ReponseDate == "OK")
                {
                    js_account["Status"] = "09";
                    js_account["Message"] = "订单已取消!";
                }
            }
            return js_account;
        }

        /// <summary>
        /// Returns the MD5 of the request JSON, an ampersand and the secret: for {"a":"1"} and
        /// secret S the hashed text is {"a":"1"}&amp;S. It removes sign from rq first, so the
        /// signature never covers itself, and rq is changed for the caller.
        /// </summary>
        public string GenerateSign(g.xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string data = string.Empty;
            StringBuilder signString = new StringBuilder();
            string paramsJson = string.Empty;
            rq.Remove("sign");
            data = g.xjson.to_string(rq) + "&" + pfxFile;
            string sign = g.xapi.md5(data);
            return sign;
        }

        /// <summary>
        /// Routes a cancel through OnlinePay, which sends tranType D with billid as the order
        /// number.
        /// </summary>
        public override object OnlinePayCancel(g.xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var js_result = OnlinePay(js);
            return js_result;
        }

        /// <summary>
        /// Hands the input to the base DllExecuteOnlinePay.
        /// </summary>
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }
    }

    #endregion
}
