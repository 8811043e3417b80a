/*
 * Builds, sends and reads aggregated QR payment requests for a sale record held in a keyed
 * dictionary. OnlinePay fills in defaults such as subject, order number, amount and organ, then
 * picks an operation branch from Func. It takes credentials either from the instance properties or
 * from sys_config, and posts a header dictionary and a body dictionary through a method loaded by
 * reflection from a library file under the application path. It then maps the reply's respCode and
 * orderState onto retcode, code and status fields. GetOnlinePayResult and OnlinePayCancel only set
 * Func and order_sn and then reuse OnlinePay. Every pass writes a dated log file with the
 * secret-key entries masked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Jalmevik.Forest;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using xdic = g.xdic;

namespace Jalmevik.OnlinePay
{
	/////////////////////////////////<summary>
	///农信网联融合聚合支付
	////</summary>
	public class n_onlinepay_scnx : n_onlinepay
	{
	/// <summary>
	/// The instance and the three cached MethodInfo values are static, so each method is looked up
	/// once per process and shared by this class and all its subclasses; each loader reassigns sobj
	/// when it first runs.
	/// </summary>
	private static Object sobj;
	private static MethodInfo __make;
	private static MethodInfo __post;
	private static MethodInfo __Decrypt;
	///////////////////<summary>
	///appId标识
	///</summary>
	internal string AppID
	{
		get;
		set;
	}
	///////////////////<summary>
	///商户号标识(MchtNo)
	///</summary>
	internal string MchtNo
	{
		get;
		set;
	}
	///////////////////<summary>
	///appSecret标识
	///</summary>
	internal string AppSecret
	{
		get;
		set;
	}
	///////////////////<summary>
	///设备号标识
	///</summary>
	internal string devFpId
	{
		get;
		set;
	}
	///////////////////<summary>
	///收费员标识
	///</summary>
	internal string userId
	{
		get;
		set;
	}
	///////////////////<summary>
	///加密数据公钥
	///</summary>
	internal string pub_key_str
	{
		get;
		set;
	}
	///////////////////<summary>
	///加密数据私钥
	///</summary>
	internal string pri_key_str
	{
		get;
		set;
	}
	///////////////////<summary>
	///签名公钥
	///</summary>
	internal string pub_key_sign_str
	{
		get;
		set;
	}
	///////////////////<summary>
	///签名私钥
	///</summary>
	internal string pri_key_sign_str
	{
		get;
		set;
	}
	///////////////////<summary>
	///二维码/二维码序号
	///</summary>
	public string Subject
	{
		get;
		set;
	}
	//定义当前运行业务类型
	public string RequestType { get; set; } = "";
		///////////////////<summary>
		///构造对象
		///</summary>
		public n_onlinepay_scnx()
		{
			// Subclasses run this constructor before their own, which then copies their static
			// __config into sys_config.
			InterFaceType = "四川农信";
		}
		///////////////////<summary>
		///生成支付参数,进行在线支付
		///</summary>
		public override Object OnlinePay(xdic js)
		{
			string ls_pub_key_str = string.Empty;
			string ls_pri_key_str = string.Empty;
			string ls_input = string.Empty;
			string ls_time = string.Empty;
			string ls_wxpay_result = string.Empty;
			string ls_op_url = string.Empty;
			string ls_method = "POST";
			string ls_message;
			string ls_func;
			string ls_result;
			string ls_errmsg;
			string ls_total;
			string ls_cur_pay;
			string ls_ScanPayNo;
			string ls_data;
			string ls_organ;
			string ls_order_sn;
			string ls_MchtNo;
			string ls_LogFile;
			double ld_total;
			//解:再加密数据
			string ScanPayNo ="";
			string ls_orderState ="";
			string ls_torderamt ="";
			// Starts as the caller's payment label; a recognised ScanPayNo prefix below replaces
			// it.
			string ls_pay_type = ForestJson.GetItem(js, "payment");
			var ls_retmsg = string.Empty;
			var ls_DataHead = new xdic();
			var ls_DataBody = new xdic();
			string ls_subject = "";
			// 商品描述
            string token = "";
            string str_temp = "";
            string str_jk = "";
            xdic json_body_result = new xdic();
			DateTime logtime = DateTime.Now;
			xdic ls_output = null;

				// The subject falls back in order: the Subject property, then the WeiXin/subject
				// option (read only when Options exists), then fixed text.
				ls_subject = Subject == null ? string.Empty : Subject;
				if (ls_subject == string.Empty && Options != null)
					ls_subject = Options.GetString("WeiXin", "subject");
				if (ls_subject == string.Empty)
					ls_subject = "微信支付付款";
				// The value is read once and kept on the instance, so later calls on the same
				// object reuse it.
				if (devFpId == null) devFpId = base_function.GetMac();
				ForestJson.SetItem(js, "subject", ls_subject);
				//计算nonce_str
				ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
				// ls_total is SaleMoney unless that is empty or not numeric, in which case sum_pay
				// is used; it is only echoed back as SaleMoney and total_amount, while the amount
				// sent is cur_pay.
				ls_total = ForestJson.GetItem(js, "SaleMoney");
				if(ls_total == string.Empty || !base_function.IsNumber(ls_total))
					ls_total = ForestJson.GetItem(js, "sum_pay");
				//解:获取订单号
				ls_order_sn = ForestJson.GetItem(js, "order_sn");
				// An order_sn over 20 characters aborts; an empty one takes billid and is written
				// back into js, so the body's origReqSsn uses it.
				if (ls_order_sn.Length > 20) throw new Exception("订单号长度超长!");
				if (ls_order_sn == string.Empty)
				{
					ls_order_sn = ForestJson.GetItem(js,"billid");
					js["order_sn"] = ls_order_sn;
				}
				ls_func = ForestJson.GetItem(js, "Func");
				if (ls_func == string.Empty) ls_func = ForestJson.GetItem(js, "PayType");
				// When cur_pay is empty, the first non-empty of total_fee, SaleMoney, pay_total
				// and Total becomes cur_pay.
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
				//唯一号码
				if(ls_order_sn.Length < 10 && ls_func == "createandpay")
				{
					// A short number is replaced by a 20-character one: with an 18-digit tick
					// count, the first 20-18=2 characters of the timestamp are prefixed to the
					// ticks.
					ls_order_sn = DateTime.Now.Ticks.ToString();
					ls_time = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
					ls_order_sn = ls_time + ls_order_sn;
					ForestJson.SetItem(js, "order_sn", ls_order_sn);
				}
				//解: 处理二维码支付功能
				//二维码验证 ---------------------START
				ls_organ = ForestJson.GetItem(js, "organ");
				// The organ comes from js, then from the Main/Organ option, and is "0000" when
				// both are null or empty.
				if (ls_organ == string.Empty)
				{
					ls_organ = Options.GetString("Main", "Organ");
					ForestJson.SetItem(js, "organ", ls_organ);
				}
				if (string.IsNullOrEmpty(ls_organ)) ForestJson.SetItem(js, "organ", "0000");
				ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
				// The first two characters of ScanPayNo pick the payment label, and three of the
				// prefixes also set pay_type; Substring(0,2) needs at least two characters, and
				// unknown prefixes leave the label unchanged.
				if (ScanPayNo != string.Empty)
				{
					switch (ScanPayNo.Substring(0,2))
					{
						case "28":
							ls_pay_type = "支付宝";
							js["pay_type"] = "2";
							break;
						case "13":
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
				//二维码验证 ---------------------END
				//解: 检查系统配置
				if ((AppID==null || AppID==string.Empty) && sys_config==null)
        			throw new ServerWarningException("未能获取AppID，不能完成支付！");
				// Each check fails only when the property is empty and no sys_config exists; when
				// a config record is present, the credentials are taken from it below instead.
				if ((MchtNo==null || MchtNo==string.Empty) && sys_config==null)
					throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
				if ((AppSecret==null || AppSecret==string.Empty) && sys_config==null)
					throw new ServerWarningException("未能获取AppSecret，不能完成支付！");
				//解:加载配置数据
				while (true)
				{
					//解: 处理请求报文
					switch (ls_func)
					{
						// For createandpay, cur_pay must be numeric and above zero (for example
						// "0" throws), and it is copied into Total; the order number becomes
						// reqSsn.
						case "createandpay":
							ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
							if (ls_cur_pay == string.Empty || !base_function.IsNumber(ls_cur_pay))
							{
								throw new Exception("微支付不允许空刷！");
							}
							ld_total = double.Parse(ls_cur_pay);
							if (ld_total <= 0) throw new Exception("收银金额错误！");
							ls_cur_pay = ForestJson.GetItem(js, "cur_pay");
							if (base_function.IsNumber(ls_cur_pay)) js["Total"] = ls_cur_pay;
							js["reqSsn"] = ls_order_sn;
							ls_message = "reqSsn,reqTime,mchtNo,token,mchtSecId,mchtSecName,mchtSaffId,mchtTermId,notifyUrl,validTime,orderAmt,orderDesc,goodsDetail,mobileNo,isDevice,longitude,latitude,baseStationInfo";
							// The URL is only written into the log file; the request itself is
							// routed by PostRequest through ls_func.
							ls_op_url = "https://open.welrarex.com/open-gate/qrcodepay/OPC321560202000100000000";
							break;
						// Cancel, close and return share one branch, with a fresh 32-character
						// lowercase reqSsn made from a GUID with its hyphens removed; the original
						// order number travels as origReqSsn.
						case "cancel":
						case "close":
						case "return":
							js["reqSsn"] = base_function.GenerateGUID().ToLower().Replace("-", "");
							ls_message = "reqSsn,reqTime,mchtNo,origReqSsn,origReqTime,isDevice,latitude,longitude,baseStationInfo";
							ls_op_url = "https://open.welrarex.com/open-gate/qrcodepay/OPC321560202000100001000";
							break;
						// The createandpay loop below switches to this branch for its second pass,
						// so that pass also gets a new reqSsn.
						case "query":
						case "refresh":
							js["reqSsn"] = base_function.GenerateGUID().ToLower().Replace("-", "");
							ls_message = "reqSsn,reqTime,mchtNo,origReqSsn,origReqTime,mobileNo,isDevice,longitude,latitude,baseStationInfo,pagyPayTxnSsn";
							ls_op_url = "https://open.welrarex.com/open-gate/qrcodepay/OPC321560202000100000300";
							break;
						// Any other Func value, such as return_query from GetOnlinePayResult, sets
						// neither reqSsn nor URL here, so the body carries whatever reqSsn js
						// already holds.
						default:
							break;
					}
					//解: 先加料,后解密
					try
					{
						//调整参数
						if (js["salesitems"] != null && js["salesitems"] is object[])
						{
							// Each sales item is renamed in place. goodsPrice is sum_sell/amount
							// rounded to 2 places, so 10.00/3 gives 3.33, and the old keys are
							// removed. Any failure, such as a zero amount or an item that is not a
							// dictionary, is swallowed by the empty catch and leaves the remaining
							// items as they are.
							var list = js["salesitems"] as object[];
							foreach (var item in list)
							{
								var d = item as xdic;
								d["goodsNo"] = d["barcode"];
								d["goodsName"] = d.GetString("name") == string.Empty ? "无名":d.GetString("name")
								.Replace("\"", "#")
								.Replace("&", "")
								.Replace("=", "");
								d["goodsNum"] = d["amount"];
								d["goodsPrice"] = System.Math.Round( d.GetDecimal("sum_sell")/d.GetDecimal("amount"),2);
								d.Remove("barcode");
								d.Remove("name");
								d.Remove("amount");
								d.Remove("sum_sell");
								d.Remove("code");
							}
						}
					}catch{};
					//解: 检查数据资料
					var cfgs = new xdic();
					// Without sys_config the instance properties are used; otherwise the config
					// record's AppID, SecretKey, Agentid, PartnerID, PUBLIC_KEY, PRIVATE_KEY, parm
					// and openid fill the same slots. devFpId always comes from the instance.
					if(sys_config==null)
					{
						cfgs["appId"] = AppID;
						cfgs["AppSecret"] = AppSecret;
						cfgs["devFpId"] = devFpId;
						cfgs["userId"] = userId;
						cfgs["MchtNo"] = MchtNo;
						cfgs["pub_key_str"] = pub_key_str;
						cfgs["pri_key_str"] = pri_key_str;
						cfgs["pub_key_sign_str"] = pub_key_sign_str;
						cfgs["pri_key_sign_str"] = pri_key_sign_str;
					}else{
						cfgs["appId"] = sys_config["AppID"];
						cfgs["AppSecret"] = sys_config["SecretKey"];
						cfgs["devFpId"] = devFpId;
						cfgs["userId"] = sys_config["Agentid"];
						cfgs["MchtNo"] = sys_config["PartnerID"];
						cfgs["pub_key_str"] = sys_config["PUBLIC_KEY"];
						cfgs["pri_key_str"] = sys_config["PRIVATE_KEY"];
						cfgs["pub_key_sign_str"] = sys_config["parm"];
						cfgs["pri_key_sign_str"] = sys_config["openid"];
					}
					ls_DataHead = new xdic();
					// requestId is a 17-digit timestamp followed by Random.Next(100,999), which
					// gives 100 to 998, so the result is 20 characters.
					ls_DataHead["appId"] = cfgs["AppID"];
					ls_DataHead["version"] = "1.0.0";
					ls_DataHead["charset"] = "UTF-8";
					ls_DataHead["requestId"] = DateTime.Now.ToString("yyyyMMddHHmmssfff") + new Random().Next(100,999).ToString();
					ls_DataHead["appSecret"] = cfgs["AppSecret"];
					ls_DataHead["requestTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
					ls_DataHead["fmKey"] = "";
					ls_DataHead["devFpId"] = devFpId;
					ls_DataHead["signData"] = "";
					ls_DataHead["accessToken"] = "";
					ls_DataHead["userId"] = cfgs["userId"];
					ls_DataHead["userDevIp"] = "";
					ls_DataHead["srcSysIp"] = "";
					ls_DataHead["reserve"] = "";
					ls_DataHead["reqChanType"] = "";
					ls_DataHead["reqChan"] = "";
					ls_DataHead["srcSysId"] = "";
					ls_DataHead["srcSysDevId"] = "";
					ls_DataHead["devDataId"] = "";
					ls_DataHead["devDataAppVersion"] = "";
					ls_DataHead["devDataDevType"] = "";
					ls_DataHead["devDataOsVersion"] = "";
					ls_DataHead["devDataIsCrack"] = "";
					ls_DataHead["devDataPosX"] = "";
					ls_DataHead["devDataPosY"] = "";
					ls_DataHead["devDataPhoneNo"] = "";
					ls_DataHead["devDataIsWifi"] = "";
					ls_DataHead["devDataBrand"] = "";
					ls_DataHead["devDataClientInfo"] = "";
					//定义body数据资料
					ls_DataBody["reqSsn"] = js["reqSsn"];
					ls_DataBody["reqTime"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
					ls_DataBody["mchtNo"] = cfgs["MchtNo"];
					ls_DataBody["token"] = js["ScanPayNo"];
					ls_DataBody["mchtSecId"] = "";
					ls_DataBody["mchtSecName"] = "";
					ls_DataBody["mchtSaffId"] = "";
					ls_DataBody["mchtTermId"] = "00000000";
					ls_DataBody["notifyUrl"] = "";
					ls_DataBody["validTime"] = 60;
					ls_DataBody["orderAmt"] = js["cur_pay"];
					ls_DataBody["orderDesc"] = ls_subject;
					ls_DataBody["goodsDetail"] = js["Detail"];
					ls_DataBody["mobileNo"] = "";
					ls_DataBody["isDevice"] = "";
					ls_DataBody["longitude"] = "";
					ls_DataBody["latitude"] = "";
					ls_DataBody["baseStationInfo"] = "";
					ls_DataBody["origReqSsn"] = ls_order_sn;
					ls_DataBody["origReqTime"] = js.GetDateTime("busdate").ToString("yyyyMMddHHmmss");
					ls_DataBody["RequestType"] = RequestType;
					//解: 计算整合数据
					var p = new xdic(new object[] {
						"appId", cfgs.GetString("AppID"),
						"appSecret", cfgs.GetString("AppSecret"),
						"userId", cfgs.GetString("userId"),
						"pub_key_str", cfgs.GetString("pub_key_str"),
						"pri_key_str", cfgs.GetString("pri_key_str"),
						"pub_key_sign_str", cfgs.GetString("pub_key_sign_str"),
						"pri_key_sign_str", cfgs.GetString("pri_key_sign_str"),
						"h", ls_DataHead,
						"p", ls_DataBody
					});
					//解: 建立文件夹-------------
					ls_LogFile = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
					// Logs go into one folder per day under ResultFiles, which is created when
					// missing.
					if (!Directory.Exists(ls_LogFile)) Directory.CreateDirectory(ls_LogFile);
					ls_output = null;
					try
					{
						// The tick suffix gives each loop pass its own log file for the same order
						// number.
						ls_LogFile = ls_LogFile + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
							// Only the reply's body entry is kept, together with the flat
							// credential entries of p; the head and body under h and p are
							// skipped.
							ls_retmsg = PostRequest(p, ls_func);
							//解: 解密数据
							var outputs = g.xjson.to_object(ls_retmsg) as xdic;
							ls_output = new xdic(new object[]{"body",outputs["body"]});
							foreach(var item in p)
							{
								if(item.Key == "p" || item.Key == "h") continue;
								ls_output[item.Key] = item.Value;
							}
					}
					catch (Exception err)
					{
						// On failure, the message and stack trace go to the log. Only a
						// createandpay whose message starts with a name-resolution error (Chinese
						// or English) becomes a result with code "DNS Error!". All other errors
						// are rethrown after the finally block has written the log.
						ls_retmsg = err.Message + "\r\n" + err.StackTrace;
						//处理网路异常,未能解析此远程名称: pay-test.welrarex.com
						if(ls_func == "createandpay" && (err.Message.StartsWith("未能解析此远程名称:") || err.Message.StartsWith("The remote name could not be resolve")))
						{
							ls_output = new xdic();
							ls_output["code"] = "DNS Error!";
							ls_output["err_msg"] = err.Message.Replace("'", "");
						}else{
							throw err;
						}
					}
					finally
					{
						// The log is written whether or not the post succeeded. The head and
						// parsed output go through ToLogString so that key entries are masked, and
						// any write error is ignored.
						try
						{
							File.WriteAllText(ls_LogFile,
								ls_op_url + "\r\n\r\n" + "RequestTime:\r\n" + logtime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\r\n\r\n" + "json:\r\n" + g.xjson.to_string(js) + "\r\n\r\n" + "body:\r\n" + g.xjson.to_string(ls_DataBody) + "\r\n\r\n" + "header:\r\n" + ToLogString(ls_DataHead) + "\r\n\r\n" + "data:\r\n" + ls_input + "\r\n\r\n" + "银行返回Result:\r\n" + ls_retmsg + "\r\n\r\n"
								+ "解析Return:\r\n" + ToLogString(ls_output) + "\r\n\r\n" + "ReturnTime:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);
						}
						catch{};
					}
                    // errorCode is read from the outer result before ls_output is narrowed to its
                    // body dictionary.
                    ls_errmsg = ls_output.GetString("errorCode");
					ls_output = ls_output["body"] as xdic;
					// Non-create operations leave after one pass. A createandpay stops if
					// errorCode is EBAP001071; otherwise it waits 800 ms and runs once more as
					// query, so at most two requests are made.
					if(ls_func!="createandpay"){
						break;	
					}
					//交易确认中 err:{"errorCode":"EBAP001071","errorMessage":"交易确认中，请稍后使用查询接口获取随机交易结果应答码"}
					else if(ls_errmsg == "EBAP001071"){
						ls_output["orderState"] = "09";//取消
						break;
                    }else{
                        System.Threading.Thread.Sleep(800);
						ls_func = "query";
					}
				}
				//结果转换: 
				// err: {"errorCode":"EBAP001042","errorMessage":"请重新扫码并完成支付"}
				ls_errmsg = ls_output.GetString("respCode");
				// These four respCode values force orderState to "09", which the next switch
				// treats as a closed order.
				switch (ls_errmsg)
				{
					case "EBAP001006":
						ls_output["orderState"] = "09";
						break;
					case "EBAP001026":
						//无订单
						ls_output["orderState"] = "09";
						break;
					case "EBAP001071":
						//交易确认中
						ls_output["orderState"] = "09";
						break;
					case "OP00010098":
						//验签失败: the SDK hands the platform's refusal on as respCode
						ls_output["orderState"] = "09";
						break;
					default:
						break;
				}
        		ls_orderState = ls_output.GetString("orderState");
				// "00" is success. "01" to "03" and "09" are closed failures whose result_message
				// is respMsg or fixed text. "13" fails without a message, and anything else,
				// including an empty state, goes to the age check.
				switch (ls_orderState)
				{
					case "00":
						ls_result = "OK";
						ls_output["code"] = "SUCCESS";
						ls_output["Status"] = "00";//交易成功
						ls_output["order_status"] = "SUCCESS";
						ls_output["trade_status"] = "TRADE_SUCCESS";
						break;
					case "01":
					case "02":
					case "03":
					case "09":
						ls_result = "ORDER_FAIL";
						ls_output["code"] = "ORDER_FAIL";
						ls_output["order_status"] = "ORDER_FAIL";
						ls_output["trade_status"] = "ORDER_FAIL";
						// The second assignment wins, so trade_status ends as TRADE_CLOSED.
						ls_output["trade_status"] = "TRADE_CLOSED";
						ls_output["result_message"] = ls_output["respMsg"]==null?"订单已撤销":ls_output["respMsg"];
						break;
					case "13":
						ls_result = "ORDER_FAIL";
						ls_output["code"] = "ORDER_FAIL";
						ls_output["order_status"] = "ORDER_FAIL";
						ls_output["trade_status"] = "ORDER_FAIL";
						break;
					case "10":/*10:支付中*/
					case "11":/*11:转入退款*/
					case "12":/*12:交易确认中*/
					default:
						//解:检查订单是否失效，建议设置： 订单有效时间三分钟
						if (base_function.IsDateTime(js.GetString("busdate")) && js.GetDateTime("busdate") < System.DateTime.Now.AddMinutes(-2))
						{
							ls_result = "ORDER_FAIL";
							ls_output["code"] = "ORDER_FAIL";
							ls_output["order_status"] = "ORDER_FAIL";
							ls_output["trade_status"] = "ORDER_FAIL";
							ls_output["trade_status"] = "TRADE_CLOSED";
							ls_output["result_message"] = ls_output["respMsg"]==null?"订单已撤销":ls_output["respMsg"];
						}
						else
						{
							ls_result = "WAIT";
							ls_output["code"] = "WAIT_BUYER_PAY";
							ls_output["order_status"] = "TRADE_SUCCESS";
							ls_output["trade_status"] = "WAIT_BUYER_PAY";
						}
						break;
				}
				// These fields are common to every outcome: retcode, the amounts from ls_total,
				// Message and sub_msg from respMsg, and the payment label.
				ls_output["retcode"] = ls_result;
				ls_output["SaleMoney"] = ls_total;
				ls_output["total_amount"] = ls_total;
				ls_data = ls_output.GetString("respMsg");
				ls_output["Message"] = ls_data;
				ls_output["sub_msg"] = ls_data;
				ls_output["PayMent"] = ls_pay_type;
				// ls_func holds its value after the loop, so a createandpay that went on to query
				// arrives here as query.
				if (ls_func == "cancel")
				{
					if (ls_result == "OK")
					{
						ls_output["Status"] = "09";//订单已取消
						ls_output["Message"] = "订单已取消!";
					}
				}
				return ls_output;
		}
		///////////////////<summary>
		///生成写入日志的数据,隐藏密钥
		///</summary>
		private static string ToLogString(xdic data)
		{
			// A null input goes straight to the serializer. Otherwise the three secret keys are
			// written as "***" into a new dictionary, so the caller's data is left unchanged.
			if (data == null) return g.xjson.to_string(data);
			var copy = new xdic();
			foreach (var item in data)
			{
				if (item.Key == "appSecret" || item.Key == "pri_key_str" || item.Key == "pri_key_sign_str")
					copy[item.Key] = "***";
				else
					copy[item.Key] = item.Value;
			}
			return g.xjson.to_string(copy);
		}
		///////////////////<summary>
		///创建支付请求参数
		///</summary>
		/// 金额与数量使用字符串,防止带来精度丢失的问题
		public string BuildRequest(xdic rq)
		{
			// On the first call the library is loaded and the static BuildRequest method is
			// cached; the file's existence is checked on every call. Invoke ignores the instance
			// for a static method, and the "as string" cast turns any non-string result into null.
			string ls_dll;
			ls_dll = NoName.ApplicationPath + "\\SMx.dll";
			if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");
			if (__make == null)
			{
				Assembly testDll = Assembly.LoadFile(ls_dll);
				Type typ = testDll.GetType("SMx.welrarex");
				sobj = Activator.CreateInstance(typ);
				__make = typ.GetMethod("BuildRequest", BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public);
			}
			//解:判断函数是否正常加载
			if (__make == null) throw new Exception("系统运行库加载失败!");
			return __make.Invoke(sobj, new object[] { rq }) as string;
		}
		///////////////////<summary>
		///解密返回数据
		///</summary>
		public string DecryptData(xdic rq)
		{
			// This follows the same load-once pattern as BuildRequest, with its own cache field
			// for DecryptData.
			string ls_dll;
			ls_dll = NoName.ApplicationPath + "\\SMx.dll";
			if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");
			if (__Decrypt == null)
			{
				Assembly testDll = Assembly.LoadFile(ls_dll);
				Type typ = testDll.GetType("SMx.welrarex");
				sobj = Activator.CreateInstance(typ);
				__Decrypt = typ.GetMethod("DecryptData", BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public);
			}
			//解:判断函数是否正常加载
			if (__Decrypt == null) throw new Exception("系统运行库加载失败!");
			return __Decrypt.Invoke(sobj, new object[] { rq }) as string;
		}
		///////////////////<summary>
		///发送支付请求
		///</summary>
		public string PostRequest(xdic rq, string ls_func)
		{
			string ls_dll;
			string ls_result;
			// This loads from a different library file than the other two methods and passes
			// ls_func along, so the library chooses the operation from it.
			ls_dll = NoName.ApplicationPath + "\\SMx2.0.dll";
			if (!File.Exists(ls_dll)) throw new Exception("系统运行库文件不存在!");
			if (__post == null)
			{
				Assembly testDll = Assembly.LoadFile(ls_dll);
				Type typ = testDll.GetType("SMx.welrarex");
				sobj = Activator.CreateInstance(typ);
				__post = typ.GetMethod("PostRequest", BindingFlags.Static | BindingFlags.InvokeMethod | BindingFlags.Public);
			}
			//解:判断函数是否正常加载
			if (__post == null) throw new Exception("系统运行库加载失败!");
			return __post.Invoke(sobj, new object[] { rq , ls_func}) as string;
		}
		///////////////////<summary>
		///查询支付结果
		///</summary>
		public override object GetOnlinePayResult(xdic js)
		{
			// Func stays return_query if the caller set it, and becomes query otherwise. Because
			// OnlinePay reads Func before PayType, Func decides the branch.
			ForestJson.SetItem(js, "PayType", "query");
			js["Func"] = js.GetString("Func") == "return_query"? "return_query":"query";
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			Object result = OnlinePay(js);
			return result;
		}
		///////////////////<summary>
		///取消支付
		///</summary>
		public override object OnlinePayCancel(xdic js)
		{
			// Cancelling reuses OnlinePay with billid as the original order number, which gives
			// Status "09" when the result is OK.
			ForestJson.SetItem(js, "PayType", "cancel");
			ForestJson.SetItem(js, "Func", "cancel");
			ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
			Object result = OnlinePay(js);
			return result;
		}
		///////////////////<summary>
		///构造错误返回信息
		///</summary>
		public override string GetErrorReturnMessage(System.Exception ex)
		{
			// For an exception message "x", this returns "FAIL\nStatus:01,Message:x".
			string ls_xml = string.Empty;
			ls_xml = "FAIL\n";
			ls_xml += "Status:01,Message:" + ex.Message;
			return ls_xml;
		}
		///////////////////<summary>
		///执行其他函数
		///</summary>
		public override string ExecFunction(Object ls_input)
		{
			// The input is passed unchanged to DllExecuteOnlinePay and its string is returned.
			return this.DllExecuteOnlinePay(ls_input);
		}
	}
}
