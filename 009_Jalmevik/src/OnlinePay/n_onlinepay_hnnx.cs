/*
 * Sends scan-to-pay, status-query, refund and cancel requests for one bank payment channel and
 * maps each reply onto the common result keys used by the other n_onlinepay providers. OnlinePay
 * does all the work: it fills in missing fields in the js dictionary, picks a transaction code and
 * field list from Func, and signs the sorted key=value string with SHA256 and the RSA key from the
 * certificate. It then posts the JSON payload and hex signature, writes a log file, and translates
 * the reply codes. GetOnlinePayResult and OnlinePayCancel only set Func, PayType and order_sn and
 * call OnlinePay. GenerateSign keeps the private key loaded on its first call in privateKey1 for
 * the rest of the instance's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Jalmevik.OnlinePay
{
	public class n_onlinepay_hnnx : n_onlinepay
	{
		/// <summary>
		/// 商户代码
		/// </summary>
		internal string appCode { get; set; }
		/// <summary>
		/// 分行号
		/// </summary>
		internal string branchId { get;set; }
		/// <summary>
		/// 证书文件路径
		/// </summary>
		internal string PfxFile { get; set; }
		/// <summary>
		/// AppSecret
		/// </summary>
		internal string AppSecret { get; set; }
		/// <summary>
		/// 证书密码
		/// </summary>
		internal string Password { get; set; }
		/// <summary>
		/// 商户号
		/// </summary>
		internal string MchtNo { get; set; }

		/// <summary>
		/// 二级商户编码
		/// </summary>
		internal string SubMerchantId { get; set; }

		/// <summary>
		/// 地区信息，高级商户参数运行时请修改为正确的地区信息，标准商户可以不填
		/// </summary>
		internal string AreaInfo { get; set; }

		/// <summary>
		/// 商品信息
		/// </summary>
		public string Subject { get; set; }

		/// <summary>
		/// Private key cached by GenerateSign after its first call; later calls reuse it whatever
		/// certificate path or password they pass.
		/// </summary>
		private RSACryptoServiceProvider privateKey1 = null;

		/// <summary>
		/// Sets the interface label that identifies this provider.
		/// </summary>
		public n_onlinepay_hnnx( )
		{
			InterFaceType = "河南农信";
		}

		/// <summary>
		/// 在线支付扫描
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
		public override object OnlinePay( xdic js )
		{
			string ls_data = string.Empty;
			String ls_result = string.Empty;
			string body = string.Empty , tx_name = string.Empty , method = "POST";
			String Result = string.Empty;
			string ls_sign = string.Empty;
			string ls_func = string.Empty;
			string ls_organ = string.Empty;
			string ls_attach = string.Empty;
			string ls_scanpayno = string.Empty;
			string ls_curpay = string.Empty;
			string ls_dirpath;
			double ld_total = 0;

			xdic postdata = new xdic();

			string ls_auth = string.Empty;
			string ls_payment = ForestJson.GetItem( js , "payment" );
			string pfxPath = string.Empty;

			// The order title falls back from Subject to Options section WeiXin key subject, then
			// to a fixed default text; it is also used as OrderTitle.
			body = ( Subject == null ? string.Empty : Subject );
			if( body == string.Empty && Options != null )
				body = Options.GetString( "WeiXin" , "subject" );

			if( body == string.Empty )
				body = "微信支付付款";

			// The certificate path is relative to the application folder with forward slashes
			// turned into backslashes; if no file is there, the fixed file PfxFile\hnnx.pfx is
			// tried.
			pfxPath = NoName.ApplicationPath + "\\" + PfxFile.Replace("/","\\");
			if( !System.IO.File.Exists( pfxPath ))
				pfxPath = NoName.ApplicationPath + "\\PfxFile\\hnnx.pfx";

			ForestJson.SetItem( js, "subject", body );

			//随机字符串
			ForestJson.SetItem( js , "nonce_str" , (base_function.GenerateGUID().Replace("-","")+System.DateTime.Now.Ticks.ToString()).Substring( 0 , 32 ));

			string ls_sum_pay;

			// The amount returned to the caller as SaleMoney and total_amount is SaleMoney when
			// numeric, otherwise sum_pay.
			ls_sum_pay = ForestJson.GetItem( js , "SaleMoney" );
			
			if( ls_sum_pay == string.Empty || !base_function.IsNumber( ls_sum_pay ))
				ls_sum_pay = ForestJson.GetItem( js , "sum_pay" );

			// The merchant serial number is limited to 20 characters, so a longer order_sn stops
			// here before any fallback or generation.
			ls_attach = ForestJson.GetItem( js , "order_sn" );
			if( ls_attach.Length > 20 )
				throw new Exception( "订单号长度超长!" );

			if( ls_attach == string.Empty )
			{
				ls_attach = ForestJson.GetItem( js , "billid" );
				js[ "order_sn" ] = ls_attach;
			}

			ls_func = ForestJson.GetItem( js , "Func" );
			if( ls_func == string.Empty )
				ls_func = ForestJson.GetItem( js , "PayType" );


			// When cur_pay is empty it is taken from the first non-empty of total_fee, SaleMoney,
			// pay_total and Total.
			if( ForestJson.GetItem( js , "cur_pay" ) == string.Empty  )
			{
				js[ "cur_pay" ] = js[ "total_fee" ];
				if( ForestJson.GetItem( js , "cur_pay" ) == string.Empty )
				{
					js[ "cur_pay" ] = js[ "SaleMoney" ];
				}
				if( ForestJson.GetItem( js , "cur_pay" ) == string.Empty )
				{
					js[ "cur_pay" ] = js[ "pay_total" ];
				}
				if( ForestJson.GetItem( js , "cur_pay" ) == string.Empty )
				{
					js[ "cur_pay" ] = js[ "Total" ];
				}
			}

			// Except for queries, an order number shorter than 10 characters, including an empty
			// one, is replaced by this generated number and written back to order_sn.
			if( ls_attach.Length < 10 && ls_func != "query" && ls_func != "refresh" && ls_func != "return_query" )
			{
				ls_attach = System.DateTime.Now.Ticks.ToString();
				// The order number is padded to 20 characters with the leading digits of the
				// current timestamp; with an 18-digit tick count, 20 - 18 = 2 timestamp characters
				// are put in front.
				ls_organ = System.DateTime.Now.ToString( "yyyyMMddHHmmssfff" ).Substring( 0 , 20 - ls_attach.Length );
				ls_attach = ls_organ + ls_attach;
				ForestJson.SetItem( js , "order_sn" , ls_attach );
			}

			// ls_auth keeps the caller's own organ value, which may be empty; it later serves as
			// the deviceId fallback. organ itself falls back to Options Main/Organ and then to
			// "0000".
			ls_auth = ForestJson.GetItem( js , "organ");
			
			if( ls_auth == string.Empty ) 
			{
				ForestJson.SetItem( js , "organ" , Options.GetString( "Main" , "Organ" ));
			}
			if( ForestJson.GetItem( js , "organ") == string.Empty ) ForestJson.SetItem( js , "organ" , "0000" );

			ls_scanpayno = ForestJson.GetItem( js , "ScanPayNo" );
			if( ls_scanpayno != string.Empty )
			{
				// The first two characters of the scanned code choose the payment name and, for
				// some prefixes, pay_type; ScanPayNo must have at least two characters here.
				// Unknown prefixes keep the payment value passed in.
				switch( ls_scanpayno.Substring(0,2))
				{
					case "28":
						ls_payment = "支付宝";
						js[ "pay_type" ] = "2";
						break;
					case "13":
						ls_payment = "微信";
						js[ "pay_type" ] = "1";
						break;
					case "51":
						ls_payment = "翼支付";
						break;
					case "01":
						ls_payment = "数币";
						break;
					case "xx":
						ls_payment = "百度";
						js[ "pay_type" ] = "3";
						break;
				}
			}

            // Merchant number, app code, sub-merchant id and the certificate file must all be
            // present; each missing one stops with a ServerWarningException before anything is
            // sent.
            if (MchtNo == null || MchtNo == string.Empty )
                throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
            if (appCode == null || appCode == string.Empty)
                throw new ServerWarningException("未能获取appCode，不能完成支付！");

            if (MchtNo == null || MchtNo == string.Empty )
                throw new ServerWarningException("未能获取MchtNo，不能完成支付！");
            if (SubMerchantId == null || SubMerchantId == string.Empty)
                throw new ServerWarningException("未能获取SubMerchantId，不能完成支付！");

            if ( !System.IO.File.Exists(pfxPath))
                throw new ServerWarningException("未能获取到证书文件,不能完成支付!");

			// Each Func selects the comma list of payload fields allowed into the request and the
			// transaction code. Any other Func, such as cancel or return_query, leaves both empty,
			// so only header fields pass the filter below and transCode is empty.
			switch( ls_func )
			{
				case "createandpay":
					ls_curpay = ForestJson.GetItem( js , "cur_pay" );
					if( ls_curpay == string.Empty || !base_function.IsNumber( ls_curpay ))
						throw new Exception( "微支付不允许空刷！" );

					// Only createandpay sets ld_total, so TransAmt is 0 for every other function.
					ld_total = Double.Parse( ls_curpay );
					if( ld_total <= 0 )
						throw new Exception( "收银金额错误！" );

					ls_curpay = ForestJson.GetItem( js , "cur_pay" );
					if( base_function.IsNumber( ls_curpay ))
						js[ "Total" ] = ls_curpay;

					ls_result = "MerNbr,MerSeqNbr,TransAmt,MerTransDateTime,QrCodeInfo,ChannelNbr,CurrencyCd,AreaInfo,SubMerchantId,OperatorId,OrderTitle,MerUrl";
					
					tx_name = "hnnx.trade.sandbox.upp.coretoall";
					break;
				case "query":
				case "refresh":
					ls_result = "MerSeqNbr,MerNbr";
					tx_name = "hnnx.trade.sandbox.upp.qryQrOrderStatus";
					break;
				case "return":
					ls_result = "MerSeqNbr,OrderNbr,MerTransDateTime,OrigMerSeqNbr,OrigMerDate,OrigSubMerSeqNo,OrigSubMerDate,OrigTransAmt,SubMerchantId,SubMerSeqNo,SubMerDateTime,SubTransAmt,RefundReason,MerUrl";
					tx_name = "hnnx.trade.sandbox.upp.returntrans";
					break;
			}

			try
			{
				// Sales items are renamed in place to goods fields, with unit price =
				// round(sum_sell / amount, 2), for example 10.00 / 3 = 3.33. An item with zero
				// amount or a non-dictionary entry throws, and the empty catch ends the rewrite at
				// that item.
				if( js[ "salesitems" ] != null && js[ "salesitems" ] is object[] )
				{
					object[] aarray;
					aarray = js[ "salesitems" ] as object[];
					foreach( object o1 in aarray )
					{
						xdic d1;
						d1 = o1 as xdic;
						d1[ "goodsNo" ] = d1[ "code" ];
						d1[ "goodsName" ] = ( d1.GetString( "name" ) == string.Empty ? "无名" : d1.GetString( "name" ).Replace( "\"" , "#" ).Replace( "&" , "" ).Replace( "=" , "" ));
						d1[ "goodsNum" ] = d1[ "amount" ];
						d1[ "goodsPrice" ] = Math.Round( d1.GetDecimal( "sum_sell" )/ d1.GetDecimal( "amount" ) , 2 );
						
						d1.Remove( "barcode" );
						d1.Remove( "name" );
						d1.Remove( "amount" );
						d1.Remove( "sum_sell" );
						d1.Remove( "code" );
					}
				
				}

			}catch
			{}
			
			xdic header = new xdic();
			//接口版本
			
			header[ "appCode" ] = appCode;
			header[ "version" ] = "1.0";
			// The sequence id is "03", the date as yyMMdd, the time as HHmmss and the current tick
			// count.
			header[ "sequenceId" ] = "03" + System.DateTime.Now.ToString("yyMMdd") + System.DateTime.Now.ToString("HHmmss") + System.DateTime.Now.Ticks.ToString(); 
			header[ "timestamp" ] = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
			
			header["charset"] = "UTF-8";
			header[ "algorithm" ] = "SHA256withRSA";

			// The device id is the caller's posid; when posid is null, the organ value passed in
			// is used.
			header[ "deviceId" ] = js[ "posid" ]??ls_auth;
			header[ "channelId" ] = "45";
			header[ "transCode" ] = tx_name;
			header[ "branchId" ] = branchId;
 
			xdic datas = new xdic();

			Console.WriteLine( global::g.xjson.stringify( header ));

			//组装字段
			ls_result = ls_result + "," + String.Join( "," , header.Keys );
			
			
			// Every refund-related key is first created empty so that it exists in datas; the
			// filter below drops any key not named in the selected field list.
			datas[ "MerSeqNbr" ] = "";
			datas[ "OrderNbr" ] = "";
			datas[ "MerTransDateTime" ] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
			datas[ "OrigMerSeqNbr" ] = "";
			datas[ "OrigMerDate" ] = "";
			datas[ "OrigSubMerSeqNo" ] = "";
			datas[ "OrigSubMerDate" ] = "";
			datas[ "OrigTransAmt" ] = "";
			datas[ "SubMerchantId" ] = "";
			datas[ "SubMerSeqNo" ] = "";
			datas[ "SubMerDateTime" ] = "";
			datas[ "SubTransAmt" ] = "";
			datas[ "RefundReason" ] = "";
			datas[ "MerUrl" ] = "";

			datas[ "MerNbr" ] = MchtNo;
			datas[ "MerSeqNbr" ] = ls_attach;
			datas[ "TransAmt" ] = ld_total;
			datas[ "MerTransDateTime" ] = System.DateTime.Now.ToString("yyyyMMddHHmmss");
			datas["QrCodeInfo"] = ls_scanpayno;
			datas["ChannelNbr"] = "03";
			datas[ "CurrencyCd" ] = "CNY";
			datas["AreaInfo"] = AreaInfo; 
			datas["SubMerchantId"] = SubMerchantId;
			// A refund names the paid order (the POS passes its number as ScanPayNo), its day and the amount given back.
			datas[ "OrigMerSeqNbr" ] = ls_scanpayno;
			datas[ "OrigMerDate" ] = js.GetDateTime( "busdate" ).ToString( "yyyyMMdd" );
			datas[ "OrigTransAmt" ] = js[ "cur_pay" ];

			datas[ "OperatorId" ] = js[ "receid" ]??string.Empty;
			datas[ "OrderTitle" ] = body;
			datas[ "MerUrl" ] = "http";

			// Commas wrap the lowercased list so that matching is case-insensitive and covers
			// whole names only: key MerNbr becomes ",mernbr," and is found, while a key that is
			// only part of another name is not.
			ls_result = "," + ls_result.ToLower() + ",";
			var keys = datas.Keys.ToList();
			foreach( String ls_key in keys )
			{
				if( ls_result.IndexOf( "," + ls_key.ToLower() + "," ) < 0 )
					datas.Remove( ls_key );
			}

			//封装整个请求报文
			xdic body1 = new xdic();
			// The signed string covers header and filtered payload fields together but leaves out
			// transCode.
			ForestJson.Add( body1 , header );
			ForestJson.Add( body1 , datas );
			body1.Remove( "transCode" );
			var ls_keys = body1.Keys.ToList();

			//对key键值按字典升序排序
			ls_keys.Sort( ( s1 , s2 ) =>
			{
				return( String.Compare( s1 , s2 , StringComparison.Ordinal ));
			} );

			StringBuilder str = new StringBuilder ();//组装key=value&key=value

			foreach( String key in ls_keys )
			{
				var valueval = body1[ key ];

				// Null values, such as an unset AreaInfo, are left out of the signed string but
				// stay in datas.
				if( valueval == null )
					continue;
				if( ls_result.IndexOf( "," + key.ToLower() + "," ) < 0 )
				{
					continue;
				}

				switch( key )
				{
					case "goodsDetail":
						str.Append( key ).Append( '=' ).Append( n_httpobject.urlencode( global::g.xjson.to_string( postdata ))).Append( '&' );
						break;
					default:
						// Each value is URL-encoded, and any lowercase percent escape is
						// uppercased, so "%2f" becomes "%2F".
						str.Append( key ).Append( '=' ).Append( System.Text.RegularExpressions.Regex.Replace( n_httpobject.urlencode( valueval.ToString()) , "%[0-9a-f]{2}" , ( System.Text.RegularExpressions.Match m ) => ( m.Value.ToUpper()))).Append( '&' );
						break;
				}
			}

			// Header values such as version and charset are always present, so the string has at
			// least one trailing "&" to drop.
			str.Length--;
			ls_data = str.ToString();

			ls_sign = GenerateSign(ls_data, pfxPath, Password, "" );

			// The body carries only the filtered payload as JSON plus the hex signature; the
			// header dictionary goes to the request call separately.
			ls_data = "payload=" + n_httpobject.urlencode( global::g.xjson.to_string( datas )) + "&signature=" + n_httpobject.urlencode( ls_sign );

			// Each request is logged to a file under ResultFiles in a folder per day, named by
			// order number and tick count.
			ls_dirpath = NoName.ApplicationPath + "\\ResultFiles\\" + System.DateTime.Now.ToString( "yyyy-MM-dd" )+"\\";

			if( !System.IO.Directory.Exists( ls_dirpath ) )
				System.IO.Directory.CreateDirectory( ls_dirpath );

			xdic dic_result = null ;

			try
			{
				// body is reused to hold the service address, which is also written first in the
				// log file.
				body = "https://open.hnnx.com:8019/SericeCenter";

				ls_dirpath = ls_dirpath + ls_attach + "_" + DateTime.Now.Ticks.ToString()+ ".txt";
				Result = n_httpobject.GetWebMethodResult( body , method , null , ls_data , header );
 
			}
			catch( Exception e )
			{
				Result = e.Message + "\r\n" + e.StackTrace;
				
				// A DNS failure during createandpay becomes a result with code "DNS Error!"
				// instead of an exception; that code does not match "DNSERROR" below, so it falls
				// into the default FAIL branch. Any other failure is rethrown after logging.
				if( ls_func == "createandpay" && ( e.Message.StartsWith("未能解析此远程名称:") || e.Message.StartsWith("The remote name could not be resolve")))    
				{
					dic_result = new xdic();
					dic_result[ "code" ] = "DNS Error!";
					dic_result["err_msg" ] = e.Message.Replace("'" , "");
						
				}else
					throw e;
			}
			finally
			{
				// The log is written in the finally block, so it is written whether the request
				// succeeds or fails, and any error while writing it is ignored.
				try
				{
					System.IO.File.WriteAllText( ls_dirpath , body + "\r\n\r\n" + global::g.xjson.to_string( js ) + "\r\n\r\nheader:\r\n"+ global::g.xjson.to_string( header ) +
							"\r\n\r\nsignature:\r\n" + ls_sign + "\r\n\r\npayload:\r\n" + global::g.xjson.to_string( datas ) + "\r\n\r\ndata:\r\n" + ls_data + "\r\n\r\nResult:\r\n" + Result , System.Text.Encoding.Default );
				
				}catch
				{
					
				}
			}

			if( dic_result == null )
			{
				ForestJson.SetItem( js , "SaleMoney" , ls_sum_pay );
			
				// A reply shorter than 10 characters is treated as no reply, and the caller is
				// asked to query again.
				if( Result == null || Result.Length < 10 )
					throw new ServerWarningException( "获取支付结果失败,按任意键重新获取!" );

				dic_result = global::g.xjson.to_object( Result ) as xdic;
			}

			ls_result = dic_result.GetString( "code" );

			// Status starts as "01" and becomes "00" only on a confirmed successful transaction,
			// or "09" when a cancel succeeds.
			dic_result[ "Status" ] = "01";

			switch( ls_result )
			{
				// On code "000000" the payload field is parsed as JSON and replaces the outer
				// reply, so the outer fields such as code are dropped.
				case "000000":
					ls_result = "OK";

					Result = dic_result.GetString( "payload" );
					dic_result = global::g.xjson.to_object( Result ) as xdic;
					
					break;
				case "DNSERROR":
					ls_result = "FAIL";
					dic_result[ "code" ] = "FAIL";
					dic_result[ "order_status" ] = "FAIL";
					dic_result[ "order_status" ] = "ORDER_FAIL";
					dic_result[ "trade_status" ] = "ORDER_FAIL";
					dic_result[ "result_code" ] = "ORDER_FAIL";
					dic_result[ "result_message" ] = "支付服务器无法访问!";
					dic_result[ "subMsg" ] = "支付服务器无法访问!";
					break;
				// PAY1002 with the order-not-found message copies that message into result_message
				// and subMsg; other PAY1002 replies are handled like the default branch.
				case "PAY1002":
					if( dic_result.GetString( "message" ) == "订单不存在" )
					{
						ls_result = "FAIL";
						dic_result[ "code" ] = "FAIL";
						dic_result[ "order_status" ] = "FAIL";
						dic_result[ "order_status" ] = "ORDER_FAIL";
						dic_result[ "trade_status" ] = "ORDER_FAIL";
						dic_result[ "result_code" ] = "ORDER_FAIL";
						dic_result[ "result_message" ] = dic_result[ "message" ];
						dic_result[ "subMsg" ] = dic_result[ "message" ];
						break;
					}
					ls_result = "FAIL";
					// order_status is ORDER_FAIL for a payment and FAIL for queries and refunds.
					dic_result[ "order_status" ] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					dic_result[ "trade_status" ] = "ORDER_FAIL";
					break;
				default:
					ls_result = "FAIL";
					dic_result[ "order_status" ] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
					dic_result[ "trade_status" ] = "ORDER_FAIL";
					break;
			}

			if( ls_result == "OK" )
			{
				// If the payload did not parse into a dictionary, an empty one is used, so
				// TransStatus is empty and the default FAIL branch runs.
				if( dic_result == null )
					dic_result = new xdic();
 
				// TransStatus 0 is success, 5 waits for the buyer, 1, 2 and 9 close the order, and
				// anything else fails.
				ls_result = dic_result.GetString( "TransStatus" ); 
 
				switch( ls_result )
				{
					case "0":
						ls_result = "OK";
						dic_result[ "Status" ] = "00";
						dic_result[ "order_status" ] = "SUCCESS";
						dic_result[ "trade_status" ] = "TRADE_SUCCESS";
						dic_result[ "total_amount" ] = ls_sum_pay;
						dic_result[ "SaleMoney" ] = ls_sum_pay;
						break;
					case "1":
						ls_result = "FAIL";
						dic_result[ "code" ] = "FAIL";
						dic_result[ "order_status" ] = "FAIL";
						dic_result[ "order_status" ] = "ORDER_FAIL";
						dic_result[ "trade_status" ] = "TRADE_CLOSED";
						dic_result[ "result_message" ] = "订单已撤销";

						break;
					case "2":
						ls_result = "FAIL";
						dic_result[ "code" ] = "FAIL";
						dic_result[ "order_status" ] = "FAIL";
						dic_result[ "order_status" ] = "ORDER_FAIL";
						dic_result[ "trade_status" ] = "TRADE_CLOSED";
						dic_result[ "result_message" ] = "订单已撤销";
						break;
					case "5":
						ls_result = "WAIT";
						dic_result[ "order_status" ] = "TRADE_SUCCESS";
						dic_result[ "trade_status" ] = "WAIT_BUYER_PAY";
						break;
					case "9":
						ls_result = "FAIL";
						dic_result[ "code" ] = "FAIL";
						dic_result[ "order_status" ] = "FAIL";
						dic_result[ "order_status" ] = "ORDER_FAIL";
						dic_result[ "trade_status" ] = "TRADE_CLOSED";
						dic_result[ "result_message" ] = "订单已撤销";
						break;
					default:
						ls_result = "FAIL";
						dic_result[ "order_status" ] = ls_func == "createandpay" ? "ORDER_FAIL" : "FAIL";
						dic_result[ "trade_status" ] = "ORDER_FAIL";
						dic_result[ "sub_msg" ] = dic_result[ "err_msg" ];
						break;
				}
			}

			// These keys are set on every path, so the caller always gets retcode, the original
			// amount, Message and PayMent.
			dic_result[ "retcode" ] = ls_result;
			dic_result[ "SaleMoney" ] = ls_sum_pay;
			dic_result[ "total_amount" ] = ls_sum_pay;

			// Message and sub_msg come from respMsg, which overwrites any sub_msg set above.
			body = dic_result.GetString( "respMsg" );

			dic_result[ "Message" ] = body;
			dic_result[ "sub_msg" ] = body;
			dic_result[ "PayMent" ] = ls_payment;

			// A successful cancel is reported with Status "09".
			if( ls_func == "cancel" )
			{
				if( ls_result == "OK" )
				{
					dic_result[ "Status" ] = "09";
					dic_result[ "Message" ] = "订单已取消!";
				}
			}

			object ret = dic_result;
			return ret;
		}

		#region GenerateSign 签名计算
		/// <summary>
		/// 执行签名
		/// </summary>
		/// <param name="ls_data"></param>
		/// <param name="pfxFile"></param>
		/// <param name="as_pwd"></param>
		/// <param name="as_type"></param>
		/// <returns></returns>
		public override string GenerateSign( string ls_data, string pfxFile, string as_pwd = "", string as_type = "" )
		{
			byte[] data1;
			byte[] hash;
			string sign_value;

			// The key is loaded only once: a pfxFile value longer than 100 characters is passed to
			// DecodePemPrivateKey as key text, and anything shorter is opened as a PFX file path
			// with as_pwd.
			if( privateKey1 == null )
			{
				if( pfxFile.Length > 100 )
				{
					privateKey1 = DecodePemPrivateKey( pfxFile );
				}else
				{
					X509Certificate2 cert;
					// The key is marked exportable so its private parameters can be copied into a
					// separate provider that stays cached in privateKey1.
					cert = new X509Certificate2( pfxFile, as_pwd, X509KeyStorageFlags.Exportable );
					RSACryptoServiceProvider privateKey;
					privateKey = (RSACryptoServiceProvider )cert.PrivateKey;
					privateKey1 = new RSACryptoServiceProvider();
					privateKey1.ImportParameters( privateKey.ExportParameters( true ) );
				}
			}

			data1 = System.Text.Encoding.UTF8.GetBytes( ls_data );

			// RSACryptoServiceProvider signs with PKCS#1 v1.5 padding over the SHA-256 hash of the
			// UTF-8 bytes.
			hash = privateKey1.SignData(data1, "SHA256");

			// The signature bytes are turned into text by xapi.hex.
			sign_value = global::g.xapi.hex( hash ) ;
			return sign_value;
		}
		#endregion
		/// <summary>
        ///GetOnlinePayResult 获取支付结果
		/// </summary>
		/// <param name="js"></param>
		/// <returns></returns>
		public override object GetOnlinePayResult( xdic js )
		{
			// Func stays return_query when the caller asked for it and is otherwise set to query;
			// query keeps an order_sn shorter than 10 characters because the regeneration step
			// skips it.
			ForestJson.SetItem( js , "PayType" , "query" );
			js["Func"] = js.GetString("Func")=="return_query"?"return_query":"query";

			// The order is looked up by billid, which becomes order_sn.
			ForestJson.SetItem( js , "order_sn" , ForestJson.GetItem( js , "billid" ) );

			object ret = OnlinePay( js );
			return ret;
		}

		public override object OnlinePayCancel( xdic js )
		{
			// cancel is not excluded from the order-number regeneration, so a billid shorter than
			// 10 characters is replaced by a generated number.
			ForestJson.SetItem( js , "PayType" , "cancel" );
			ForestJson.SetItem( js , "Func" , "cancel" );

			ForestJson.SetItem( js , "order_sn" , ForestJson.GetItem( js , "billid" ) );

			object ret = OnlinePay( js );
			return ret;
		}


		/// <summary>
		/// 设置错误的返回信息
		/// </summary>
		/// <param name="ex"></param>
		/// <returns></returns>
		public override string GetErrorReturnMessage( Exception ex )
		{
			// The failure text looks like "FAIL\nStatus:01,Message:" followed by the exception
			// message.
			string ret=string.Empty;
			ret = "FAIL\n";
			ret += string.Format( "Status:01,Message:{0}" , ex.Message );
			return ret;
		}

		public override string ExecFunction( object ls_input )
		{
			// Delegates to the base class's shared entry point.
			return base.DllExecuteOnlinePay( ls_input );
		}
	}
}
