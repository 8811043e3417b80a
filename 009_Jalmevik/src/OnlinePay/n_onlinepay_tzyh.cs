/*
 * Sends scan-to-pay sales, status queries, refunds and order closes to a bank payment gateway, and
 * turns the gateway's reply into the status fields the rest of the program reads. OnlinePay builds
 * one request body from the sale data in js, keeps only the fields the chosen function lists, and
 * passes it to PostRequest. PostRequest first makes sure a cached access token is valid, then
 * calls methods of a client library loaded by reflection. GetOnlinePayResult and OnlinePayCancel
 * only set the function and order number before calling OnlinePay. The token, its expiry, the
 * random key from the token reply and the reflected methods are static, so every instance shares
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using g;
using Jalmevik;
using Jalmevik.Forest;
using System.Reflection;
using System.Web.Security;


namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_tzyh : n_onlinepay
    {
        /// <summary>
        /// Shared by all instances; PostRequest fetches a new token when this is empty or
        /// ExpireDate is under five minutes away.
        /// </summary>
        internal static string access_token { set; get; }
        /// <summary>
        /// Starts at MinValue, so the first PostRequest always requests a token.
        /// </summary>
        internal static DateTime ExpireDate { set; get; } = DateTime.MinValue;
        /// <summary>
        /// Gateway base address with no trailing slash, so paths that start with "/" can be
        /// appended directly.
        /// </summary>
        internal string url { set; get; } = "";
        public n_onlinepay_tzyh()
        {
            // The client library makes the requests itself: the gateways setting is applied here.
            this.url = Jalmevik.Forest.n_httpobject.GatewayUrl("https://ebanktest.tzcb.com:8111").TrimEnd('/');
        }

        /// <summary>
        /// Every gateway function runs through this method, selected by js "Func" or, if that is
        /// empty, "PayType". It normalises the order number and amount, builds the body for that
        /// function, sends it, logs the exchange, and maps the reply status to retcode OK, FAIL or
        /// WAIT.
        /// </summary>
        public override object OnlinePay(xdic js)
        {
            string lsa = string.Empty;
            string nonce_str = string.Empty;
            string lspayStyle = string.Empty;
            string path = string.Empty;
            string lsResult = string.Empty;
            string lsSubject = string.Empty;
            string lsResultStatus = string.Empty;

            string lstype = string.Empty;

            string lsTemp = string.Empty;
            string lsorgan = string.Empty;

            string out_trade_no = string.Empty;

            string lsfunc = string.Empty;

            double dec_money = 0;

            string aesKeyString = string.Empty;
            string nonce_str1 = string.Empty;

            string ls_url = string.Empty;

            DateTime dt = System.DateTime.Now;

            string signature = string.Empty;
            string data = string.Empty;
            string msg = string.Empty;

            string lstp = "";

            xdic lsparm = new xdic();

            //应收
            if (lsSubject == string.Empty) lsSubject = "微信支付付款";
            ForestJson.SetItem(js, "subject", lsSubject);


            //随机生成 nonce_str
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            lsTemp = ForestJson.GetItem(js, "SaleMoney");
            // The amount returned as SaleMoney on success comes from SaleMoney, or from sum_pay
            // when SaleMoney is empty or not numeric.
            if (lsTemp == string.Empty || !base_function.IsNumber(lsTemp)) lsTemp = ForestJson.GetItem(js, "sum_pay");
            out_trade_no = ForestJson.GetItem(js, "order_sn");
            // The length check comes before the billid fallback, so an order_sn longer than 20
            // characters is rejected but a long billid is not.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            //下单外部单号
            nonce_str = js.GetString("nonce_str");

            //赋值传传函数类型 func
            lsfunc = ForestJson.GetItem(js, "Func");
            if (lsfunc == string.Empty) lsfunc = ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from the first non-empty key in this order: total_fee, SaleMoney,
            // pay_total, Total. It becomes trxAmt in the request body.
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
            // For a new sale whose order number is shorter than 10 characters, a 20-digit one is
            // made. With an 18-digit tick count, 20 - 18 = 2, so the number is the first two
            // digits of the year followed by the ticks.
            if (out_trade_no.Length < 10 && lsfunc == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                lsResult = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = lsResult + out_trade_no;

                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }

            lsorgan = ForestJson.GetItem(js, "organ");
            if (lsorgan == string.Empty && Options != null) { ForestJson.SetItem(js, "organ", Options.GetString("Main", "Organ")); }
            if (ForestJson.GetItem(js, "organ") == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            xdic lsaccesstokenconditions = new xdic();

            // The first two digits of the scanned payment code decide the payment name returned in
            // "payment". A code not in the list leaves it empty, and a one-character code makes
            // Substring throw.
            lspayStyle = ForestJson.GetItem(js, "ScanPayNo");
            if (lspayStyle != string.Empty)
            {
                //支持自动识别(支付宝，微信，QQ钱包，京东钱包)
                //28(支付宝)
                //10(微信被扫)	11(QQ钱包被扫)	12(京东钱包被扫)	13(支付宝被扫)	14(银联云闪付被扫)	15(数币被扫)
                //62(银联云闪付被扫)	01(数币被扫)
                switch (lspayStyle.Substring(0, 2))
                {

                    case "28":
                        lstype = "支付宝";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        lstype = "微支付";
                        break;
                    case "62":
                        lstype = "银联云闪付";
                        break;
                    case "01":
                        lstype = "数币";
                        break;
                }
            }

            // Each sale line is changed in place into the gateway's goods fields. The price is the
            // line total divided by the quantity, rounded to two places; for example, 10 / 3 gives
            // 3.33. A zero amount makes this division throw.
            object[] salesitems = js["salesitems"] as object[];
            if (salesitems != null)
            {
                foreach (xdic sub in salesitems)
                {
                    sub["goods_id"] = sub["barcode"];
                    sub["goods_name"] = sub["name"];
                    sub["quantity"] = sub.GetDecimal("amount");
                    sub["price"] = Math.Round((sub.GetDecimal("sum_sell") / sub.GetDecimal("amount")), 2);

                }

            }

            //根据类型判断url 参数
            switch (lsfunc)
            {
                // A sale needs a positive numeric cur_pay. That value is also copied into Total.
                case "createandpay":
                    string sumVal = ForestJson.GetItem(js, "cur_pay");
                    if (sumVal == string.Empty || !base_function.IsNumber(sumVal)) throw new Exception("微支付不允许空刷！");
                    dec_money = double.Parse(sumVal);
                    if (dec_money <= 0) throw new Exception("收银金额错误！");
                    sumVal = ForestJson.GetItem(js, "cur_pay");
                    if (base_function.IsNumber(sumVal)) js["Total"] = sumVal;
                    // lsa lists the body fields this function may send, separated by commas; the
                    // filter further down removes any key not named here.
                    lsa = ",orderNo,orderSource,trxAmt,currency,transType,tradeMerCstNo,platMerCstNo,businessCstNo,goodsInfo,payReturnUrl,payNotifyUrl,payerName,payerMobileNo,needLedger,coreCorCstNo,agreeNo,expiredTime,payCertType,payCertNo,payType,clientIp,riskClientImei,riskClictMac,identityNo,identityName,businessCstNo,platMerCstNo,orderList,paySource,authCode,terminalIp,terminalId,terminalVersion,cashierId,cashierName,userRole,";
                    path = "/ApiGateWay/apihandle/prod/1.0/allMicroPay";
                    break;
                case "query":
                    /// 订单查询参数
                    lsa = ",orderFlowNo,platMerCstNo,";
                    path = "/ApiGateWay/apihandle/prod/1.0/payQueryOrder";
                    break;
                case "return":
                    /// 退款参数
                    lsa = ",oldPayOutOrderNo,refundOrderNo,trxSendTime,platMerCstNo,refundOrdTransAmt,notifyURL,";
                    path = "/ApiGateWay/apihandle/prod/1.0/payRefund";
                    break;
                case "return_query":
                    /// 退款订单查询参数
                    lsa = ",organiz_no,mer_no,mer_order_id,refund_id,";
                    path = "/ApiGateWay/apihandle/prod/1.0/payRefundQuery";
                    break;
                case "cancel":
                case "close":
                    /// 订单撤销（关闭）参数
                    lsa = "organiz_no,mer_no,order_id,mer_order_id,trade_no,cancel_type,efund_amt,refund_notifyurl,r_mer_order_id";
                    path = "/ApiGateWay/apihandle/prod/1.0/payClose";
                    break;
                // An unknown function leaves lsa and path empty, so the filter removes every field
                // and the request goes to the base address alone.
                default:
                    break;
            }

            // Merchant number, keys and terminal id come from sys_config. businessCstNo is a fresh
            // tick count on each call.
            if (sys_config != null)
            {
                lsparm["tradeMerCstNo"] = sys_config["PartnerID"];
                lsparm["platMerCstNo"] = sys_config["PartnerID"];
                lsparm["businessCstNo"] = DateTime.Now.Ticks.ToString();
                lsparm["appsecret"] = sys_config["SecretKey"];
                lsparm["terminalId"] = sys_config["LogID"];
                lsparm["appkey"] = sys_config["OpenID"];
                lsparm["parm"] = sys_config["parm"];
                lsparm["public_key"] = sys_config["public_key"];
                lsparm["private_key"] = sys_config["private_key"];
            }

            //先置空各接口的参数
            foreach (string key in new string[] { "orderFlowNo", "platMerCstNo", "oldPayOutOrderNo", "refundOrderNo", "trxSendTime", "refundOrdTransAmt", "notifyURL", "organiz_no", "mer_no", "mer_order_id", "refund_id", "order_id", "trade_no", "refund_notifyurl" })
            {
                lsaccesstokenconditions[key] = "";
            }
            // The order the query and the close name (their only order fields).
            lsaccesstokenconditions["orderFlowNo"] = lsaccesstokenconditions["mer_order_id"] = js["order_sn"];

            //必须要有的参数
            lsaccesstokenconditions["orderNo"] = js["order_sn"];
            lsaccesstokenconditions["orderSource"] = "00";
            lsaccesstokenconditions["trxAmt"] = js["cur_pay"];
            lsaccesstokenconditions["currency"] = "CNY";
            lsaccesstokenconditions["transType"] = "2001";//（默认2001）2001：微信、2004：银联、2005：支付宝，2017：京东，
            lsaccesstokenconditions["tradeMerCstNo"] = lsparm["tradeMerCstNo"];
            lsaccesstokenconditions["platMerCstNo"] = lsparm["platMerCstNo"];
            lsaccesstokenconditions["businessCstNo"] = lsparm["businessCstNo"];
            lsaccesstokenconditions["goodsInfo"] = salesitems;
            lsaccesstokenconditions["payReturnUrl"] = "www.merchant.example";
            lsaccesstokenconditions["payNotifyUrl"] = "www.merchant.example";
            lsaccesstokenconditions["payerName"] = "张三";
            lsaccesstokenconditions["payerMobileNo"] = "13800000000";
            lsaccesstokenconditions["needLedger"] = "00";
            lsaccesstokenconditions["coreCorCstNo"] = "";
            lsaccesstokenconditions["agreeNo"] = "";
            lsaccesstokenconditions["expiredTime"] = "";
            lsaccesstokenconditions["payCertType"] = "";
            lsaccesstokenconditions["payCertNo"] = "";
            lsaccesstokenconditions["payType"] = "";
            lsaccesstokenconditions["clientIp"] = ("");
            lsaccesstokenconditions["riskClientImei"] = "";
            lsaccesstokenconditions["riskClictMac"] = "";
            lsaccesstokenconditions["identityNo"] = "";
            lsaccesstokenconditions["identityName"] = "";
            lsaccesstokenconditions["businessCstNo"] = lsparm["businessCstNo"];
            lsaccesstokenconditions["platMerCstNo"] = lsparm["platMerCstNo"];
            lsaccesstokenconditions["orderList"] = js["order_sn"];
            lsaccesstokenconditions["paySource"] = "00";//00：扫一扫	01：一码付
            lsaccesstokenconditions["authCode"] = js["ScanPayNo"];// 收款码,数字货币扫码付款必填
            lsaccesstokenconditions["terminalIp"] = "127.0.0.1";
            lsaccesstokenconditions["terminalId"] = lsparm["terminalId"];
            lsaccesstokenconditions["terminalVersion"] = "";
            lsaccesstokenconditions["cashierId"] = "";
            lsaccesstokenconditions["cashierName"] = "";
            lsaccesstokenconditions["userRole"] = "";

            // Both ends get a comma so the IndexOf test can match whole names. For "query",
            // ",orderFlowNo,platMerCstNo," becomes ",,orderflowno,platmercstno,,".
            lsa = "," + lsa.ToLower() + ",";

            //只保留当前接口需要且有值的参数
            foreach (string key in lsaccesstokenconditions.Keys.ToList<string>())
            {
                // A key stays only if lsa names it, ignoring case, and its value is non-empty.
                // After this step, only the fields the function lists and that have values remain
                // in the body.
                if (lsa.IndexOf("," + key.ToLower() + ",") < 0 || lsaccesstokenconditions[key] == null || string.IsNullOrEmpty(lsaccesstokenconditions.GetString(key)))
                {
                    lsaccesstokenconditions.Remove(key);
                }
            }

            path = this.url + path;//接口路径

            // PostRequest reads func to decide whether to make an extra call first.
            lsparm["func"] = lsfunc;

            xdic lsheader = new xdic()
            {
                { "tranDate", DateTime.Now.ToString("yyyyMMdd") },
                { "tranSeq", DateTime.Now.ToString("yyyyMMddHHmmssfff") }
            };
            xdic lsq = new xdic();
            xdic ls_result = new xdic();
            try
            {
                lsparm["url"] = path;
                // Log files go to ResultFiles under the application path, in one folder per day.
                ls_url = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_url)) Directory.CreateDirectory(ls_url);
                dt = DateTime.Now;

                //接口POST请求数据
                lsq = new xdic(new object[] { "reqHeader", lsheader, "reqBody", lsaccesstokenconditions });

                //发送请求的参数
                lsResult = PostRequest(lsq, lsparm);
                // The gateway's "code" decides the outcome. The codes in the first group mark both
                // the order and the refund as status 3, which becomes FAIL below; 4005 marks
                // status 0, which becomes WAIT.
                lsq = g.xjson.to_object(lsResult) as xdic;

                lstp = lsq.GetString("code");
                switch (lstp)
                {

                    case "1000":    //发送失败
                    case "1001":    //请求条件参数为空
                    case "1003":     //sign验签报错
                    case "4004":     //不是有效的证书
                    case "e004":     //交易失败
                    case "1004":     //指定订单号过长
                    case "5000":   //金融支付系统繁忙
                    case "1011":   //查询不到交易流水
                    case "2000":  //待处理！
                    case "4014":   //不支持的认证证书类型
                        ls_result["order_status"] = "3";
                        ls_result["refund_status"] = "3";
                        ls_result["err_msg"] = lsq["msg"];
                        break;
                    case "4005":  //等待用户输入密码！
                        ls_result["order_status"] = "0";
                        ls_result["err_msg"] = "等待用户输入密码!";
                        break;

                    // Any other code is treated as an encrypted reply. The private key and the
                    // signature passed to RSADecrypt give the key string, AesDecrypt uses it on
                    // "data", and the decrypted JSON becomes ls_result.
                    default:
                        //获取结果的signature
                        signature = lsq.GetString("signature");
                        //私钥解析signature得到AESKey
                        aesKeyString = RSADecrypt(lsparm.GetString("private_key"), signature);
                        //通过aes把data解密得到info
                        msg = lsq.GetString("data");
                        data = AesDecrypt(msg, aesKeyString);
                        ls_result = g.xjson.to_object(data) as xdic;

                        break;
                }
            }
            catch (Exception ex)
            {
                lsResult = lsResult + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n";
                // Only a name-resolution failure during a sale becomes a FAIL result. Every other
                // exception is rethrown after the finally block has written the log.
                if (lsfunc == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ls_result = new xdic();
                    ls_result["order_status"] = "3";
                    ls_result["err_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                    ls_result["sub_msg"] = "订单创建失败:" + ex.Message.Replace("'", "");
                }
                else throw ex;
            }
            finally
            {
                //记录支付文件部分
                ls_url = ls_url + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                // Logging errors are swallowed so that a failed file write cannot replace the
                // payment result or the exception.
                try
                {
                    //写入文件
                    File.WriteAllText(ls_url,
                        path + "\r\n\r\n" +
                        g.xjson.to_string(js) +
                        "\r\n\r\nStart:\r\n" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        "\r\n\r\ndata:\r\n" + msg +
                        "\r\n\r\nparm:\r\n" + g.xjson.to_string(lsaccesstokenconditions) +
                        "\r\n\r\nnonce_str:\r\n" + nonce_str1 +
                        "\r\n\r\n请求signature:" + signature +
                        "\r\n\r\npublic_key:\r\n" + lsparm.GetString("public_key") +
                        "\r\n\r\nresult:\r\n" + lsResult +
                        "\r\n\r\ndata通过AES解密得到info:\r\n" + data +
                        "\r\n\r\nEnd:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), Encoding.Default);

                }
                catch { }
            }

            // Refund functions read refund_status from the decrypted reply; all others read
            // order_status.
            if (lsfunc == "return" || lsfunc == "return_query")
            {
                lstp = ls_result.GetString("refund_status");
            }
            else
            {
                lstp = ls_result.GetString("order_status");
            }
            // For a refund query, status 2 is reported as a failure rather than a wait.
            if (lsfunc == "return_query" && lstp == "2") lstp = "3";
            // Mapping: 1 gives OK, 3 gives FAIL, 5 and 6 give FAIL with the trade closed, and 0, 2
            // or anything else gives WAIT. The status fields are written onto lsq, the parsed
            // gateway reply, which is what the method returns.
            switch (lstp)
            {

                case "1":

                    lstp = "OK";
                    lsq["Status"] = "00";
                    lsq["order_status"] = "SUCCESS";
                    lsq["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "3":
                    lstp = "FAIL";
                    lsq["order_status"] = "ORDER_FAIL";
                    lsq["trade_status"] = "ORDER_FAIL";
                    lsq["sub_msg"] = lsq["transStatusDesc"];
                    break;
                case "5":
                case "6":
                    lstp = "FAIL";
                    lsq["code"] = "FAIL";
                    lsq["order_status"] = "FAIL";
                    lsq["order_status"] = lsfunc == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    lsq["trade_status"] = "TRADE_CLOSED";
                    lsq["result_message"] = "订单已撤销";
                    break;
                case "0":
                case "2":
                default:
                    lstp = "WAIT";
                    lsq["order_status"] = "TRADE_SUCCESS";
                    lsq["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            lsq["retcode"] = lstp;
            lsResultStatus = lsq.GetString("err_msg");
            lsq["posid"] = js["posid"];
            lsq["receid"] = js["receid"];
            lsq["receipt"] = js["receipt"];
            lsq["Message"] = lsResultStatus;
            lsq["payment"] = lstype;
            // refund_sn is set from trade_no in the decrypted reply; it is empty when the reply
            // was not decrypted.
            lsq["refund_sn"] = ls_result["trade_no"];
            // A successful cancel reports Status 09 in place of the 00 set above.
            if (lsfunc == "cancel")
            {
                if (lstp == "OK")
                {
                    lsq["Status"] = "09";
                    lsq["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (lstp == "OK") lsq["SaleMoney"] = lsTemp;
            }
            // The encrypted payload and its signature are removed before the reply is returned.
            lsq.Remove("data");
            lsq.Remove("signature");
            Console.WriteLine(g.xjson.to_string(lsq));
            return lsq;


        }

        /// <summary>
        /// Turns a status request into a query call. Func stays return_query only if it already
        /// was; otherwise it becomes query. The order number is taken from billid.
        /// </summary>
        public override object GetOnlinePayResult(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);

            return result;
        }

        /// <summary>
        /// Makes OnlinePay send a close request for the order in billid. The gateway's reply
        /// decides the result.
        /// </summary>
        public override object OnlinePayCancel(xdic js)
        {
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object result = this.OnlinePay(js);

            return result;
        }

        /// <summary>
        /// Builds the failure text with Status 01, for example "FAIL\nStatus:01,Message:timeout".
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string re = string.Empty;
            re = "FAIL\n";
            re += "Status:01,Message:" + ex.Message;

            return re;
        }
        public override string ExecFunction(object ls_input)
        {
            return DllExecuteOnlinePay(ls_input);
        }

        /// <summary>
        /// AES in ECB mode with PKCS7 padding, returned as Base64. The key must be 16, 24 or 32
        /// bytes; the zero IV has no effect in ECB. Empty input returns null.
        /// </summary>
        public override string AesEncrypt(string str, byte[] key)
        {
            if (string.IsNullOrEmpty(str)) return null;

            Byte[] toEncryptArray = Encoding.UTF8.GetBytes(str);

            RijndaelManaged rijndael = new RijndaelManaged()
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7,
                IV = new byte[16],
            };

            ICryptoTransform cTransform = rijndael.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);

            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }
        /// <summary>
        /// The reflected client-library instance and methods are loaded once and kept for the life
        /// of the process.
        /// </summary>
        static object sobj = null;
        static MethodInfo __post = null;
        static MethodInfo __post1 = null;
        /// <summary>
        /// Random key from the last token reply, passed with every data request.
        /// </summary>
        internal static string randomSec = string.Empty;


        /// <summary>
        ///  执行请求
        /// </summary>
        /// <param name="rq">请求体</param>
        /// <param name="c">请求参数</param>
        /// <returns></returns>
        public string PostRequest(xdic rq, xdic c)
        {
            // Each data request goes through the client library. A token is fetched first if
            // needed.
            string tpath = string.Empty;
            string result = string.Empty;

            int i = 0;
            tpath = NoName.ApplicationPath + "\\TZBClient.dll";
            // The client library must be in the application folder, or no request is sent.
            if (!File.Exists(tpath)) throw new Exception("系统运行库文件不存在!");

            xdic resultWriteExe = null;
            string ls_value1;
            string ls_app_key = "", ls_url = "";
            string ls_req = "";
            string ls_public_key = "";
            string ls_pri_key = "";
            if (__post == null)
            {
                Assembly assemblys1 = Assembly.LoadFile(tpath);
                Type type1 = assemblys1.GetType("TZBClient.TZBClient");
                sobj = Activator.CreateInstance(type1);
                __post = type1.GetMethod("clientRequest", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
            }
            if (__post == null) throw new Exception("系统运行库加载失败!");

            ls_app_key = c.GetString("appkey");
            ls_url = c.GetString("url");
            ls_req = g.xjson.to_string(rq);
            ls_public_key = c.GetString("public_Key");
            ls_pri_key = c.GetString("private_key");

            ls_value1 = access_token;
            string ls_value3 = c.GetString("appsecret");

            // The loop body runs exactly once, since i starts at 0.
            while (i < 1)
            {
                // A token is treated as expired five minutes early. With a 30-minute life, one
                // token is reused for about 25 minutes.
                if (string.IsNullOrEmpty(access_token) || ExpireDate < DateTime.Now.AddMinutes(5))
                {
                    if (__post1 == null)
                    {
                        Assembly assemblys1 = Assembly.LoadFile(tpath);
                        Type type1 = assemblys1.GetType("TZBClient.TZBClient");
                        sobj = Activator.CreateInstance(type1);
                        __post1 = type1.GetMethod("tokenRequest", BindingFlags.Public | BindingFlags.Static | BindingFlags.InvokeMethod);
                    }
                    if (__post1 == null) throw new Exception("系统运行库加载失败!");

                    ls_url = this.url + "/ApiGateWay/auth/getToken";

                    // The token request passes the token URL, app key, app secret, a fixed client
                    // address and both keys.
                    result = __post1.Invoke(sobj, new object[] { ls_url, 
                        ls_app_key, 
                        ls_value3, 
                        "192.168.104.019", 
                        ls_public_key, 
                        ls_pri_key }) as string;



                    resultWriteExe = g.xjson.to_object(result) as xdic;

                    // Only retType S together with retCode 00000000 counts as success; any other
                    // reply throws.
                    if (resultWriteExe.GetString("retType") == "S" && resultWriteExe.GetString("retCode") == "00000000")
                    {
                        access_token = resultWriteExe.GetString("token");
                        ExpireDate = DateTime.Now.AddMinutes(30);
                        randomSec = resultWriteExe.GetString("randomSec");

                    }
                    else
                    {
                        throw new Exception("获取access_token失败");
                    }
                    ls_value1 = access_token;
                }
                i++;
            }
            if (string.IsNullOrEmpty(access_token) || ExpireDate < DateTime.Now.AddMinutes(5)) throw new Exception("access_token获取失败!");

            // A sale first posts the body to the merge-order path and ignores that reply; it then
            // posts the same body to the function's own path below. A refund returns the reply
            // from its first post.
            if (c.GetString("func") == "createandpay" || c.GetString("func") == "return")
            {
                switch (c.GetString("func"))
                {
                    case "createandpay":
                        ls_url = this.url + "/ApiGateWay/apihandle/prod/1.0/createMergeOrder";
                        break;
                    case "return":
                        ls_url = this.url + "/ApiGateWay/apihandle/prod/1.0/payRefund";
                        break;
                }

                ls_req = g.xjson.to_string(rq);
                result = __post.Invoke(sobj, new object[] { ls_url, ls_app_key, randomSec, ls_req, ls_public_key, ls_pri_key, ls_value1 }) as string;
                if (c.GetString("func") == "return") return result;
            }
            ls_url = c.GetString("url");
            ls_req = g.xjson.to_string(rq);
            // Query, close and the second step of a sale post the body to the path OnlinePay put
            // in c["url"].
            return __post.Invoke(sobj, new object[] { ls_url, ls_app_key, randomSec, ls_req, ls_public_key, ls_pri_key, ls_value1 }) as string;
        }


    }
}
