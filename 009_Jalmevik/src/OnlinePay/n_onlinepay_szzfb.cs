/*
 * Turns a newline-separated request of key=value lines into a signed HTTP GET against a
 * scan-to-pay service, and turns the JSON reply into line-based result text. ExecFunction reads
 * the function name from the first line and loads every pair into a dictionary. It pads the order
 * number to 20 characters, picks a query template and URL for the function, then fills the
 * placeholders into two copies: raw for signing, URL-encoded for sending. LogID and LogPass must
 * be set before ExecFunction is called.
 */
using System;
using System.Text;
using Jalmevik.Forest;
using g;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_szzfb : n_onlinepay
    {
        /// <summary>
        /// Fills {username} only after the input pairs are applied, so a username pair in the input
        /// takes precedence.
        /// </summary>
        internal string LogID { get; set; }


        internal string LogPass { get; set; }

        /// <summary>杭州首展-创建订单</summary> 
        public void CreateAndPay(string ls_input)
        {
            // Only sets InterFaceType; no request is built or sent here.
            InterFaceType = "杭州首展";
        }
        /// <summary>杭州首展</summary> 
        public override string ExecFunction(Object obj1)
        {
            string as_input = obj1 as string;
            string[] as_values = as_input.Split('\n');
            int li_pos = 0;
            string ls_outparameter = string.Empty;
            string ls_postbyte = string.Empty;
            string ls_apb_nonce = string.Empty;
            string ls_sign = string.Empty;

            string ls_url = string.Empty;
            string enumProxyType = "GET";
            string result = string.Empty;
            string postData = string.Empty;
            string ls_random = string.Empty;
            string ls_out_trade_no = string.Empty;
            string ls_sign_email = string.Empty;
            string ls_activity_fee = string.Empty;
            string ls_pay_time = string.Empty;
            string ls_result = string.Empty;
            string ls_Desc = string.Empty;

            // The first line is the function name; a trailing \r is stripped so requests with \r\n
            // line endings still match the switch below.
            string ls_Func = as_values[0].Replace("\r", "");
            xdic js_session = new xdic();
            foreach (string item in as_values)
            {
                li_pos = item.IndexOf("=");
                // Skips lines with no '=' and lines starting with '=' (empty key), which usually
                // includes the function-name line.
                if (li_pos < 1)
                {
                    continue;
                }
                ForestJson.SetItem(js_session, item.Substring(0, li_pos), item.Substring(li_pos + 1));
            }

            ls_outparameter = Options.GetString("Main", "subject");
            // A non-empty configured subject overrides any subject in the input.
            if (ls_outparameter != string.Empty) ForestJson.SetItem(js_session, "subject", ls_outparameter);

            ls_out_trade_no = ForestJson.GetItem(js_session, "out_trade_no");
            if (ls_out_trade_no.Length > 20) throw new Exception("订单号长度超长!");
            // Shorter numbers get a timestamp prefix. For example, "12345" has 5 characters, so
            // the first 15 characters of the 20-character timestamp (date, time to seconds, one
            // fractional digit) are put in front of it, giving exactly 20 characters. An empty
            // number becomes the whole timestamp.
            if (ls_out_trade_no.Length < 20)
            {
                ls_random = DateTime.Now.ToString("yyyyMMddHHmmssffffff").Substring(0, 20 - ls_out_trade_no.Length);
                ls_out_trade_no = ls_random + ls_out_trade_no;
                ForestJson.SetItem(js_session, "out_trade_no", ls_out_trade_no);
            }
            switch (ls_Func)
            {
                case "createandpay":  //
                    ls_outparameter = "orderName={subject}&orderSn={out_trade_no}&password={password}&PayMoney={total_fee}&ScanPayNo={dynamic_id}&storeId=0&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://203.0.113.10:8089/Home/WZQrcode/scanQrcode";
                    break;
                case "query":
                    ls_outparameter = "order_sn={out_trade_no}&password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderStatus";
                    break;
                case "cancel":  // 
                    ls_outparameter = "money=0&order_sn={out_trade_no}&password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";
                    ls_url = "http://203.0.113.10:8089/Home/WZQrcode/qrcodeOrderCancle";
                    break;
            }
            // ls_outparameter keeps raw values for signing, while ls_postbyte gets URL-encoded
            // values and is the text actually sent.
            ls_postbyte = ls_outparameter;
            foreach (var item in js_session)
            {
                switch (item.Key.ToLower())
                {
                    case "password":
                        // The password is lowercased and hashed, and the same hash goes into both
                        // copies without URL encoding.
                        ls_outparameter = ls_outparameter.Replace("{" + item.Key + "}", xapi.md5(item.Value.ToString().ToLower()));
                        ls_postbyte = ls_postbyte.Replace("{" + item.Key + "}", xapi.md5(item.Value.ToString().ToLower()));
                        break;
                    default:
                        ls_outparameter = ls_outparameter.Replace("{" + item.Key + "}", item.Value.ToString());
                        ls_postbyte = ls_postbyte.Replace("{" + item.Key + "}", n_httpobject.urlencode(item.Value.ToString()));
                        break;
                }
            }
            // These fill username and password only when the input did not already supply them.
            ls_outparameter = ls_outparameter.Replace("{username}", LogID);
            ls_outparameter = ls_outparameter.Replace("{password}", xapi.md5(LogPass.ToLower()));
            ls_postbyte = ls_postbyte.Replace("{username}", n_httpobject.urlencode(LogID));
            ls_postbyte = ls_postbyte.Replace("{password}", xapi.md5(LogPass.ToLower()));

            // Apb_nonce值为随机数，且不超过32个字符，仅支持字母数字组合
            ls_apb_nonce = GetApbNonce(ls_outparameter, "");
            // Both calls see the raw string while it still holds the {apb_nonce} and {sign}
            // placeholders. The nonce is fed into the signing call, so it has to be made first.
            ls_sign = GenerateSign(ls_outparameter, ls_apb_nonce, "", "&SIGN_SALT_PLACEHOLDER");
            ls_outparameter = ls_outparameter.Replace("{apb_nonce}", ls_apb_nonce);
            ls_outparameter = ls_outparameter.Replace("{sign}", ls_sign);
            ls_postbyte = ls_postbyte.Replace("{apb_nonce}", ls_apb_nonce);
            ls_postbyte = ls_postbyte.Replace("{sign}", ls_sign);

            // The encoded parameter string is passed as the payload of a GET request.
            result = n_httpobject.GetWebMethodResult(ls_url, enumProxyType, ls_postbyte, null);
            xdic dic = global::g.xjson.to_object(result) as xdic;
            ls_result = dic.GetString("status");
            ls_Desc = dic.GetString("msg");
            ls_sign_email = dic.GetString("buyer_email");
            ls_activity_fee = dic.GetString("activity_fee");

            // Status "1" is reported as paid and status "3" as waiting for the buyer. Every other
            // status, including a missing one, falls to the failure branch.
            switch (ls_result)
            {
                case "1":
                    ls_outparameter = "SUCCESS\r\n";
                    ls_outparameter += string.Format("buyer_logon_id={0}\r\n", ls_sign_email);
                    ls_outparameter += string.Format("extend_info_list={0}\r\n", "0000");
                    ls_outparameter += string.Format("send_pay_date={0}\r\n", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    ls_outparameter += string.Format("total_fee={0}\r\n", ls_activity_fee);
                    // trade_no reports the locally padded order number, and send_pay_date is the
                    // local clock at reply time.
                    ls_outparameter += string.Format("trade_no={0}\r\n", ls_out_trade_no);
                    ls_outparameter += string.Format("trade_status=TRADE_SUCCESS\r\n");
                    break;
                case "3":
                    ls_outparameter = "TRADE_SUCCESS\r\n";
                    ls_outparameter += string.Format("trade_status=WAIT_BUYER_PAY\r\n");
                    break;
                default:
                    // A failed create is reported as ORDER_FAIL and other failed functions as
                    // FAIL, with the service's msg as retmsg.
                    ls_outparameter = ls_Func == "createandpay" ? "ORDER_FAIL" : "FAIL";
                    ls_outparameter += "\r\n";
                    ls_outparameter += string.Format("retmsg={0}\r\n", ls_Desc);
                    ls_outparameter += string.Format("trade_status=FAIL\r\n");
                    break;
            }
            xlog.write("ExecFunction:", ls_outparameter);
            return ls_outparameter;
        }

        /// <summary>获取一个错误返回信息</summary> 
        public override string GetErrorReturnMessage(Exception ex)
        {
            string lc_string = string.Empty;
            //此处是错误返回信息
            lc_string = "ORDER_FAIL\r\n";
            lc_string += "trade_status = FAIL\r\n";
            // The exception message is appended last, with no trailing line break.
            lc_string += ex.Message;
            return lc_string;
        }
    }
}
