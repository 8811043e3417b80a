/*
 * Sends pay, coupon, query, refund and card-balance requests to a remote payment service and turns
 * each reply into one common result dictionary. OnlinePay first normalizes the input dictionary
 * (subject, amounts, order number, organ). It then picks an endpoint and a whitelist of request
 * fields from Func or PayType, and signs the filtered fields with an MD5 over sorted key=value
 * pairs plus a key. The signed JSON goes through AesEncrypt and is posted, and request and reply
 * are written with masked passwords to a dated log file. Finally it maps the reply codes to OK,
 * FAIL or WAIT. GetOnlinePayResult and OnlinePayCancel only set Func and order_sn and reuse
 * OnlinePay, while EncryptData and DecryptData load methods from a DLL at run time and cache them
 * in static fields shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;    /*加载程序集*/
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// Provider-specific subclass of n_onlinepay; the query and cancel overrides route through
    /// OnlinePay, so that method holds all request and reply handling.
    /// </summary>
    public class n_onlinepay_ykt : n_onlinepay
    {
        /// <summary>
        /// Instance created from the run-time loaded type; EncryptData and DecryptData share it,
        /// and each replaces it when it first loads its own method.
        /// </summary>
        static object sobj;
        static System.Reflection.MethodInfo __make;
        static System.Reflection.MethodInfo __post;
        /// <summary>
        /// Cached for the whole process after a successful lookup; while the lookup still yields
        /// null, the assembly is loaded again on the next call.
        /// </summary>
        static System.Reflection.MethodInfo __Encrypt;    /*加载的方法*/
        static System.Reflection.MethodInfo __Decrypt;    /*加载的方法*/

        internal String appCode { get; set; } //POS号（8位：维护2位＋终端4位＋随机2）
        internal String branchId { get; set; } //商场编号 多渠道等级 0007
        internal String PfxFile { get; set; } //应用密钥文件ID
        internal String AppSecret { get; set; } //分配的SHOPID
        internal String Password { get; set; } //应用密钥
        internal String MchtNo { get; set; } //商圈编号
        internal String SubMerchantId { get; set; } //网点编号
        internal String AreaInfo { get; set; } //碰上码设置
        public String Subject { get; set; }
        private RSACryptoServiceProvider privateKey1 = null;

        #region 接口初始化
        /// <summary>
        /// Only the labels are fixed here; account settings are read from sys_config and Options
        /// each time OnlinePay runs.
        /// </summary>
        public n_onlinepay_ykt()
        {
            InterFaceType = "和信通";
            sProvider = "三江汇海";
        }
        #endregion

        /// <summary>
        /// Serves every operation, chosen by Func (or PayType when Func is empty). It returns the
        /// parsed reply with code, retcode, status, amount and card fields rewritten. A Func that
        /// matches no case leaves script empty, so the filter strips every request field and api
        /// stays empty.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            String script = String.Empty;
            String api = String.Empty;
            String main = String.Empty;
            String openid = String.Empty;
            String rd = String.Empty;
            String app_id = String.Empty;
            String method = "POST";
            String subject = String.Empty;
            String biz_content = String.Empty;
            String ret = String.Empty;
            String sign = String.Empty;
            String msg = String.Empty;
            String billid = String.Empty;
            String log = String.Empty;
            String sign_result = String.Empty;
            String func = String.Empty;
            String total = String.Empty;
            //微信付款，券收银，优惠卷核销
            double pay_amount = 0;
            String settletype = String.Empty;
            String version = String.Empty;
            String reqData = String.Empty;
            String trade_no = String.Empty;
            String PayMent = ForestJson.GetItem(js, "payment");
            String status = string.Empty;
            String reqUrl = string.Empty;
            xdic cfg = new xdic();
            xdic ret_json = new xdic();
            String outTradeNo = string.Empty;
            String money = string.Empty;
            List<xdic> saleitemlist = null;
            bool dnsError = false;

            // Subject comes from the property, then from Options section WeiXin key subject, then
            // from a fixed default, and is written back into js.
            subject = this.Subject == null ? "" : this.Subject;
            if (subject == "" && Options != null) subject = Options.GetString("WeiXin", "subject");
            if (subject == "") subject = "微信支付付款"; //否则签名中不会返回body
            ForestJson.SetItem(js, "subject", subject);

            // nonce_str is the first 32 characters of the dash-free GUID followed by the tick
            // count; it is stored in js only and is never copied into the request.
            ForestJson.SetItem(js, "nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks).Substring(0, 32));

            //扫一扫没有传收银金额，微信js的JsApi接口中获取收银台金额
            money = ForestJson.GetItem(js, "SaleMoney");
            // money is what the result later reports as SaleMoney and total_amount; when SaleMoney
            // is empty or not numeric, sum_pay is taken without a further check.
            if (money == "" || !base_function.IsNumber(money)) money = ForestJson.GetItem(js, "sum_pay");

            trade_no = ForestJson.GetItem(js, "order_sn");
            // This check runs before the billid fallback, so only an order_sn passed in is limited
            // to 20 characters.
            if (trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (trade_no == string.Empty)
            {
                trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = trade_no;
            }
            // Func takes priority over PayType; both are lower-cased so the switch below matches
            // whatever casing the caller used.
            func = ForestJson.GetItem(js, "Func").ToLower();
            if (func == string.Empty) func = ForestJson.GetItem(js, "PayType").ToLower();
            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total; only createandpay and coupons_pay read it.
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

            // When paying (or for coupons_pay), short order numbers are replaced with a
            // 20-character one. Ticks are 18 digits today, so the first 2 characters of the
            // yyyyMMddHHmmssfff timestamp are put in front (2 + 18 = 20). If ticks ever grew past
            // 20 digits, Substring would throw.
            if (trade_no.Length < 10 && (func == "createandpay" || func == "coupons_pay"))
            {
                trade_no = DateTime.Now.Ticks.ToString();
                reqData = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - trade_no.Length);
                trade_no = reqData + trade_no;
                ForestJson.SetItem(js, "order_sn", trade_no);
            }

            // organ falls back to the Options Main/Organ setting and, if that is empty too, to
            // 0000 in js.
            var sOrgan = ForestJson.GetItem(js, "organ");
            if (sOrgan == string.Empty)
            {
                sOrgan = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", sOrgan);
            }
            if (sOrgan == string.Empty) ForestJson.SetItem(js, "organ", "0000");

            //根据山东的卡判断是和信通还是微信
            //和信通是优惠卷
            reqData = ForestJson.GetItem(js, "ScanPayNo");
            // A payment code starting with xx marks the reply's PayMent as the coupon channel, and
            // any other prefix keeps the payment value from js. A one-character code makes
            // Substring throw.
            if (reqData != string.Empty)
            {
                switch (reqData.Substring(0, 2))
                {
                    case "xx": //优惠卷
                        PayMent = "和信通";
                        break;
                    default: //和信通4699或者4510开头的卡
                        break;
                }
            }
            // Each Func chooses an API path and a comma list (script) of the fields that endpoint
            // accepts; that list drives the filter below. query and refresh share queryOrder, and
            // close, cancel and return all go to refundOrder.
            switch (func) //createandpay
            {
                case "createandpay": //共享屏模式需要输入金额
                    total = ForestJson.GetItem(js, "cur_pay");
                    // Example: cur_pay 12.50 passes, becomes pay_amount 12.5 and is copied to
                    // Total. Empty, non-numeric, zero or negative values throw before any request
                    // is built.
                    if (total == string.Empty || !base_function.IsNumber(total))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    pay_amount = double.Parse(total);
                    if (pay_amount <= 0) throw new Exception("收银金额错误！");
                    total = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(total)) js["Total"] = total;
                    // createandpay sends the scanned value as code; card_no and card_pwd are not
                    // in this list and are stripped.
                    script = "store_id,pos_id,order_id,code,order_price,timestamp,describe,notify_url,busi_type,sign,";
                    api = "/extapi/pay/scanPay";
                    break;
                case "coupons_pay": //优惠券
                    total = ForestJson.GetItem(js, "cur_pay");
                    if (total == string.Empty || !base_function.IsNumber(total))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    pay_amount = double.Parse(total);
                    if (pay_amount <= 0) throw new Exception("收银金额错误！");
                    total = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(total)) js["Total"] = total;
					// coupons_pay posts to the same scanPay path but sends card_no and card_pwd
					// instead of code.
					script = "store_id,pos_id,order_id,card_no,card_pwd,order_price,timestamp,describe,notify_url,busi_type,sign,";
					api = "/extapi/pay/scanPay";
                    break;
                case "query":
                case "refresh":
                    script = "store_id,out_order_id,timestamp,sign,";
                    api = "/extapi/pay/queryOrder";
                    break;
                case "close":
                case "cancel":
                case "return":
                    script = "store_id,pos_id,out_order_id,refund_order_id,refund_price,refund_notify_url,timestamp,sign,";
                    api = "/extapi/pay/refundOrder";
                    break;
                case "return_query":
                    script = "store_id,out_order_id,refund_order_id,timestamp,sign";
                    api = "/extapi/pay/queryRefundOrder";
                    break;
                case "getcardmoney":
                    script = "store_id,pos_id,card_no,card_pwd,timestamp,busi_type,sign,";
                    api = "/extapi/pay/queryCardBalance";
                    break;
            }
            //至少包含：存货ID,批号,数量,单价
            try
            {
                // Builds one goods entry per sales item, with price in cents truncated by the int
                // cast (sum_sell 12.345 gives 1234) and quantity fixed at 1. In names, quotes
                // become # and & and = are removed. Any exception, including an element that is
                // not an xdic, is swallowed and leaves the list partly filled.
                if (js["salesitems"] != null && js["salesitems"] is Object[])
                {
                    saleitemlist = new List<xdic>();
                    Object[] goodsdetailload = js["salesitems"] as Object[];
                    foreach (xdic item in goodsdetailload)
                    {
                        xdic goods = new xdic();
                        goods["goodsId"] = item.GetString("barcode");
                        goods["goodsName"] = item.GetString("name") == String.Empty ? "无名" : item.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        goods["quantity"] = 1;
                        goods["price"] = (int)(item.GetDecimal("sum_sell") * 100);
                        goods["unit"] = item.GetString("unit") == "" ? "个" : item["unit"];
                        saleitemlist.Add(goods);
                    }
                }
            }
            catch
            {

            }
            // 构建request
            xdic request = new xdic();
            // Maps the account settings PartnerID, appid, SecretKey, private_key and parm onto the
            // names used by signing, encryption and the URL.
            cfg["shop_channel"] = sys_config["PartnerID"];
            cfg["store_id"] = sys_config["appid"];
            cfg["md5_key"] = sys_config["SecretKey"];
            cfg["aes_secret"] = sys_config["private_key"];
            cfg["url"] = sys_config.GetString("parm");

            //支付
            request["store_id"] = "";//门店号
            request["pos_id"] = ""; //收款终端编号，不允许为空
            request["card_no"] = ""; //扫码支付：用户付款码，领取码
            request["card_pwd"] = ""; // 密码：领取码支付时需要
            request["timestamp"] = ""; //int	时间戳：时间戳，格式：毫秒
            request["busi_type"] = ""; // 业务类型00扫码支付，01领单，02撤销领单，03面对面支付
            request["sign"] = ""; //签名:参数字典序排序，参与签名，释义查看前文签名说明
            //查询
            request["store_id"] = "";//门店号
            request["out_order_id"] = ""; //收款平台订单ID和外部订单ID 必须不为空	
            request["refund_order_id"] = trade_no; //外部退款订单	
            request["timestamp"] = ""; //int	时间戳	时间戳，格式：毫秒
            request["sign"] = ""; //签名	参数字典序排序，参与签名，释义查看前文签名说明
			//退款
			request["store_id"] = "";//门店号
			request["pos_id"] = "";//门店号
			request["out_order_id"] = js["refund_sn"]; //收款平台订单ID和外部订单ID 必须不为空	
			request["refund_order_id"] = trade_no; //外部退款订单	
			request["refund_price"] = js["sum_pay"]; //退款金额	退款金额，单位为分
			request["refund_notify_url"] = ""; //后台通知URL
			request["timestamp"] = ""; //int	时间戳	时间戳，格式：毫秒
			request["sign"] = ""; //签名	参数字典序排序，参与签名，释义查看前文签名说明
			request["store_id"] = "";//门店号
			// A refund names its original order (refund_sn); the others name this order.
			request["out_order_id"] = js.GetString("refund_sn") == string.Empty ? trade_no : js["refund_sn"]; //收款平台订单ID和外部订单ID 必须不为空	
			request["timestamp"] = ""; //int	时间戳	时间戳，格式：毫秒
			request["sign"] = ""; //签名	参数字典序排序，参与签名，释义查看前文签名说明

            //支付
            request["store_id"] = cfg["store_id"];
            request["pos_id"] = organ; //收款终端编号，不允许为空
            request["order_id"] = trade_no;
            request["card_no"] = js["ScanPayNo"]; //扫码支付：用户付款码，领取码
            request["card_pwd"] = js["password"]; // 密码：领取码支付时需要
            request["order_price"] = js["sum_pay"]; //订单开支：订单金额，单位为分
            request["timestamp"] = xapi.timestamp(); //时间戳：时间戳，格式：毫秒
            request["describe"] = subject; //描述
            request["notify_url"] = ""; //后台通知URL
            request["busi_type"] = "00"; // 业务类型00扫码支付，01领单，02撤销领单，03面对面支付
            request["sign"] = ""; //签名:参数字典序排序，参与签名，释义查看前文签名说明
			//券收银
			request["store_id"] = cfg["store_id"];
            request["pos_id"] = organ; //收款终端编号，不允许为空
            request["order_id"] = trade_no;
            request["code"] = js["ScanPayNo"]; //扫码支付：券后台管理系统提供的Code码
            request["order_price"] = js["sum_pay"]; //订单开支：订单金额，单位为分
            request["timestamp"] = xapi.timestamp(); //时间戳：时间戳，格式：毫秒
            request["describe"] = subject; //描述
            request["notify_url"] = ""; //后台通知URL
            request["busi_type"] = "00"; // 业务类型00扫码支付，01领单，02撤销领单，03面对面支付
            request["sign"] = ""; //签名:参数字典序排序，参与签名，释义查看前文签名说明
            //查询 return_query
            if (func == "return_query") request.Remove("out_order_id");//按退货订单查询，必须去掉原订单信息，才能获取到退款原因
			//排除空值和不在请求明细的字段
			script = "," + script.Trim() + ",";
            // ToList snapshots the keys so entries can be removed inside the loop. For
            // createandpay at most store_id, pos_id, order_id, code, order_price, timestamp,
            // describe and busi_type survive, since notify_url and sign are empty here.
            foreach (String key in request.Keys.ToList())
            {
                if (request[key] == null || request[key].ToString() == string.Empty)
                {
                    request.Remove(key);
                    continue;
                }
                if (!script.Contains("," + key.ToLower() + ","))
                {
                    request.Remove(key);
                    continue;
                }
            }
            //计算签名
            xdic map_result = null;
            try
            {
                // The sign is computed over the filtered fields and added afterwards, so it never
                // signs itself.
                sign_result = GenerateSign(request, cfg);
                request["sign"] = sign_result;

                // The signed request JSON is passed with aes_secret to AesEncrypt, and the server
                // receives only that result as ciphertext next to the plain shop_channel.
                reqData = AesEncrypt(xjson.to_string(request), cfg.GetString("aes_secret"));

                xdic request1 = new xdic();
                request1["shop_channel"] = cfg.GetString("shop_channel");
                request1["ciphertext"] = reqData;

                // Each call writes its own file under ResultFiles in a folder per day, named from
                // the order number plus the tick count, so repeated calls for one order do not
                // overwrite each other.
                log = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(log)) Directory.CreateDirectory(log);
                log = log + LogFileName(trade_no) + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                //
                reqData = xjson.to_string(request1);
                // An empty parm setting falls back to the built-in host, and api is appended
                // unchanged.
                reqUrl = (cfg.GetString("url") == string.Empty ? "https://fushop.qihaofu.cn" : cfg.GetString("url")) + api;
                ret = Jalmevik.Forest.n_httpobject.GetWebMethodResult(reqUrl, method, null, reqData, null, "application/json", 2);

                map_result = xjson.to_object(ret) as xdic;
            }
            catch (Exception ex)
            {
                ret = ex.Message + "\r\n" + ex.StackTrace;
                // Only a name-resolution failure during createandpay becomes a reply; any other
                // exception propagates after the finally block has logged it. The synthetic code
                // DNS Error! matches no case below and so ends as WAIT with WAIT_BUYER_PAY.
                if (func == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    map_result = new xdic();
                    map_result["code"] = "DNS Error!";
                    map_result["err_msg"] = ex.Message.Replace("'", "");
                    dnsError = true;
                }
                else throw ex;
            }
            finally
            {
                //保存记录
                try
                {
                    // password and card_pwd are masked in the copies of js and request, and
                    // reqData is already ciphertext. Write failures are ignored, including the
                    // case where the exception came before the log path was built.
                    File.WriteAllText(log, reqUrl + "\r\n\r\n" +
                         MaskedJson(js, "password", "card_pwd") + "\r\n\r\ndata:\r\n" + MaskedJson(request, "password", "card_pwd") + "\r\n\r\nRequest:\r\n" + reqData +
                         "\r\n\r\nResult:\r\n" + ret + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }
            // SaleMoney in js is reset to the money chosen at the start. A reply shorter than 10
            // characters raises ServerWarningException, whose message asks the user to retry. The
            // DNS case skips both steps.
            if (!dnsError)
            {
                ForestJson.SetItem(js, "SaleMoney", money);
                if (ret == null || ret.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            //和信通
            //2000: 查询成功；
            //2003: 订单号不存在；
            //2005: 处理失败（订单生成失败、交易查询失败）；
            //2051: 签名验证失败;
            //906240: 三方余额不够,需向三方充值;
            //900892: “扫码支付”参数中Code码不能为空
            status = map_result.GetString("msg");
            switch (map_result.GetString("code"))
            {
                case "905120":
                case "900892":
                    trade_no = "ORDER_FAIL";
                    break;
                case "0":
                    //微支付券核销，查询为退券订单表示成功,其它均为同一种值
                    //扫码支付查询为TRADE_CLOSE
                    //微支付退款成功为0，退款失败为1905170
                    if ((func == "return"))
                    {
                        trade_no = "REFUND_SUCCESS";
                        break;
                    }
                    // query follows the dotted path into the nested data object; a result that is
                    // not a string gives an empty string.
                    trade_no = map_result.query("data.tradeStatus") as string ?? "";
                    break;
                default:
                    //提交的参数异常
                    trade_no = map_result.query("data.tradeStatus") as string ?? "";
                    break;
            }
            // This is the value that decides the outcome. For createandpay, return and
            // getcardmoney it is the top-level code, with 200 rewritten to 12; for other Funcs it
            // is data.status when that is a string, else code. Example: a payment reply with code
            // 200 gives 12, which maps to OK below.
            if ((func == "createandpay") || (func == "return") || func == "getcardmoney")
            {
                trade_no = map_result.GetString("code") == "200" ? "12" : map_result.GetString("code"); //返回不同值
            }
            else
            {
                trade_no = map_result.query("data.status") as string ?? map_result.GetString("code");
            }
            // Values are compared upper-cased. 12, 11 and SUCCESS mean success and the listed
            // error codes mean failure. Anything else, including 2 and unknown codes, counts as
            // still pending.
            switch (trade_no.ToUpper()) //数据检查
            {
                case "SUCCESS": //和信通使用12
                case "12":
                case "11":
                    trade_no = "OK"; //和信通使用12
                    // Success rewrites the provider fields into the common names the caller reads,
                    // and reports money instead of any amount in the reply.
                    map_result["code"] = "SUCCESS"; //微信使用200
                    map_result["Status"] = "00";
                    map_result["order_status"] = "SUCCESS"; //和信通使用ORDER_SUCCESS
                    map_result["trade_status"] = "TRADE_SUCCESS"; //微信或支付宝使用SUCCESS
                    map_result["total_amount"] = money;
                    map_result["SaleMoney"] = money;
                    break;
                case "6":
                case "9":
                case "7002":
                case "500013":
                case "11001":
                case "905120":
                case "900892":
                case "2051": //签名验证失败
                    trade_no = "FAIL"; //和信通使用6
                    map_result["code"] = "FAIL"; //微信或支付宝使用FAIL
                    // order_status ends as ORDER_FAIL, because the next assignment replaces this
                    // one.
                    map_result["order_status"] = "FAIL"; //和信通使用ORDER_FAIL
                    map_result["order_status"] = "ORDER_FAIL"; //和信通使用ORDER_FAIL
                    map_result["trade_status"] = "TRADE_CLOSED"; //微信或支付宝使用
                    break;
                case "2":
                default:
                    //资金变化。银联：下单后未支付。
                    trade_no = "WAIT"; //和信通使用2
                    // A pending query becomes FAIL once three minutes have passed since busdate:
                    // busdate 10:00 is still WAIT at 10:02:59 and FAIL from 10:03:00. An
                    // unparsable busdate keeps it WAIT. The inner break leaves the switch, so the
                    // WAIT_BUYER_PAY fields are not set.
                    if (func == "query")
                    {
                        sign_result = ForestJson.GetItem(js, "busdate");
                        if (Jalmevik.Forest.base_function.IsDateTime(sign_result))
                        {
                            if (DateTime.Now >= DateTime.Parse(sign_result).AddMinutes(3))
                            {
                                trade_no = "FAIL"; //和信通使用5
                                map_result["code"] = "FAIL"; //微信或支付宝使用FAIL
                                map_result["order_status"] = "FAIL"; //和信通使用ORDER_FAIL
                                map_result["trade_status"] = "TRADE_CLOSED"; //微信或支付宝使用ORDER_FAIL
                                break;
                            }
                        }
                    }
                    map_result["code"] = "WAIT_BUYER_PAY"; //微信或支付宝使用WAIT_BUYER_PAY
                    map_result["order_status"] = "TRADE_SUCCESS"; //和信通使用ORDER_SUCCESS
                    map_result["trade_status"] = "WAIT_BUYER_PAY"; //微信或支付宝使用WAIT_BUYER_PAY
                    break;
            }
            // retcode carries the normalized OK, FAIL or WAIT; sub_msg copies whatever Message the
            // reply holds at this point.
            map_result["retcode"] = trade_no;
            map_result["SaleMoney"] = money;
            map_result["total_amount"] = money;
            map_result["sub_msg"] = map_result["Message"]; //如果显示中文需要转码
            map_result["PayMent"] = PayMent; //微支付标识
            // Card fields are read from data for every Func; card_id and card_face both take
            // data.card_no.
            map_result["card_money"] = map_result.query("data.balance");
            map_result["card_id"] = map_result.query("data.card_no");
            map_result["card_face"] = map_result.query("data.card_no");
            // A successful cancel also reports Status 09 and a cancelled message; cancel goes
            // through the refundOrder endpoint like return.
            if (func == "cancel")
            {
                if (trade_no == "OK")
                {
                    map_result["Status"] = "09"; //09表示取消了
                    map_result["Message"] = "订单已取消!";
                }
            }
            return map_result;
        }

        /// <summary>
        /// Replaces each character not allowed in file names with an underscore, so an order number
        /// such as A/B gives the file name A_B.
        /// </summary>
        private static string LogFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            return name;
        }

        /// <summary>
        /// Copies the top-level entries into a new dictionary before masking, so the caller's
        /// dictionary keeps its real values. Keys whose value is null or empty stay unmasked, so
        /// the log still shows whether a password was given.
        /// </summary>
        private static string MaskedJson(xdic source, params string[] keys)
        {
            xdic copy = new xdic();
            foreach (String key in source.Keys.ToList()) copy[key] = source[key];
            foreach (String key in keys)
            {
                if (copy[key] != null && copy[key].ToString() != string.Empty) copy[key] = "******";
            }
            return xjson.to_string(copy);
        }

        /// <summary>
        /// Sorts the parameters by key, joins them as key=value&amp;, appends key= with md5_key and
        /// upper-cases the MD5 result. Example: store_id=S1 and order_id=A with key K hash
        /// order_id=A&amp;store_id=S1&amp;key=K. It removes sign from the passed dictionary itself,
        /// and OnlinePay has already dropped null and empty values.
        /// </summary>
        public string GenerateSign(xdic rq, xdic cfg)
        {
            StringBuilder sb = new StringBuilder();
            string sign = string.Empty;
            //从rq中移除sign参数
            rq.Remove("sign");
            //按参数名进行排序
            var paras = rq.OrderBy(row => row.Key);
            //遍历参数 拼接成string
            foreach (var para in paras)
            {
                sb.Append(para.Key).Append("=").Append(para.Value.ToString()).Append("&");

            }
            //拼接key 并进行md5加密
            sb.Append("key=").Append(cfg.GetString("md5_key"));
            sign = xapi.md5(sb.ToString()).ToUpper();
            return sign;
        }
        /// <summary>
        /// The file check runs on every call. On first use it loads SMx.dll from the application
        /// folder, creates an instance of the named type and caches Encrypt. The result is cast to
        /// string, so a non-string return gives null.
        /// </summary>
        public string EncryptData(xdic request, xdic cfg)
        {
            string filename = string.Empty;
            filename = NoName.ApplicationPath + "\\SMx.dll"; if (!File.Exists(filename)) throw new Exception("系统运行库文件不存在!");
            if (__Encrypt == null)
            {
                Assembly assembly = Assembly.LoadFile(filename);
                Type type = assembly.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(type);
                //动态加载方法Encrypt
                __Encrypt = type.GetMethod("Encrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            }
            if (__Encrypt == null) throw new Exception("系统运行库加载失败!");
            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as String;
        }
        /// <summary>
        /// Works like EncryptData for the Decrypt method, loading the assembly on its own first use
        /// and replacing the shared instance.
        /// </summary>
        public string DecryptData(xdic request, xdic cfg)
        {
            string filename = string.Empty;
            filename = NoName.ApplicationPath + "\\SMx.dll"; if (!File.Exists(filename)) throw new Exception("系统运行库文件不存在!");
            if (__Decrypt == null)
            {
                Assembly assembly = Assembly.LoadFile(filename);
                Type type = assembly.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(type);
                //动态加载方法Decrypt
                __Decrypt = type.GetMethod("Decrypt", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            }
            if (__Decrypt == null) throw new Exception("系统运行库加载失败!");
            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as String;
        }

        /// <summary> 查询当前状态 </summary>
        /// <param name="js">输入参数</param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            if (js.GetString("Func") != "return_query") js["Func"] = "query";
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));
            Object obj = this.OnlinePay(js);
            return obj;
        }

        /// <summary>
        /// Uses billid as order_sn and runs OnlinePay's cancel path, whose success adds Status 09.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            Object obj = this.OnlinePay(js);
            return obj;
        }

        //部分实例更改接口和显示接口
        public override string GetErrorReturnMessage(Exception ex)
        {
            //400  出错返回码，此返回码表示此次接口调用出错 
            //406  返回状态码 
            //500  返回信息    出错信息 
            //01   返回数据 
            String result = string.Empty;
            result = "FAIL\n";
            result += "Status:01,Message:" + ex.Message;
            return result; //这种返回方式只能收银台退出
        }


        //此处为必须添加代码
        public override string ExecFunction(Object ls_input)
        {
            return this.DllExecuteOnlinePay(ls_input);
        }
    }
}
