/*
 * Runs a purchase, status query or cancel against a remote cashier API from loosely formatted
 * "key:value" text. ExecFunction first rewrites that text into JSON pairs and obtains an access
 * token, either from the Token property or by logging in with GetToken. It then fills a URL
 * template from the parsed fields, signs it with the inherited nonce and sign helpers, and sends
 * it with GET. The reply's errorcode is turned into a status line, followed by key:value pairs
 * and, on success, an optional filled print template. GetToken uses the same template, nonce and
 * sign steps for its login call.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Security;
using Velvovio.Service;
using g;
using g.http;
using g.web;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_szwzf : n_onlinepay_wzf
    {
        /// <summary>
        /// Login name and password for GetToken; the password is sent as the MD5 of its lower-cased
        /// text.
        /// </summary>
        internal string LogID { get; set; }
        internal string LogPass { get; set; }
        /// <summary>
        /// Only sets InterFaceType; the input string is not read.
        /// </summary>
        public void CreateAndPay(string ls_input)
        {
            this.InterFaceType = "杭州首展";
        }
        public override string ExecFunction(Object obj1)
        {

            string ls_str = "";
            string as_password = string.Empty;
            string ls_keystr = string.Empty;
            string ls_apb_nonce = string.Empty;
            string url = string.Empty;
            string ls_Str = string.Empty;
            string _method = "GET";
            string ls_encodestr = string.Empty;
            string trans_type = string.Empty;
            string trans_bllid = string.Empty;
            string sale_money = string.Empty;
            string APB_ACQCODE = string.Empty;
            string inso = string.Empty;
            string inso_mac = string.Empty;
            string ctrlcode = string.Empty;
            string resvfield = string.Empty;
            string hoteldate = string.Empty;
            string apbfield = string.Empty;
            string specfield = string.Empty;
            string apb_ver = string.Empty;
            string trans_mode = string.Empty;
            string trans_seqno = string.Empty;
            string query_seqno = string.Empty;
            string query_type = string.Empty;
            string sign = string.Empty;
            string key_index = string.Empty;
            string apb = string.Empty;
            string prefixString = string.Empty;
            string ls_paymentName = string.Empty;
            double ld_pay_money = 0;
            string yn_group = string.Empty;
            string to_account = string.Empty;
            string to_account_name = string.Empty;
            string jyxx = string.Empty;
            string chall_type = string.Empty;
            string input = "";
            string ls = "";
            int acq_fail_num = 0;
            string ls_token = string.Empty;
            string printfile = string.Empty;
            #region 解析j_str

            // Commas become line breaks and all spaces are removed. Lines without a colon are
            // dropped, and other lines are split at the first colon and quoted. For example,
            // "order_sn:12,PayType:query" becomes "order_sn":"12", and "PayType":"query", pairs.
            // Values therefore cannot contain commas or spaces.
            ls_str = obj1 as string;
            ls_str = ls_str.Replace(",", "\n").Replace(" ", "");
            string[] j_str = ls_str.Split('\n');
            ls_str = string.Empty;
            foreach (string s in j_str)
            {
                if (s.IndexOf(":") < 0)
                {
                    continue;
                }
                if (s.StartsWith(","))
                {
                    ls_str += s;
                }
                else if (s.StartsWith("\""))
                {
                    ls_str += s;
                }
                else
                {
                    string k_str = s.Replace("\r\n", "").Replace("\r", "").Replace("\n", "").Replace(",", "");
                    int index = s.IndexOf(":");
                    if (index > 0)
                    {
                        k_str = "\"" + s.Substring(0, index) + "\":\"" + s.Substring(index + 1) + "\",\n";
                        ls_str += k_str;
                    }
                }
            }

            #endregion
            xdic input_pmt = new xdic();
            input_pmt = xjson.to_object(ls_str) as xdic;

            // A non-empty Main/subject option overrides any subject passed in.
            string _subject = Options.GetString("Main", "subject");
            if (_subject != string.Empty) ForestJson.SetItem(input_pmt, "subject", _subject);
            trans_bllid = ForestJson.GetItem(input_pmt, "order_sn");
            if (trans_bllid.Length > 20) throw new Exception("订单号长度超长!");
            trans_type = ForestJson.GetItem(input_pmt, "PayType");
            // A purchase gets a generated 20-character order id unless it already has exactly 20
            // characters. The id is the timestamp prefix followed by the tick count.
            if (trans_bllid.Length < 20 && trans_type == "createandpay")
            {
                trans_bllid = DateTime.Now.Ticks.ToString();
                ls = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - trans_bllid.Length);
                trans_bllid = ls + trans_bllid;
                ForestJson.SetItem(input_pmt, "order_sn", trans_bllid);
            }
            // A preset Token skips the login round trip.
            if (Token == null || Token == string.Empty)
                ls_token = GetToken();
            else
                ls_token = Token;
            // The PayType picks the template and endpoint; any other value leaves both empty.
            switch (trans_type)
            {
                case "createandpay": //创建订单
                    sale_money = ForestJson.GetItem(input_pmt, "Total");
                    if (sale_money == string.Empty || !base_function.IsNumber(sale_money)) throw new Exception("微支付不允许空刷！");
                    ld_pay_money = double.Parse(sale_money);
                    if (ld_pay_money <= 0) throw new Exception("收银金额错误！");
                    input = "access_token={token}&order_sn={order_sn}&PayMoney={SaleMoney}&ScanPayNo={ScanPayNo}&apb_nonce={apb_nonce}&sign={sign}";
                    url = "http://life.51youdian.com/Api/CheckoutCounter/micropay";
                    break;
                case "query": //查询交易
                    input = "access_token={token}&order_sn={order_sn}&apb_nonce={apb_nonce}&sign={sign}";
                    url = "http://life.51youdian.com/Api/CheckoutCounter/micropayStatus";
                    break;
                case "cancel"://取消交易
                    input = "access_token={token}&order_sn={order_sn}&apb_nonce={apb_nonce}&sign={sign}";
                    url = "http://life.51youdian.com/Api/CheckoutCounter/reverseOrder";
                    break;
            }

            // Two copies of the template are filled: input with raw values for signing, and
            // ls_encodestr with URL-encoded values for sending. Every {key} is filled from the
            // parsed fields, and a "password" field is replaced by its MD5. The credential
            // placeholders are filled afterwards, so only those left unfilled take LogID and
            // LogPass.
            ls_encodestr = input;
            foreach (var item in input_pmt)
            {
                switch (item.Key.ToString())
                {
                    case "password"://微支付的密码为小写32位MD5
                        input = input.Replace("{" + item.Key + "}", xapi.md5(item.Value.ToString().ToLower()));
                        ls_encodestr = ls_encodestr.Replace("{" + item.Key + "}", xapi.md5(item.Value.ToString().ToLower()));
                        break;
                    default:
                        input = input.Replace("{" + item.Key + "}", item.Value.ToString());
                        ls_encodestr = ls_encodestr.Replace("{" + item.Key + "}", n_httpobject.urlencode(item.Value.ToString()));
                        break;
                }
            }
            input = input.Replace("{token}", ls_token);
            ls_encodestr = ls_encodestr.Replace("{token}", ls_token);
            input = input.Replace("{username}", LogID);
            input = input.Replace("{password}", xapi.md5(LogPass.ToLower()));
            ls_encodestr = ls_encodestr.Replace("{username}", n_httpobject.urlencode(LogID));
            ls_encodestr = ls_encodestr.Replace("{password}", xapi.md5(LogPass.ToLower()));
            // The nonce and signature are computed over the raw text while its {apb_nonce} and
            // {sign} placeholders are still unfilled, and only then substituted into both copies.
            ls_str = GetApbNonce(input, "");
            ls_apb_nonce = ls_str;
            ls_str = GenerateSign(input, ls_apb_nonce, "", "&source=http://life.51youdian.com");
            input = input.Replace("{apb_nonce}", ls_apb_nonce);
            input = input.Replace("{sign}", ls_str);
            ls_encodestr = ls_encodestr.Replace("{apb_nonce}", ls_apb_nonce);
            ls_encodestr = ls_encodestr.Replace("{sign}", ls_str);
            ls_str = n_httpobject.GetWebMethodResult(url, _method, ls_encodestr, null);

            xdic _para = xjson.to_object(ls_str) as xdic;
            //state状态码 0表示成功 非 0 表示错误，错误代码由 error_code 提供详细的错误
            string x = _para.GetString("errorcode");
            // errorcode "0" gives OK with Status "00", "1" gives WAIT, and anything else gives
            // FAIL. Both WAIT and FAIL keep Status "01".
            _para["Status"] = "01";
            switch (x)
            {
                case "0":
                    x = "OK";
                    _para["Status"] = "00";
                    break;
                case "1":
                    x = "WAIT";
                    break;
                default:
                    x = "FAIL";
                    break;
            }
            ls = _para.GetString("msg");
            _para["Message"] = ls;
            // A successful cancel reports Status "09"; any other successful call takes SaleMoney
            // from total_fee.
            if (trans_type == "cancel")
            {
                if (x == "OK")
                {
                    _para["Status"] = "09";
                    _para["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (x == "OK") _para["SaleMoney"] = _para["total_fee"];
            }
            _para["PayMent"] = "微信";
            xlog.write("ExecFunction:", string.Empty);
            // The output starts with the status word and a line break, followed by comma-separated
            // pairs with the listed keys skipped. A value whose ToString throws is written as
            // empty. All quotes are removed at the end, so the output reads like
            // "OK\nStatus:00,Message:...".
            StringBuilder rs = new StringBuilder();
            rs.Append(x);
            rs.Append('\n');
            bool first = true;
            foreach (var item in _para)
            {
                if (item.Key == "discount" || item.Key == "msg" || item.Key == "errorcode" || item.Key == "transaction_id" ||
                    item.Key == "store_name" || item.Key == "pay_time" || item.Key == "order_sn")
                    continue;
                if (first) first = false;
                else rs.Append(',');
                rs.Append('"');
                rs.Append(xjson.encode_string(item.Key));
                rs.Append("\":\"");
                try
                {
                    rs.Append(xjson.encode_string(item.Value.ToString()));
                }
                catch
                {
                    rs.Append(string.Empty);
                }
                rs.Append('"');
            }
            ls_encodestr = rs.ToString().Replace("\"", "");
            xlog.write(ls_encodestr);
            // On success, and only if the print template file exists, its placeholders are filled
            // from the request. printfile stays empty, so ",PrintFile:" is followed by two line
            // breaks and then the filled text.
            input = NoName.ApplicationPath + "\\PrintFile\\PrintFile.txt";
            if (System.IO.File.Exists(input) && x == "OK")
            {
                ls = base_function.readFile(input);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{收银机号}", ForestJson.GetItem(input_pmt, "posid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{收银员号}", ForestJson.GetItem(input_pmt, "receid"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{收银流水}", ForestJson.GetItem(input_pmt, "receipt"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{订单号}", trans_bllid, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{刷卡金额}", ForestJson.GetItem(input_pmt, "SaleMoney"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls = System.Text.RegularExpressions.Regex.Replace(ls, "{刷卡时间}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                ls_encodestr = ls_encodestr + ",PrintFile:" + printfile + "\n" + printfile + "\n" + ls;
            }
            return ls_encodestr;
        }
        /// <summary>
        /// The first line is "FAIL" and the second holds the key:value pairs Status 01 and the
        /// exception message.
        /// </summary>
        public override string GetErrorReturnMessage(Exception ex)
        {
            string rs = string.Empty;
            rs = "FAIL\n";
            rs += "Status:01,Message:" + ex.Message;
            return rs;
        }
        #region 方法
        //获取安全令牌
        public string GetToken()
        {
            // Logs in with a raw copy of the request for signing and an encoded copy for sending.
            // It throws when errorcode is not "0" and otherwise returns access_token.
            string url = string.Empty;
            string param = string.Empty;
            string param1 = string.Empty;
            string ls_apb_nonce = string.Empty;
            string as_apb_sign = string.Empty;
            string _method = "GET";
            string ls_str = string.Empty;

            #region 微支付登录
            url = "http://life.51youdian.com/Api/CheckoutCounter/login";
            param = "password={password}&username={username}&apb_nonce={apb_nonce}&sign={sign}";
            param1 = param;

            param = param.Replace("{username}", LogID);
            param1 = param1.Replace("{username}", n_httpobject.urlencode(LogID));
            param = param.Replace("{password}", xapi.md5(LogPass.ToLower()));
            param1 = param1.Replace("{password}", xapi.md5(LogPass.ToLower()));

            ls_apb_nonce = GetApbNonce(param, "");
            as_apb_sign = GenerateSign(param, ls_apb_nonce, "", "&source=http://life.51youdian.com");
            param = param.Replace("{apb_nonce}", ls_apb_nonce);
            param = param.Replace("{sign}", as_apb_sign);
            param1 = param1.Replace("{apb_nonce}", ls_apb_nonce);
            param1 = param1.Replace("{sign}", as_apb_sign);
            ls_str = n_httpobject.GetWebMethodResult(url, _method, param1, null);

            xdic _para = xjson.to_object(ls_str) as xdic;
            //state状态码 0表示成功 非 0 表示错误，错误代码由 error_code 提供详细的错误
            string x = _para.GetString("errorcode");
            if (x != "0") throw new Exception("登录失败：" + _para.GetString("msg"));
            return _para.GetString("access_token");
            #endregion
        }
        #endregion
    }
}
