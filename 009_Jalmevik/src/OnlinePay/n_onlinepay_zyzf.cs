/*
 * Builds one signed JSON request to a scan-to-pay gateway, posts it, and turns the reply into the
 * status fields the checkout reads. OnlinePay fills defaults into the caller's dictionary js in
 * place (subject, nonce, order number, amount, organ) and infers the wallet from the scanned code.
 * Func picks the endpoint path and the list of allowed field names. Every candidate field goes
 * into mq, which is then cut down to that list, signed and posted. GetOnlinePayResult and
 * OnlinePayCancel only set Func and order_sn from billid before calling OnlinePay, and each call
 * writes its request and reply to a dated text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_zyzf : n_onlinepay
    {

        internal string merchantId { get; set; }


        internal string clientId { get; set; }


        internal string AppSecret { get; set; }

        /// <summary>
        /// Order subject sent with the payment; when null or empty, OnlinePay falls back to the
        /// WeiXin/subject option and then to a fixed default text.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Base address of the gateway; OnlinePay appends the endpoint path chosen from Func just
        /// before posting.
        /// </summary>
        private string url = "https://trade.renren-x.com";

        /// <summary>掌银支付-构造方法</summary> 
        public n_onlinepay_zyzf()
        {
            InterFaceType = "掌银支付";
        }
        /// <summary>掌银支付</summary> 

        public override object OnlinePay(xdic js)
        {
            // Most locals start empty; only those assigned below shape the request, the log file
            // or the returned dictionary.
            string ls_outxml = string.Empty;
            string ls_StrOut = string.Empty;
            string ls_result = string.Empty;
            string ls_error = string.Empty;
            String ls_Desc = string.Empty;
            string ls_url = string.Empty;
            string enumProxyType = "POST";
            String postData = string.Empty;
            string ls_subject = string.Empty;
            string ls_SaleMoney = string.Empty;
            string ls_billid = string.Empty;
            string lcmp_apptype = string.Empty;
            string out_trade_no = string.Empty;
            string refundNo = string.Empty;
            string lcmp_systemflow = string.Empty;
            string lcmp_serviceid = string.Empty;
            string lcmp_randomstr = string.Empty;
            string lcmp_shopcode = string.Empty;
            string status = string.Empty;
            string result = string.Empty;
            string retmsg = string.Empty;
            string orderInfoNo = string.Empty;
            string orderState = string.Empty;
            string orderCancle = string.Empty;
            string sub_msg = string.Empty;
            string sub_code = string.Empty;
            string Message = string.Empty;
            string EntityExtend = string.Empty;
            string refundState = string.Empty;
            string total_fee = string.Empty;
            string Func = string.Empty;
            string xqbbusiSerial = string.Empty;
            string ls_auth_code = string.Empty;
            string ls_subRetcode = string.Empty;
            string ls_subMessage = string.Empty;
            decimal ldec_total = 0;

            // Starts as the caller's payment name; a recognised ScanPayNo prefix further down
            // replaces it, and the result is echoed back as PayMent.
            string ls_payment = ForestJson.GetItem(js, "payment");
            string ls_ScanPayNo = string.Empty;
            string ls_opflag = string.Empty;
            string ls_merchantFreeField = string.Empty;
            xdic mq = new xdic();
            xdic md = new xdic();
            xdic dic = null;
            string signatureStr = string.Empty;
            var fs1 = string.Empty;
            string DataPath = string.Empty;
            DateTime lst = DateTime.Now;

            ls_subject = Subject == null ? string.Empty : Subject;
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";
            ForestJson.SetItem(js, "subject", ls_subject);
            // Appends the tick count to the GUID text with dashes removed and keeps the first 32
            // characters as the nonce.
            ForestJson.SetItem(js, "nonce_str", (base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));
            ls_SaleMoney = ForestJson.GetItem(js, "SaleMoney");
            // An empty or non-numeric SaleMoney is replaced by sum_pay; the original value is
            // written back into js only after a reply is parsed.
            if (ls_SaleMoney == string.Empty || !base_function.IsNumber(ls_SaleMoney)) ls_SaleMoney = ForestJson.GetItem(js, "sum_pay");
            out_trade_no = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit is checked before the billid fallback, so a billid copied in
            // below is never length-checked.
            if (out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            if (out_trade_no == string.Empty)
            {
                out_trade_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = out_trade_no;
            }
            Func = ForestJson.GetItem(js, "Func");
            // An explicit Func takes priority over PayType, which is why the query and cancel
            // wrappers set both.
            if (Func == string.Empty) Func = ForestJson.GetItem(js, "PayType");
            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total; an existing cur_pay is kept as is.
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
            // For a new charge, an order number shorter than 10 characters is replaced by a
            // 20-character one: the tick count plus enough leading characters of the timestamp to
            // reach 20, e.g. 18 tick digits get 2 timestamp characters.
            if (out_trade_no.Length < 10 && Func == "createandpay")
            {
                out_trade_no = DateTime.Now.Ticks.ToString();
                lcmp_systemflow = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - out_trade_no.Length);
                out_trade_no = lcmp_systemflow + out_trade_no;
                ForestJson.SetItem(js, "order_sn", out_trade_no);
            }
            string organ = ForestJson.GetItem(js, "organ");
            if (organ == string.Empty && Options != null)
            {
                organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", organ);
            }
            // The "0000" default goes into js only; the local organ stays empty, but it is not
            // read again.
            if (organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            lcmp_serviceid = string.Empty;
            ls_ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            if (ls_ScanPayNo != string.Empty)
            {
                // The first two digits of the scanned code pick the wallet, and some cases also
                // set pay_type; an unmatched prefix keeps the caller's payment name, and a code
                // shorter than two characters makes Substring throw.
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        ls_payment = "支付宝";
                        js["pay_type"] = "2";
                        break;
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_payment = "微信";
                        js["pay_type"] = "1";
                        break;
                    case "51":
                        ls_payment = "翼支付";
                        break;
                    case "62":
                        ls_payment = "银联云闪付";
                        break;
                    case "01":
                        ls_payment = "数币";
                        break;
                    case "xx":
                        ls_payment = "百度";
                        js["pay_type"] = "3";
                        break;
                }
            }
            // Each Func sets the endpoint path and the comma-separated list of fields that survive
            // filtering; with an unrecognised Func both stay empty, every field is stripped, and
            // GenerateSign throws when it trims its empty builder.
            switch (Func)
            {
                case "createandpay":  // 微支付-创建订单并扣款
                    fs1 = ForestJson.GetItem(js, "cur_pay");
                    // A charge needs a numeric cur_pay greater than zero; an empty or non-numeric
                    // value and a value of zero or less are rejected before any request is built.
                    if (fs1 == string.Empty || !base_function.IsNumber(fs1))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }
                    if (Convert.ToDouble(fs1) <= 0) throw new Exception("收银金额错误！");

                    fs1 = ForestJson.GetItem(js, "cur_pay");
                    // Total is overwritten with cur_pay because the WeChat goods detail below
                    // takes its cost_price from Total.
                    if (base_function.IsNumber(fs1)) js["Total"] = fs1;

                    // The trailing comma is harmless, because the list is wrapped in commas again
                    // before matching.
                    lcmp_apptype = "appCode,authCode,outOrderNo,tradeAmount,deviceSn,bizNo,mchtNo,storeNo,confirmCode,subAppId,userId,isD0,clientIp,clientGps,thirdGoodsTag,thirdGoodsDetail,aliBusinessParams,timestamp,transactionId,notifyUrl,isPushOrder,shareOrderType,sign,";
                    ls_url = "/trade/united/v1/microPay.json";
                    break;
                case "query": // 查询订单
                case "refresh": // 刷新订单
                    lcmp_apptype = "appCode,timestamp,mchtNo,outOrderNo,orderNo,orderType,transactionId,sign";
                    ls_url = "/trade/united/v1/query.json";
                    break;
                case "cancel": // 取消订单
                case "close":  // 关闭订单
                    lcmp_apptype = "appCode,timestamp,mchtNo,outOrderNo,orderNo,orderType,transactionId,sign,";
                    ls_url = "/trade/united/v1/close.json";
                    break;
                case "return": //退款
                    lcmp_apptype = "appCode,timestamp,outRefundNo,outOrderNo,orderNo,refundAmount,deviceSn,mchtNo,storeNo,userId,clientIp,clientGps,orderType,transactionId,sign";
                    ls_url = "/trade/united/v1/openRefund.json";
                    break;
                case "return_query": //退款查询
                    lcmp_apptype = "appCode,timestamp,outRefundNo,refundNo,mchtNo,transactionId,sign";
                    ls_url = "/trade/united/v1/refundQuery.json";
                    break;
            }
            #region 参数对应关系
            // Copies POS field names to gateway-style names inside js; these keys are not posted
            // directly but appear in the request log.
            js["merchant_order_sn"] = js["order_sn"];
            js["type"] = js["pay_type"];
            js["auth_code"] = js["ScanPayNo"];
            js["total_fee"] = js["cur_pay"];
            js["merchant_refund_sn"] = js["order_sn"];
            js["goods_tag"] = "示例商店";
            js["limit"] = 100;
            #endregion
            object[] items1 = null;
            #region 商品数组
            // Goods detail is built only when salesitems holds fewer than 50 entries; with 50 or
            // more, no detail is sent.
            if (js.ContainsKey("salesitems") && (js["salesitems"] as object[]).Length < 50)
            {
                items1 = js["salesitems"] as object[];
                // Each element is cast to xdic by the foreach; null entries are skipped, and the
                // items are renamed in place, so the caller's salesitems change too.
                foreach (xdic item in items1)
                {
                    if (item == null) continue;
                    item["goods_id"] = item.GetString("barcode");
                    item["goods_name"] = item.GetString("name");
                    item["quantity"] = (int)Math.Round(item.GetDecimal("amount"), 0);
                    // Unit price in cents, rounded down: sum_sell 10.00 over amount 3 gives 333.33
                    // and then 333; an amount of 0 makes the decimal division throw.
                    item["price"] = Math.Floor(item.GetDecimal("sum_sell") / item.GetDecimal("amount") * 100);

                    item.Remove("barcode");
                    item.Remove("code");
                    item.Remove("name");
                    item.Remove("amount");
                    item.Remove("sum_sell");
                    // Rounding can turn a fractional amount such as 0.4 into 0, so quantity is
                    // raised to at least 1.
                    if (item.GetInt32("quantity") <= 0) item["quantity"] = 1;
                }
                // WeChat payments get a wrapper with cost_price in cents, the receipt and the
                // goods list, Alipay gets the bare list, and any other wallet gets no detail.
                switch (ls_payment)
                {
                    case "微信":
                    case "微支付":
                        js["detail"] = new xdic(
                                "cost_price", Math.Floor(js.GetDecimal("Total") * 100),
                                "receipt_id", js["receipt"],
                                "goods_detail", items1

                            );
                        break;
                    case "支付宝":
                        js["detail"] = items1;
                        break;
                }
            }
            #endregion

            // The amount reported back is sum_pay with two decimals, e.g. 12.5 becomes "12.50",
            // whatever was charged.
            ls_StrOut = js.GetDecimal("sum_pay").ToString("0.00");
            // Merchant, app and store codes come from sys_config and are shared by every request
            // type through md.
            md["mchtNo"] = sys_config.GetString("PartnerID");
            md["appCode"] = sys_config["appid"];
            md["storeNo"] = sys_config["AgentID"];
            md["deviceSn"] = "";
            md["subAppId"] = "";
            md["userId"] = "";
            md["clientGps"] = "";
            string ls_secret = sys_config.GetString("SecretKey");
            // mq is filled in groups covering every endpoint; a later group that sets the same key
            // replaces the earlier value, and the per-Func list below decides which keys are kept.
            mq["appCode"] = md["appCode"];
            mq["timestamp"] = string.Empty;
            mq["mchtNo"] = md["mchtNo"];
            mq["outOrderNo"] = string.Empty;
            mq["orderNo"] = string.Empty;
            mq["orderType"] = string.Empty;
            mq["transactionId"] = string.Empty;
            mq["sign"] = string.Empty;

            mq["appCode"] = md["appCode"];
            mq["timestamp"] = string.Empty;
            mq["mchtNo"] = md["mchtNo"];
            mq["outOrderNo"] = string.Empty;
            mq["orderNo"] = string.Empty;
            mq["orderType"] = string.Empty;
            mq["transactionId"] = string.Empty;
            mq["sign"] = string.Empty;

            mq["appCode"] = md["appCode"];
            mq["timestamp"] = string.Empty;
            mq["outRefundNo"] = out_trade_no;
            mq["refundNo"] = string.Empty;
            mq["mchtNo"] = md["mchtNo"];
            mq["transactionId"] = string.Empty;
            mq["sign"] = string.Empty;

            mq["appCode"] = md["appCode"];
            mq["timestamp"] = string.Empty;
            mq["outRefundNo"] = out_trade_no;
            mq["outOrderNo"] = string.Empty;
            // A refund names the paid order by the gateway's number, which the POS passes as ScanPayNo.
            mq["orderNo"] = Func == "return" ? js["ScanPayNo"] : string.Empty;
            mq["mchtTradeNo"] = js["ScanPayNo"];
            // Amounts go out in integer cents, with the fraction truncated: 12.345 becomes 1234.
            mq["refundAmount"] = (int)(js.GetDecimal("cur_pay") * 100);
            mq["deviceSn"] = md["deviceSn"];
            mq["mchtNo"] = md["mchtNo"];
            mq["storeNo"] = md["storeNo"];
            mq["userId"] = string.Empty;
            mq["clientIp"] = string.Empty;
            mq["clientGps"] = string.Empty;
            mq["orderType"] = string.Empty;
            mq["transactionId"] = string.Empty;
            mq["sign"] = string.Empty;

            mq["appCode"] = md["appCode"];
            mq["authCode"] = js["ScanPayNo"];
            mq["outOrderNo"] = Func == "return" ? "" : out_trade_no;//退款支付必须是空；
            // Same cents conversion as refundAmount, taken from the same cur_pay value.
            mq["tradeAmount"] = (int)(js.GetDecimal("cur_pay") * 100);
            mq["deviceSn"] = md["deviceSn"];
            mq["bizNo"] = "CM";
            mq["mchtNo"] = md["mchtNo"];
            mq["storeNo"] = md["storeNo"];
            mq["confirmCode"] = xapi.random(1000, 9999).ToString();
            mq["subAppId"] = md["subAppId"];
            mq["userId"] = md["userId"];
            mq["isD0"] = string.Empty;
            mq["clientIp"] = "255.255.255.0";
            mq["clientGps"] = md["clientGps"];
            mq["thirdGoodsTag"] = string.Empty;
            mq["thirdGoodsDetail"] = js["detail"] == null ? "" : xjson.to_string(js["detail"]);
            mq["thirdGoodsDetail"] = js["detail"] == null ? "" : xjson.to_string(js["detail"]);
            mq["aliBusinessParams"] = string.Empty;
            // The timestamp is set last, so this value is the one that gets signed and posted.
            mq["timestamp"] = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            mq["transactionId"] = string.Empty;
            mq["notifyUrl"] = string.Empty;
            mq["isPushOrder"] = string.Empty;
            mq["shareOrderType"] = string.Empty;
            mq["sign"] = string.Empty;

            // With goods lines present, Alipay gets the bare item list and 微支付 gets the wrapped
            // detail; 微信 keeps the detail JSON set above.
            if (items1 != null)
            {
                switch (ls_payment)
                {
                    case "支付宝":
                        mq["thirdGoodsDetail"] = xjson.to_string(items1);
                        break;
                    case "微支付":
                        mq["thirdGoodsDetail"] = xjson.to_string(js["detail"]);
                        break;
                }
            }

            // 签名前去掉接口不需要的字段和空值
            lcmp_apptype = "," + lcmp_apptype + ",";
            // Keys are copied to a list first, because removing entries while enumerating mq.Keys
            // directly would throw.
            List<string> ArrayKeys = mq.Keys.ToList();
            foreach (string key in ArrayKeys)
            {
                // Match is case-insensitive and needs a comma on both sides, so a name that is
                // only part of a listed name is not kept.
                if (lcmp_apptype.ToLower().IndexOf("," + key.ToLower() + ",") < 0)
                {
                    mq.Remove(key);
                }
                else
                {
                    // Listed fields with null or empty values are dropped as well, so they are
                    // neither signed nor posted.
                    if (mq[key] == null || mq[key].ToString() == string.Empty)
                    {
                        mq.Remove(key);
                        continue;
                    }
                    continue;
                }
            }
            signatureStr = string.Empty;
            signatureStr = GenerateSign(mq, ls_secret);
            // The signature is the MD5 of the sorted parameter string plus secret, in upper case;
            // it is added after signing, since GenerateSign removes any existing sign key.
            mq["sign"] = xapi.md5(signatureStr).ToUpper();
            DataPath = string.Empty;
            dic = null;
            try
            {
                // Each call gets its own log file under ResultFiles/<date>, named from the order
                // number and the tick count.
                DataPath = NoName.ApplicationPath + @"\ResultFiles\" + DateTime.Now.ToString("yyyy-MM-dd") + @"\";
                if (!System.IO.Directory.Exists(DataPath)) System.IO.Directory.CreateDirectory(DataPath);
                DataPath = DataPath + out_trade_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                lst = DateTime.Now;
                postData = xjson.to_string(mq);
                // 向目标地址发送请求
                ls_url = url + ls_url;
                // mq is serialised to JSON and posted with an application/json content type.
                ls_outxml = n_httpobject.GetWebMethodResult(ls_url, enumProxyType, null, postData, string.Empty, "application/json");
            }
            catch (Exception er)
            {
                ls_outxml = er.Message + "\r\n\r\n" + er.StackTrace + "\r\n\r\n" + er.InnerException;
                // Only for a new charge, name-resolution, timeout and closed-connection errors
                // become a synthetic failure reply so the checkout can show a message; any other
                // error, and any error for other Func values, is rethrown.
                if (Func == "createandpay" && (er.Message.StartsWith("未能解析此远程名称") || er.Message.StartsWith("The remote name could not be resolve") || er.Message.IndexOf("请求被中止: 操作超时") >= 0 || er.Message.IndexOf("服务器关闭了") >= 0))
                {
                    dic = new xdic();
                    dic["orderState"] = "DNS Error!";
                    dic["refundState"] = "DNS Error!";
                    dic["err_msg"] = "订单创建失败:" + er.Message.Replace("'", "");
                    dic["sub_msg"] = "订单创建失败:" + er.Message.Replace("'", "");
                }
                else
                {
                    throw er;
                }
            }
            finally
            {
                try
                {
                    // Logging runs on success and failure, and the secret is replaced by asterisks
                    // in the logged signature string; errors while writing are swallowed so they
                    // cannot change the result.
                    System.IO.File.WriteAllText(DataPath, ls_url +
                        "\r\n\r\nRequest:\r\n" + xjson.to_string(js) +
                        "\r\n\r\ndata:\r\n" + xjson.to_string(mq) +
                        "\r\n\r\nsignatureStr:\r\n" + (string.IsNullOrEmpty(ls_secret) ? signatureStr : signatureStr.Replace(ls_secret, "******")) +
                        "\r\n\r\npost:\r\n" + postData +
                        "\r\n\r\nResult:\r\n" + ls_outxml +
                        "\r\n\r\nEnd:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), System.Text.Encoding.Default);
                }
                catch
                {
                }
            }
            if (dic == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_SaleMoney);

                // A missing reply, or one under 10 characters, raises ServerWarningException
                // asking the operator to fetch the result again.
                if (ls_outxml == null || ls_outxml.Length < 10) throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
                dic = xjson.to_object(ls_outxml) as xdic;
            }
            // Status starts at "01"; resultCode "1" gives success with Status "00", "0" gives
            // ORDER_FAIL, and any other value falls into the waiting branch.
            dic["Status"] = "01";
            result = dic.GetString("resultCode");
            switch (result)
            {
                case "0":
                    result = "ORDER_FAIL";
                    dic["code"] = "ORDER_FAIL";
                    dic["order_status"] = "ORDER_FAIL";
                    dic["trade_status"] = "ORDER_FAIL";
                    break;
                case "1":
                    result = "OK";
                    dic["code"] = "SUCCESS";
                    dic["Status"] = "00";
                    dic["order_status"] = "SUCCESS";
                    dic["trade_status"] = "TRADE_SUCCESS";
                    break;
                case "2":
                case "3":
                // The synthetic network-failure reply sets no resultCode, so it reaches this
                // branch unless the lookup yields "0" or "1".
                default:
                    result = "WAIT";
                    dic["result_message"] = "正在等待用户输入密码！";
                    dic["rspMsg"] = "正在等待用户输入密码！";
                    dic["code"] = "WAIT_BUYER_PAY";
                    dic["order_status"] = "TRADE_SUCCESS";
                    dic["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }
            dic["retcode"] = result;
            Message = dic.GetString("message");
            dic["Message"] = Message;
            dic["sub_msg"] = Message;
            dic["PayMent"] = ls_payment;
            dic["SaleMoney"] = ls_StrOut;
            dic["total_amount"] = ls_StrOut;
            // A successful cancel or close reports Status "09" with a cancelled message instead of
            // "00".
            if (Func == "cancel" || Func == "close")
            {
                if (result == "OK")
                {
                    dic["Status"] = "09";
                    dic["Message"] = "订单已取消!";
                }
            }
            return dic;
        }
        /// <summary>按键名排序拼接参数并附加密钥,生成待签名串</summary> 
        public string GenerateSign(xdic rq, string pfxFile, string as_pwd = "", string as_type = "")
        {
            string sign = string.Empty;
            StringBuilder sb = new StringBuilder();

            // Removing sign changes the caller's dictionary; OnlinePay puts the sign back after
            // hashing.
            rq.Remove("sign");
            // Keys are sorted with the default string ordering, and the values arrive already
            // filtered, so none is null.
            var sd = from row in (rq) orderby row.Key select row;
            foreach (var item in sd)
            {
                sb.Append(item.Key + "=" + item.Value.ToString() + "&");
            }
            // Drops the trailing '&' and then appends the secret with no separator: {appCode=A,
            // mchtNo=M} with secret S gives "appCode=A&mchtNo=MS".
            sb.Length--;
            sb.Append(pfxFile);
            
            sign = sb.ToString();
            return sign;
        }


        /// <summary>掌鹰查询订单唯一标识</summary> 
        public override object GetOnlinePayResult(g.xdic js)
        { 
            ForestJson.SetItem(js, "PayType", "query");
            // A caller asking for return_query keeps it, and every other Func becomes query, since
            // Func wins over PayType in OnlinePay.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            // Queries look the order up by billid, replacing any order_sn the caller set.
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            object as_return = OnlinePay(js);
            return as_return;
        }
        /// <summary>掌鹰取消订单</summary> 
        public override object OnlinePayCancel(g.xdic js)
        {
            // Sets both PayType and Func to cancel so OnlinePay takes the close endpoint, using
            // billid as the order number.
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));

            //下订单
            object as_return = OnlinePay(js);
            return as_return;
        }
        /// <summary>获取一个错误返回信息</summary> 
        public override string GetErrorReturnMessage(Exception ex)
        {
            string lc_string = string.Empty;
            //此处是错误返回信息
            lc_string = "FAIL\n";
            // Uses the same "01" failure status code that OnlinePay puts in its replies.
            lc_string += "Status:01,Message:" + ex.Message;
            return lc_string;
        }

        public override string ExecFunction(object ls_input)
        {
            // Hands the raw input to the base class's DllExecuteOnlinePay and returns its string
            // unchanged.
            return DllExecuteOnlinePay(ls_input);
        }
    }
}
