/*
 * Builds, signs, encrypts and posts a request to a payment gateway for a scan-to-pay sale, a
 * status query, a reversal or a refund, then maps the decrypted reply onto the status fields the
 * caller reads. OnlinePay does all of this: it normalises fields in the input dictionary js, picks
 * a service type, a field whitelist and a transaction id from Func (or PayType), fills and prunes
 * the request fields, merges them with a fixed header block, signs and encrypts through reflection
 * helpers, posts, logs, and translates the reply. GetOnlinePayResult and OnlinePayCancel only
 * rewrite Func, PayType and order_sn in js before calling OnlinePay. The three reflection helpers
 * share the static sobj instance and cache one MethodInfo each for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Security;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Security.Policy;
using System.Security.Principal;
using System.Reflection;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_cqyh: n_onlinepay
    {
        internal String appCode { get; set; }
        internal String branchId { get; set; }
        internal String PfxFile { get; set; }

        internal String AppSecret
        {
            get;
            set;
        }
        internal String Password
        {
            get;
            set;
        }
        internal String MchtNo
        {
            get;
            set;
        }
        internal String SubMerchantId
        {
            get;
            set;
        }
        internal String AreaInfo
        {
            get;
            set;
        }

        /// <summary>
        /// When Subject is neither null nor empty, OnlinePay sends it as the product description
        /// ahead of the WeiXin/subject option and the built-in default text.
        /// </summary>
        public String Subject { get; set; }

        public n_onlinepay_cqyh()
        {
            InterFaceType = "河南农信";
        }

        /// <summary>
        /// sobj is the SMx.valmetro instance passed to every reflected call. __make caches the
        /// GenerateSign lookup. Both are static, so all instances in the process share them, and
        /// both stay null until the first GenerateSign call.
        /// </summary>
        private static Object sobj = null;
        static System.Reflection.MethodInfo __make = null;
        public override object OnlinePay(g.xdic js)
        {
            String ls_result = string.Empty;
            String ls_private_key_path = string.Empty;
            String ls_product_id = string.Empty;
            String ls_client_ip = string.Empty;
            String ls_msg_id = string.Empty;

            String ls_method = "POST";

            String ls_post = string.Empty;
            String ls_bodyall = string.Empty;
            String ls_busdate = string.Empty;
            String ls_subject = string.Empty;
            String ls_demoname = string.Empty;
            String ls_msg = string.Empty;
            String ls_errmsg = string.Empty;
            String ls_redirect_url = string.Empty;
            String ls_notify_url = string.Empty;
            String ls_signtext = string.Empty;
            String ls_signature = string.Empty;
            String ls_organ_id = string.Empty;
            String ls_cur_pay = string.Empty;
            Double ldb_final_price = 0;
            String ls_time_out = string.Empty;
            String ls_mobile_no = string.Empty;
            String ls_mch_id = string.Empty;
            String ls_secret = string.Empty;
            String ls_out_order_no = string.Empty;
            String ls_out_pay_order_no = string.Empty;
            String ls_total_amount = string.Empty;
            String ls_branch_id = string.Empty;
            String ls_provice_code = string.Empty;
            String ls_city_code = string.Empty;
            String ls_channel_key = string.Empty;
            // Starts as the caller's payment label. A recognised ScanPayNo prefix below can
            // overwrite it, and the final value is returned as PayMent.
            String ls_pay_type = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            String ls_remote_ip = string.Empty;
            String ls_ifmode = string.Empty;

            String ls_log_dir = string.Empty;
            
            g.xdic ldic_jsonnew = new g.xdic();
            g.xdic ldic_bodydata = new g.xdic();
            g.xdic ldic_humpback = new g.xdic();

            String ls_orig_billid = string.Empty;


            // The subject falls back from the Subject property, to the WeiXin/subject option when
            // Options is set, to a fixed default. It is also written into js and sent as
            // ProductDesc.
            ls_subject = (Subject == null ? string.Empty : Subject);
            if (ls_subject == string.Empty && Options != null) ls_subject = Options.GetString("WeiXin", "subject");
            if (ls_subject == string.Empty) ls_subject = "微信支付付款";

            Jalmevik.Forest.ForestJson.SetItem(js, "subject", ls_subject);

            // Substring(0, 32) throws if the GUID text and tick count joined together are shorter
            // than 32 characters.
            Jalmevik.Forest.ForestJson.SetItem(js, "nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // The original amount is kept here and written back into js and into the result near
            // the end, so the caller sees the same SaleMoney it passed in. SaleMoney is used when
            // it is numeric; otherwise sum_pay is used.
            ls_total_amount = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");
            if (ls_total_amount == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_total_amount))
                ls_total_amount = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");

            if ((ls_total_amount != string.Empty ? 0 : 0) != 0)
                Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", (double.Parse(ls_total_amount) * 100).ToString("0"));

            ls_out_order_no = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");
            // A caller-supplied order_sn longer than 20 characters aborts the call before any
            // request is built.
            if (ls_out_order_no.Length > 20)
                throw new Exception("订单号长度超长!");
            if (ls_out_order_no == string.Empty)
            {
                ls_out_order_no = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_out_order_no;
            }

            // Func selects the operation, and PayType is read only when Func is empty. The switch
            // below recognises createandpay, query, refresh, close, cancel, return and
            // return_query.
            ls_organ_id = Jalmevik.Forest.ForestJson.GetItem(js, "Func");
            if (ls_organ_id == string.Empty)
                ls_organ_id = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");

            // cur_pay is filled from the first non-empty of total_fee, SaleMoney, pay_total and
            // Total, and only when the caller left it empty.
            if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["SaleMoney"];
                }
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["pay_total"];
                }
                if (Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay") == string.Empty)
                {
                    js["cur_pay"] = js["Total"];
                }
            }

            // A new sale whose order number is shorter than 10 characters gets a generated
            // 20-character number. With the current 18-digit tick count, the timestamp is cut to
            // 20 - 18 = 2 characters (the "20" of the year), so the result is "20" followed by the
            // 18 tick digits.
            if (ls_out_order_no.Length < 10 && ls_organ_id == "createandpay")
            {
                ls_out_order_no = DateTime.Now.Ticks.ToString();
                ls_busdate = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_out_order_no.Length);
                ls_out_order_no = ls_busdate + ls_out_order_no;

                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", ls_out_order_no);
            }

            // The organ code falls back to the Main/Organ option and then to "0000". Each fallback
            // is written into js, so later readers of js see a value.
            ls_branch_id = Jalmevik.Forest.ForestJson.GetItem(js, "organ");
            if (ls_branch_id == string.Empty)
            {
                ls_branch_id = Options.GetString("Main", "Organ");
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", ls_branch_id);
            }
            if (ls_branch_id == string.Empty)
                Jalmevik.Forest.ForestJson.SetItem(js, "organ", "0000");

            // The first two characters of the scanned code select the wallet label, and for some
            // wallets the pay_type code. A one-character ScanPayNo makes Substring throw. Unknown
            // prefixes leave both values unchanged.
            ls_out_pay_order_no = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");
            if (ls_out_pay_order_no != string.Empty)
            {
                switch (ls_out_pay_order_no.Substring(0, 2))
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
                    case "01":
                        ls_pay_type = "数币";
                        break;
                    case "xx":
                        ls_pay_type = "百度";
                        js["pay_type"] = "3";
                        break;
                    default:
                        break;
                }
            }

            // This dictionary holds the underscore-prefixed header fields. The transaction id
            // chosen below also becomes the last path segment of the request URL.
            ldic_humpback = new g.xdic();

            // Each case sets three values: the comma-separated whitelist of request field names
            // (ls_busdate is reused for this), the gateway service type (ls_post), and the
            // transaction id. An unknown operation leaves the whitelist empty, so every request
            // field is pruned and the URL ends with an empty transaction id.
            switch (ls_organ_id)
            {
                case "createandpay":
                    // A sale needs a numeric, positive cur_pay. For example, "abc" and an empty
                    // value both throw the first error, and "0" throws the second.
                    ls_cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    if (ls_cur_pay == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
                        throw new Exception("微支付不允许空刷！");

                    ldb_final_price = double.Parse(ls_cur_pay);
                    if (ldb_final_price <= 0)
                        throw new Exception("收银金额错误！");

                    ls_cur_pay = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    // The validated sale amount is copied into Total.
                    if (Jalmevik.Forest.base_function.IsNumber(ls_cur_pay))
                        js["Total"] = ls_cur_pay;

                    ls_busdate = "ServiceType,Version,Charset,MerchantNo,MerchantName,TradeNo,DeviceInfo,ProductDesc,TerminalInfo,location,network_license,terminal_type,terminal_id,serial_num,encrypt_rand_num,secret_text,app_version,terminal_ip,mobile_country_cd,mobile_net_num,icc_id,location_cd1,lbs_num1,lbs_signal1,location_cd2,lbs_num2,lbs_signal2,location_cd3,lbs_num3,lbs_signal3,telecom_sys_id,telecom_net_id,telecom_lbs,telecom_lbs_signal,CommodityMsg,HbFqNum,HbFqSellerPercent,SubAppId,AddtionInfo,NeedReceipt,TotalAmt,TerminalIp,DeviceLocation,AuthCode,OrderCreateTime,Expiretime,OperNo,ShopNo,DeviceId,Tag,Str";
                    ls_post = "unified.trade.micropay";

                    ldic_humpback["_TransactionId"] = "OP3136530102000100011500";
                    break;
                case "query":
                case "refresh":
                    ls_busdate = "ServiceType,Version,Charset,MerchantNo,TradeNo,IndentId,Str";
                    ls_post = "unified.trade.query";

                    ldic_humpback["_TransactionId"] = "OP3136530102000100011700";
                    break;
                case "close":
                case "cancel":
                        ls_busdate = "ServiceType,Version,Charset,MerchantNo,TradeNo,Str";
                        ls_post = "unified.micropay.reverse";

                        ldic_humpback["_TransactionId"] = "OP3136530102000100011600";
                        break;
                case "return":
                        ls_busdate = "ServiceType,Version,Charset,MerchantNo,TradeNo,IndentId,OutRefundNo,TotalAmt,RefundAmt,OperNo,Channel,Str,DeviceLocation,AddtionInfo,";
                        ls_post = "unified.trade.refund";

                        ldic_humpback["_TransactionId"] = "OP3136530102000100011800";
                        break;
                case "return_query":
                        ls_busdate = "ServiceType,Version,Charset,MerchantNo,TradeNo,OrderId,OutRefundNo,RefundSourceId,Str,";
                        ls_post = "unified.trade.refundquery";

                        ldic_humpback["_TransactionId"] = "OP3136530102000100011900";
                    break;
                default:
                    break;
            }

            try
            {
                // Sales items are renamed in place to goods fields. The unit price is sum_sell /
                // amount rounded to 2 places, for example 10.00 / 3 = 3.33. Quotes in names become
                // '#', and '&' and '=' are removed. Any exception, such as a zero amount or an
                // item that is not a dictionary, silently stops the loop, and items already
                // converted stay converted. The items stay in js, so they appear in the log file
                // written below.
                if (js["salesitems"] != null && js["salesitems"] is object[])
                {
                    object[] alist = js["salesitems"] as object[];
                    foreach (object aitem in alist)
                    {
                        g.xdic idic = aitem as g.xdic;
                        idic["goodsNo"] = idic["barcode"];
                        idic["goodsName"] = idic.GetString("name") == string.Empty ? "无名" : idic.GetString("name").Replace("\"", "#").Replace("&", "").Replace("=", "");
                        idic["goodsNum"] = idic["amount"];
                        idic["goodsPrice"] = Math.Round(idic.GetDecimal("sum_sell") / idic.GetDecimal("amount"), 2);
                        idic.Remove("barcode");
                        idic.Remove("name");
                        idic.Remove("amount");
                        idic.Remove("sum_sell");
                        idic.Remove("code");
                    }
                }
            }
            catch { }
            
            // cfg carries the sys_config values, under the names the SMx helpers receive, into
            // signing, encryption and decryption. The key file path is resolved against the
            // application folder.
            g.xdic cfg = new g.xdic();

            cfg["MerchantNo"] = sys_config["PartnerID"];
            cfg["TerminalId"] = sys_config["AgentID"];
            cfg["appCode"] = sys_config["appid"];
            cfg["signSn"] = sys_config["LogID"];
            cfg["PfxFile"] = NoName.ApplicationPath + "\\" + sys_config["SecretKey"];
            cfg["sm4PrivateKey"] = sys_config["private_key"];

            // The null-coalesce gives an unrecognised operation an empty transaction id instead of
            // null.
            ldic_humpback["_TransactionId"] = ldic_humpback["_TransactionId"] ?? "";
            ldic_humpback["_MCHTimestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Each call gets a fresh journal number and timestamp in the header block.
            ldic_humpback["_MCHJnlNo"] = g.xapi.nonce();
            ldic_humpback["_ChannelId"] = "OOBP";
            ldic_humpback["_CifSeq"] = "-1";
            ldic_humpback["_locale"] = "zh_CN";
            ldic_humpback["_TerminalId"] = cfg["TerminalId"];
            ldic_humpback["_TerminalName"] = "xxx";
            ldic_humpback["_UserSeq"] = "-1";
            ldic_humpback["_PreCheck"] = "false";

            ldic_jsonnew["ServiceType"] = "";
            ldic_jsonnew["Version"] = "";
            ldic_jsonnew["Charset"] = "";
            ldic_jsonnew["MerchantNo"] = "";
            ldic_jsonnew["TradeNo"] = "";
            ldic_jsonnew["IndentId"] = "";
            ldic_jsonnew["Str"] = "";

            ldic_jsonnew["ServiceType"] = "";
            ldic_jsonnew["Version"] = "";
            ldic_jsonnew["Charset"] = "";
            ldic_jsonnew["MerchantNo"] = "";
            ldic_jsonnew["TradeNo"] = "";
            ldic_jsonnew["Str"] = "";

            ldic_jsonnew["ServiceType"] = "";
            ldic_jsonnew["Version"] = "";
            ldic_jsonnew["Charset"] = "";
            ldic_jsonnew["MerchantNo"] = "";
            ldic_jsonnew["TradeNo"] = "";
            ldic_jsonnew["IndentId"] = "";
            ldic_jsonnew["OutRefundNo"] = js["ScanPayNo"];
            ldic_jsonnew["TotalAmt"] = "???";
            // The refund amount is sum_pay in cents, truncated rather than rounded. For example,
            // 12.345 becomes 1234.
            ldic_jsonnew["RefundAmt"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            ldic_jsonnew["OperNo"] = "";
            ldic_jsonnew["Channel"] = "";
            ldic_jsonnew["Str"] = "";
            ldic_jsonnew["DeviceLocation"] = "";
            ldic_jsonnew["AddtionInfo"] = "";

            ldic_jsonnew["ServiceType"] = "";
            ldic_jsonnew["Version"] = "";
            ldic_jsonnew["Charset"] = "";
            ldic_jsonnew["MerchantNo"] = "";
            ldic_jsonnew["TradeNo"] = "";
            ldic_jsonnew["OrderId"] = "";
            ldic_jsonnew["OutRefundNo"] = js["ScanPayNo"];
            ldic_jsonnew["RefundSourceId"] = "";
            ldic_jsonnew["Str"] = "";

            // This block sets the final values of the shared keys. The pruning loop below then
            // removes every empty value and every name outside the operation's whitelist, so only
            // the non-empty, whitelisted fields are sent.
            ldic_jsonnew["ServiceType"] = ls_post;
            ldic_jsonnew["Version"] = "2.0";
            ldic_jsonnew["Charset"] = "UTF-8";
            ldic_jsonnew["MerchantNo"] = cfg["MerchantNo"];
            ldic_jsonnew["MerchantName"] = "加盟门店";
            ldic_jsonnew["TradeNo"] = js["order_sn"];
            ldic_jsonnew["DeviceInfo"] = "";
            ldic_jsonnew["ProductDesc"] = ls_subject;
            ldic_jsonnew["TerminalInfo"] = "";
            ldic_jsonnew["location"] = "";
            ldic_jsonnew["network_license"] = "";
            ldic_jsonnew["terminal_type"] = "02";
            ldic_jsonnew["terminal_id"] = "";
            ldic_jsonnew["serial_num"] = "";
            ldic_jsonnew["encrypt_rand_num"] = "";
            ldic_jsonnew["secret_text"] = "";
            ldic_jsonnew["app_version"] = "1.0";
            ldic_jsonnew["terminal_ip"] = "";
            ldic_jsonnew["mobile_country_cd"] = "";
            ldic_jsonnew["mobile_net_num"] = "";
            ldic_jsonnew["icc_id"] = "";
            ldic_jsonnew["location_cd1"] = "";
            ldic_jsonnew["lbs_num1"] = "";
            ldic_jsonnew["lbs_signal1"] = "";
            ldic_jsonnew["location_cd2"] = "";
            ldic_jsonnew["lbs_num2"] = "";
            ldic_jsonnew["lbs_signal2"] = "";
            ldic_jsonnew["location_cd3"] = "";
            ldic_jsonnew["lbs_num3"] = "";
            ldic_jsonnew["lbs_signal3"] = "";
            ldic_jsonnew["telecom_sys_id"] = "";
            ldic_jsonnew["telecom_net_id"] = "";
            ldic_jsonnew["telecom_lbs"] = "";
            ldic_jsonnew["telecom_lbs_signal"] = "";
            ldic_jsonnew["CommodityMsg"] = "";
            ldic_jsonnew["HbFqNum"] = "";
            ldic_jsonnew["HbFqSellerPercent"] = "";
            ldic_jsonnew["SubAppId"] = "";
            ldic_jsonnew["AddtionInfo"] = "";
            ldic_jsonnew["NeedReceipt"] = "";
            // The amount in cents is truncated. For example, a sum_pay of 25.999 is sent as 2599.
            // This assignment replaces the earlier TotalAmt value.
            ldic_jsonnew["TotalAmt"] = Math.Truncate(js.GetDecimal("sum_pay") * 100);
            ldic_jsonnew["TerminalIp"] = "255.255.255.0";
            ldic_jsonnew["DeviceLocation"] = "";
            ldic_jsonnew["AuthCode"] = js["ScanPayNo"];
            ldic_jsonnew["OrderCreateTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The order expires two minutes after the creation time on the line above.
            ldic_jsonnew["Expiretime"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            ldic_jsonnew["OperNo"] = "";
            ldic_jsonnew["ShopNo"] = "";
            ldic_jsonnew["DeviceId"] = "";
            ldic_jsonnew["Tag"] = "";
            // Str is a random nonce, so two identical requests never produce the same signed text.
            ldic_jsonnew["Str"] = g.xapi.nonce();

            // Wrapping the list and each key in commas makes the match exact and case-insensitive.
            // For example, "TradeNo" matches ",tradeno," but not part of a longer name. The keys
            // are copied to a list first because removing entries while enumerating the dictionary
            // itself would throw.
            ls_busdate = "," + ls_busdate.ToLower() + ",";
            List<string> keys = ldic_jsonnew.Keys.ToList();
            foreach (string akey in keys)
            {
                if (ldic_jsonnew[akey] == null || ldic_jsonnew[akey].ToString() == string.Empty)
                {
                    ldic_jsonnew.Remove(akey);
                    continue;
                }

                if (!ls_busdate.Contains("," + akey.ToLower() + ","))
                {
                    ldic_jsonnew.Remove(akey);
                    continue;
                }
            }
            // These headers are merged into the signed text below. That happens before
            // Content-Type is removed for the HTTP call, so both header entries are covered by the
            // signature.
            g.xdic ldic_headers =new g.xdic();
            ldic_headers["Content-Type"] = "application/json";
            ldic_headers["charset"] = "UTF-8";


            // signature and payload are added to this block only after ldic_bodydatanew has been
            // built from it, so neither is part of the text being signed.
            g.xdic ldic_head = new g.xdic();
            ldic_head["channelSerialNo"] = DateTime.Now.Ticks.ToString();
            ldic_head["appCode"] = cfg["appCode"];
            ldic_head["version"] = "1.0";
            ldic_head["signSn"] = cfg["signSn"];
            ldic_head["deviceId"] = "123457";
            ldic_head["timestamp"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            ldic_head["algorithm"] = "SM3withSM2";

            // The encrypted payload is built from the header fields and the pruned request fields.
            // When a key appears in both, the value from ldic_jsonnew wins because it is copied
            // second.
            g.xdic ldic_predata =new g.xdic();
            foreach (g.xdic aitem in new object[] { ldic_humpback, ldic_jsonnew })
                foreach (KeyValuePair<string, object> akvp in aitem)
                    ldic_predata[akvp.Key] = akvp.Value;

            // The signing input is the headers, the head block and the payload fields merged into
            // one xdiccqbank. Permutation.Sort turns it into the text passed to GenerateSign.
            Jalmevik.External.valmetro.util.xdiccqbank ldic_bodydatanew = new Jalmevik.External.valmetro.util.xdiccqbank();
            foreach (g.xdic aitem in new object[] { ldic_headers, ldic_head, ldic_predata })
                foreach (KeyValuePair<string, object> akvp in aitem)
                    ldic_bodydatanew[akvp.Key] = akvp.Value;

            String ls_request = string.Empty;
            String ls_result2 = string.Empty;
            g.xdic ldic_result = null;
            bool lb_dns_error = false;
            try
            {
                // Signing must come before ldic_head is serialised. Only the signature and the
                // encrypted payload are added to the head block, so plain request fields reach the
                // gateway only inside the encrypted payload.
                ls_request = Jalmevik.External.valmetro.util.Permutation.Sort(ldic_bodydatanew);
                ls_signature = GenerateSign(ls_request, cfg);
                ldic_head["signature"] = ls_signature;

                ls_signature = EncryptData(ldic_predata, cfg);
                ldic_head["payload"] = ls_signature;
                // The endpoint is chosen by the transaction id set for the operation.
                ls_ifmode = string.Format("https://api.cqcbank.com/openapi/{0}", ldic_humpback["_TransactionId"]);

                // Each call logs to ResultFiles\<date>\<order>_<ticks>.txt. The folder is created
                // before the request so the finally block can write there. If an exception occurs
                // before the path is set, the write fails and is swallowed.
                String ls_logdir = NoName.ApplicationPath + "\\ResultFiles\\";
                ls_logdir = ls_logdir + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!Directory.Exists(ls_logdir))
                    Directory.CreateDirectory(ls_logdir);
                ls_log_dir = ls_logdir + ls_out_order_no + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                ls_bodyall = g.xjson.to_string(ldic_head);
                ldic_headers.Remove("Content-Type");

                // The posted body is the JSON of the head block only: the header fields, the
                // signature and the encrypted payload.
                ls_result = Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_ifmode, ls_method, null, ls_bodyall, ldic_headers,
                    "application/json");
                ldic_result = g.xjson.to_object(ls_result) as g.xdic;

                // Only a reply with code 000000 is decrypted. Its payload string is replaced by
                // the parsed dictionary, which the success branch below reads.
                if (ldic_result.GetString("code") == "000000")
                {
                    ls_result2 = DecryptData(ldic_result, cfg);
                    ldic_result["payload"] = g.xjson.to_object(ls_result2) as g.xdic;
                }
            }
            catch (Exception ex)
            {
                ls_result = ex.Message + "\r\n" + ex.StackTrace;
                // For a new sale only, a name-resolution failure (in the localised or English
                // message) becomes a DNSERROR result, so the sale is reported as failed rather
                // than thrown. Every other exception is rethrown after the log is written.
                if (ls_organ_id == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    ldic_result = new g.xdic();
                    ldic_result["code"] = "DNSERROR";
                    ldic_result["err_msg"] = ex.Message.Replace("'", "");
                    lb_dns_error = true;
                }
                else throw ex;
            }
            finally {
                try
                {
                    // The log records the URL, the caller's js, the header and data blocks, the
                    // posted body, the raw reply or exception text, and the parsed result. A write
                    // failure is ignored so it cannot hide the payment outcome.
                    File.WriteAllText(ls_log_dir, ls_ifmode + "\r\n\r\n" +
                        g.xjson.to_string(js) + "\r\n\r\n" +
                        "header:\r\n" + g.xjson.to_string(ldic_humpback) + "\r\n\r\n" +
                        "data:\r\n" + g.xjson.to_string(ldic_jsonnew) + "\r\n\r\n" +
                        "post:\r\n" + ls_bodyall + "\r\n\r\n" +
                        "Result:\r\n" + ls_result + "\r\n\r\n" +
                        "payload:\r\n" + g.xjson.to_string(ldic_result) + "\r\n\r\n", Encoding.Default);
                }
                catch { }
            }

            // Outside the DNS path, SaleMoney is restored first. A reply shorter than 10
            // characters is treated as transient and raises ServerWarningException, which asks the
            // user to press a key and fetch the result again.
            if (!lb_dns_error)
            {
                Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", ls_total_amount);
                if (ls_result == null || ls_result.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            ls_result = ldic_result.GetString("code");
            // Status starts as "01". Only the success mappings below change it to "00", or to "09"
            // for a cancel.
            ldic_result["Status"] = "01";
            if (ls_result == "DNSERROR")
            {
                //交易失败
                ls_result = "FAIL";
                ldic_result["code"] = "FAIL";
                ldic_result["order_status"] = "FAIL";
                ldic_result["order_status"] = "ORDER_FAIL";
                ldic_result["trade_status"] = "ORDER_FAIL";
                ldic_result["result_code"] = "ORDER_FAIL";
                ldic_result["result_message"] = "支付服务器无法访问!";
                ldic_result["subMsg"] = "支付服务器无法访问!";
            }
            else if (ls_result != "000000")
            {
                //交易失败
                ls_result = "FAIL";
                ldic_result["order_status"] = ls_organ_id == "createandpay" ? "ORDER_FAIL" : "FAIL";
                ldic_result["trade_status"] = "ORDER_FAIL";
            }
            else
            {
                //交易成功
                ldic_result = ldic_result["payload"] as g.xdic;

                if (ldic_result == null)
                    ldic_result = new g.xdic();

                // The order of these checks matters. NeedQuery=Y means the payer is still paying.
                // A new sale succeeds on PayResult 0 with ResultCode 0. Close, cancel and
                // return_query succeed on ResultCode 0 when no TranStatus is returned. Every other
                // case, including query and return, uses TranStatus as given.
                if (ldic_result.GetString("NeedQuery") == "Y")
                {
                    ls_result = "USERPAYING";
                }
                else if (ls_organ_id == "createandpay" && ldic_result.GetString("PayResult") == "0" && ldic_result.GetString("ResultCode") == "0")
                {
                    ls_result = "SUCCESS";
                }
                else if (ldic_result.GetString("TranStatus") == string.Empty && ldic_result.GetString("ResultCode") == "0" &&
                    ",close,cancel,return_query,".Contains("," + ls_organ_id + ","))
                    ls_result = "SUCCESS";
                else
                {
                    ls_result = ldic_result.GetString("TranStatus");
                }
                // An empty status whose error message starts with the order-not-found text is
                // mapped to NOTFOUND, which falls into the ORDER_FAIL group below.
                if (ls_result == string.Empty && ldic_result.GetString("ErrMsg").StartsWith("订单不存在")) ls_result = "NOTFOUND";

                // Gateway statuses collapse into four retcodes: OK for paid or refunded, WAIT for
                // still pending, FAIL for closed, revoked or unknown, and ORDER_FAIL for not
                // found, unpaid, payment error, reversed or refund failed.
                switch (ls_result)
                {
                    case "REVOKED_ERROR":
                    case "":
                    case "USERPAYING":
                        // A revoke error on an order that already has a pay_time longer than 6
                        // characters is treated as paid.
                        if (ls_result == "REVOKED_ERROR" && js.GetString("pay_time").Length > 6)
                        {
                            ls_result = "OK";
                            ldic_result["code"] = "SUCCESS";
                            ldic_result["Status"] = "00";
                            ldic_result["order_status"] = "SUCCESS";
                            ldic_result["trade_status"] = "TRADE_SUCCESS";
                            break;
                        }
                        ls_result = "WAIT";
                        // A pending query is given up three minutes after busdate. For example,
                        // with busdate 10:00:00 a query at 10:03:00 returns FAIL with
                        // TRADE_CLOSED, while one at 10:02:59 still returns WAIT. A refresh is
                        // never timed out here, and neither is a query whose busdate is not a
                        // valid date.
                        if (ls_organ_id == "query")
                        {
                            ls_post = Jalmevik.Forest.ForestJson.GetItem(js, "busdate");
                            if (Jalmevik.Forest.base_function.IsDateTime(ls_post))
                            {
                                if (DateTime.Now >= DateTime.Parse(ls_post).AddMinutes(3))
                                {
                                    ls_result = "FAIL";
                                    ldic_result["code"] = "FAIL";
                                    ldic_result["order_status"] = "FAIL";
                                    ldic_result["trade_status"] = "TRADE_CLOSED";
                                    break;
                                }
                            }
                        }
                        // Pending orders are reported with code WAIT_BUYER_PAY and trade_status
                        // WAIT_BUYER_PAY.
                        ldic_result["code"] = "WAIT_BUYER_PAY";
                        ldic_result["order_status"] = "TRADE_SUCCESS";
                        ldic_result["trade_status"] = "WAIT_BUYER_PAY";
                        break;
                    case "SUCCESS":
                    case "REFUND_SUCCESS":
                    case "REFUND":
                        ls_result = "OK";
                        ldic_result["code"] = "SUCCESS";
                        ldic_result["Status"] = "00";
                        ldic_result["order_status"] = "SUCCESS";
                        ldic_result["trade_status"] = "TRADE_SUCCESS";
                        ldic_result["total_amount"] = ls_total_amount;
                        ldic_result["SaleMoney"] = ls_total_amount;
                        break;
                    case "CLOSED":
                    case "REVOKED":
                        ls_result = "FAIL";
                        ldic_result["code"] = "FAIL";
                        ldic_result["order_status"] = "FAIL";
                        ldic_result["order_status"] = "ORDER_FAIL";
                        ldic_result["trade_status"] = "TRADE_CLOSED";
                        break;
                    case "NOTFOUND":
                    case "REFUND_FAIL":
                    case "NOTPAY":
                    case "PAYERROR":
                    case "REVERSE":
                        ls_result = "ORDER_FAIL";
                        ldic_result["code"] = "ORDER_FAIL";
                        ldic_result["order_status"] = "ORDER_FAIL";
                        ldic_result["trade_status"] = "ORDER_FAIL";
                        break;
                    default:
                        ls_result = "FAIL";
                        ldic_result["code"] = "FAIL";
                        ldic_result["order_status"] = "FAIL";
                        ldic_result["order_status"] = ls_organ_id == "createandpay" ? "ORDER_FAIL" : "FAIL";
                        ldic_result["trade_status"] = "ORDER_FAIL";
                        break;
                }
            }

            // Every path ends here. retcode holds the collapsed result, and the amount fields are
            // overwritten with the caller's original amount.
            ldic_result["retcode"] = ls_result;
            //将订单原金额放回。
            ldic_result["SaleMoney"] = ls_total_amount;
            ldic_result["total_amount"] = ls_total_amount;

            // The gateway's ErrMsg is copied to both Message and sub_msg. It is empty when the
            // reply carried none.
            ls_errmsg = ldic_result.GetString("ErrMsg");
            ldic_result["Message"] = ls_errmsg;
            ldic_result["sub_msg"] = ls_errmsg;
            ldic_result["PayMent"] = ls_pay_type;
            // A successful cancel reports Status 09 instead of the usual success status.
            if (ls_organ_id == "cancel")
            {
                if (ls_result == "OK")
                {
                    ldic_result["Status"] = "09";
                    ldic_result["Message"] = "订单已取消!";
                }
            }
            return ldic_result;
        }
        /// <summary>
        /// Signs through SMx.valmetro.GenerateSign, loaded by reflection from SMx.dll in the
        /// application folder. The MethodInfo is cached in a static field. The instance in sobj is
        /// shared with the encrypt and decrypt helpers, and each helper replaces it when it first
        /// loads.
        /// </summary>
        public string GenerateSign(string ls_data, g.xdic cfg)
        {
            string dllPath = string.Empty;
            dllPath = NoName.ApplicationPath + "\\SMx.dll";
            // The file check runs on every call, even after the method has been cached. Deleting
            // the file therefore makes signing fail at once.
            if (!File.Exists(dllPath))
                throw new Exception("系统运行库文件不存在!");

            //对象初始化
            if (__make == null)
            {
                Assembly assembly = Assembly.LoadFile(dllPath);
                Type myClass = assembly.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(myClass);
                __make = myClass.GetMethod("GenerateSign",
                                   BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }

            if (__make == null)
                throw new Exception("系统运行库加载失败!");

            // The lookup asks only for public static methods, so Invoke ignores sobj. The result
            // is cast with as, so a non-string return value becomes null.
            return __make.Invoke(sobj, new object[] { ls_data, cfg }) as string;
        }
        static System.Reflection.MethodInfo __Encrypt = null;
        /// <summary>
        /// Encrypts the merged request fields through SMx.valmetro.Encrypt. It follows the same load
        /// and caching rules as GenerateSign.
        /// </summary>
        public string EncryptData(g.xdic request, g.xdic cfg)
        {
            string dllPath = string.Empty;
            dllPath = NoName.ApplicationPath + "\\SMx.dll";
            // Encryption needs the same file on every call. A missing file throws before any
            // request is sent.
            if (!File.Exists(dllPath))
                throw new Exception("系统运行库文件不存在!");

            //对象初始化
            if (__Encrypt == null)
            {
                Assembly assembly = Assembly.LoadFile(dllPath);
                Type myClass = assembly.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(myClass);
                __Encrypt = myClass.GetMethod("Encrypt",
                                   BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }

            if (__Encrypt == null)
                throw new Exception("系统运行库加载失败!");

            // The merged request dictionary and cfg are passed as they are. The returned string
            // becomes the payload field of the posted body.
            return __Encrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }
        static System.Reflection.MethodInfo __Decrypt = null;

        /// <summary>
        /// Decrypts the bank reply through SMx.valmetro.Decrypt. It follows the same load and caching
        /// rules as GenerateSign.
        /// </summary>
        public string DecryptData(g.xdic request, g.xdic cfg)
        {
            string dllPath = string.Empty;
            dllPath = NoName.ApplicationPath + "\\SMx.dll";
            // Decryption is reached only for replies with code 000000, so a missing file fails
            // after the gateway has already processed the request.
            if (!File.Exists(dllPath))
                throw new Exception("系统运行库文件不存在!");

            //对象初始化
            if (__Decrypt == null)
            {
                Assembly assembly = Assembly.LoadFile(dllPath);

                Type myClass = assembly.GetType("SMx.valmetro");
                sobj = Activator.CreateInstance(myClass);

                __Decrypt = myClass.GetMethod("Decrypt",
                                   BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod);
            }

            if (__Decrypt == null)
                throw new Exception("系统运行库加载失败!");

            // The returned text is parsed as JSON by OnlinePay. A null or non-JSON result leaves
            // the payload field null, and the success branch then works on an empty dictionary.
            return __Decrypt.Invoke(sobj, new object[] { request, cfg }) as string;
        }

        static System.Reflection.MethodInfo __post=null;

        private System.Security.Cryptography.RSACryptoServiceProvider privateKey1 = null;
        /// <summary>
        /// A status query is a normal OnlinePay call with Func forced to query, unless it is
        /// already return_query. order_sn is replaced by billid when billid is long enough to have
        /// been the trade number, so the original trade number is queried.
        /// </summary>
        public override object GetOnlinePayResult(g.xdic js)
        {
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            // OnlinePay reads Func before PayType, so Func decides the operation. Setting PayType
            // only matters as a fallback.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            String ls_billid = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
            if (ls_billid.Length >= 10)
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", ls_billid);
            object aret_js = OnlinePay(js);
            return aret_js;
        }

        public override object OnlinePayCancel(g.xdic js)
        {
            // A cancel maps to the reverse service in OnlinePay. order_sn is always replaced by
            // billid. When billid is empty, OnlinePay falls back to billid again and gets an empty
            // order number.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js, "Func", "cancel");

            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            object aret_js = OnlinePay(js);
            return aret_js;
        }
        public override string GetErrorReturnMessage(Exception ex)
        {
            string ls_result = string.Empty;
            // The text is "FAIL", a newline, then "Status:01,Message:" followed by the exception
            // message. For example, an exception with message "timeout" gives
            // "FAIL\nStatus:01,Message:timeout".
            ls_result = "FAIL\n";
            ls_result += "Status:01,Message:" + ex.Message;
            return ls_result;
        }

        public override string ExecFunction(object ls_input)
        {
            // The raw input is passed to DllExecuteOnlinePay, and its string result is returned
            // unchanged.
            string ls_result = DllExecuteOnlinePay(ls_input);
            return ls_result;
        }
    }
}
