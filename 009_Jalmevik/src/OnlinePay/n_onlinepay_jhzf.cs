/*
 * Builds an XML request for a scan-code payment, a cancel or close, or a query, gets it signed by
 * a helper process on the local machine, posts it over HTTP, and has the same helper verify the
 * reply. The reply's Body is turned into a result dictionary with normalized status fields.
 * OnlinePay does all of this; GetOnlinePayResult and OnlinePayCancel set Func, PayType and
 * order_sn and then call it. GenerateSign and DecryptData share the Port field and the same
 * 8-digit length-prefixed framing, opening a new connection each time and reading with read and
 * read2. Each call writes a log file under ResultFiles in a folder for the current date.
 */
using g;
using System;
using System.Collections.Generic;
using System.Linq;
using Jalmevik.Forest;

namespace Jalmevik.OnlinePay
{
    public class n_onlinepay_jhzf : n_onlinepay
    {
        /// <summary>
        /// Must be non-empty or OnlinePay throws before building a request; it is sent as the
        /// MerPtcId element of Head.
        /// </summary>
        internal string MerPtcId { get; set; }

        /// <summary>
        /// Must be non-empty; GenerateSign puts it between the command word and the request text it
        /// sends to the local helper.
        /// </summary>
        internal string PfxID { get; set; }

        /// <summary>
        /// 订单标题，如果不给，则使用默认标题
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// Passed as the second argument of GenerateSign.
        /// </summary>
        internal string SecretKey { get; set; }

        /// <summary>
        /// 在线支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(g.xdic js)
        {
            string ls_fields = string.Empty;
            string ls_no = string.Empty;
            string ls_method = "POST";
            string ls_data = string.Empty;
            string ls_filename = string.Empty;
            string ls_retcode = string.Empty;
            string ls_subject = string.Empty;
            string ls_SaleMoney = string.Empty;
            decimal ld_SaleMoney = 0;
            string ls_message = string.Empty;
            string ls_timestamp = string.Empty;
            string ls_gaowen = string.Empty;
            string ls_error_code = string.Empty;
            string ls_http_url = string.Empty;
            string ls_pay_type = string.Empty;
            string ls_res = string.Empty;
            string ls_ret_xml = string.Empty;
            string ls_organ = string.Empty;

            xdic os_request = new xdic();
            xdic os_body = new xdic();
            var fields = new System.Text.StringBuilder();

            xdic r_add = null;

            // A null or empty Subject falls back to a fixed default title, which is also written
            // to js.
            ls_subject = Subject == null ? string.Empty : Subject;

            if (ls_subject == string.Empty) ls_subject = "微信支付付款";

            ForestJson.SetItem(js, "subject", ls_subject);
            //产生随机字符串，不得超过32 位
            ForestJson.SetItem(js, "nonce_str", (Jalmevik.Forest.base_function.GenerateGUID().Replace("-", "") + DateTime.Now.Ticks.ToString()).Substring(0, 32));

            // SaleMoney falls back to sum_pay when it is empty or not numeric; it is only echoed
            // into the result and js, not sent in the request.
            ls_SaleMoney = ForestJson.GetItem(js, "SaleMoney");
            if (ls_SaleMoney == string.Empty || !base_function.IsNumber(ls_SaleMoney)) ls_SaleMoney = ForestJson.GetItem(js, "sum_pay");

            //取得订单号
            ls_no = ForestJson.GetItem(js, "order_sn");
            // The 20-character limit applies to the caller's order_sn; a billid taken below is
            // used as is unless it is shorter than 10 characters.
            if (ls_no.Length > 20) throw new Exception("订单号长度超长!");
            if (ls_no == string.Empty)
            {
                ls_no = ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_no;
            }
            // Func takes precedence over PayType, and the value chooses the request branch below.
            ls_pay_type = ForestJson.GetItem(js, "Func");
            if (ls_pay_type == string.Empty) ls_pay_type = ForestJson.GetItem(js, "PayType");
            //取得收银金额
            if (ForestJson.GetItem(js, "cur_pay") == string.Empty)
            {
                // The fallbacks total_fee, SaleMoney, pay_total and Total are tried in that order,
                // each only while cur_pay is still empty.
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
            // For new payments, an order number shorter than 10 characters is replaced by a
            // 20-character one: a prefix of the formatted time is cut so that prefix plus Ticks
            // makes 20. With an 18-digit Ticks value, 2 time characters are kept.
            if (ls_no.Length < 10 && ls_pay_type != "query" && ls_pay_type != "return_query" && ls_pay_type != "cancel" && ls_pay_type != "close")
            {
                ls_timestamp = DateTime.Now.Ticks.ToString();
                ls_no = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_timestamp.Length) + ls_timestamp;
                ForestJson.SetItem(js, "order_sn", ls_no);
            }

            // Organ comes from js, then from the Main/Organ option, and is set to "0000" in js
            // when both are empty.
            ls_organ = ForestJson.GetItem(js, "organ");
            if (ls_organ == string.Empty && Options != null)
            {
                ls_organ = Options.GetString("Main", "Organ");
                ForestJson.SetItem(js, "organ", ls_organ);
            }
            if (ls_organ == string.Empty) ForestJson.SetItem(js, "organ", "0000");
            //付款码支付
            string ls_ScanPayNo = ForestJson.GetItem(js, "ScanPayNo");
            string ls_ScanType = string.Empty;
            if (ls_ScanPayNo != string.Empty)
            {
                // The first two characters of the scanned code choose a label and, for some
                // prefixes, the bankType written to js; an unmatched prefix changes neither.
                switch (ls_ScanPayNo.Substring(0, 2))
                {
                    case "28":
                        ls_ScanType = "支付宝";
                        js["bankType"] = "ALIPAY";
                        break;
                    case "13":
                        ls_ScanType = "微信";
                        js["bankType"] = "WX";
                        break;
                    case "91":
                        ls_ScanType = "QQ";
                        js["bankType"] = "QQ";
                        break;
                    case "62":
                        ls_ScanType = "银联云闪付";
                        break;
                    case "JD":
                        ls_ScanType = "翼支付";
                        js["bankType"] = "JS";
                        break;
                    case "01":
                        ls_ScanType = "数币";
                        break;
                    case "xx":
                        ls_ScanType = "百度";
                        js["bankType"] = "3";
                        break;
                    default:
                        break;
                }
            }
            // Both identifiers are checked before any request is built, so a missing one stops the
            // call with ServerWarningException.
            if (MerPtcId == null || MerPtcId == string.Empty) throw new ServerWarningException("未能获取MerPtcId，不能完成支付！");
            if (PfxID == null || PfxID == string.Empty) throw new ServerWarningException("未能获取PfxID，不能完成支付！");

            // The branch sets the TranCode and the list of Body element names to send; any other
            // type leaves the list empty, so Body gets no elements.
            switch (ls_pay_type)
            {
                case "createandpay":
                    string ls_total = ForestJson.GetItem(js, "cur_pay");
                    // A payment needs a numeric, positive cur_pay; other branches leave
                    // ld_SaleMoney at 0.
                    if (ls_total == string.Empty || !base_function.IsNumber(ls_total)) throw new Exception("微支付不允许空刷！");
                    ld_SaleMoney = decimal.Parse(ls_total);
                    if (ld_SaleMoney <= 0) throw new Exception("收银金额错误！");
                    ls_total = ForestJson.GetItem(js, "cur_pay");

                    if (Jalmevik.Forest.base_function.IsNumber(ls_total)) js["Total"] = ls_total;

                    ls_fields = "PayMerTranNo,Location,TranScene,Amount,Currency,TranContent,MerMemo,TranOptions,ScanCodeText,ValidPeriod,NotifyURL,RequireFields";
                    os_request["TranCode"] = "MAPIPY5113";
                    break;
                case "close":
                case "cancel":
                    ls_fields = "TranType,MerTranNo";
                    os_request["TranCode"] = "MAPIPY5198";
                    break;
                case "query":
                    //查询订单的请求
                    ls_fields = "TranType,MerTranNo,RequireFields";
                    os_request["TranCode"] = "MAPIPY5192";
                    break;
                default:
                    break;
            }

            // The list is lowercased and wrapped in commas so the lookup in the Body loop matches
            // whole names only: ",amount," is found in ",amount,currency," while ",amo," is not.
            ls_fields = "," + ls_fields.ToLower() + ",";
            os_request["MerPtcId"] = MerPtcId;
            os_request["ReqTime"] = DateTime.Now.ToString("yyyyMMddHHmmss");
            //报文版本号
            os_request["Version"] = "1.1.20181206";

            // Every Body value is filled for every type; the list built above decides which ones
            // are written.
            os_body["PayMerTranNo"] = ls_no;
            os_body["Location"] = "OFFLINE";
            os_body["TranScene"] = "B2C-API-SCANCODE";
            // Rounded to 2 decimals with the default midpoint rule, so 12.345 becomes 12.34.
            os_body["Amount"] = Math.Round(ld_SaleMoney * 1.00m, 2);
            os_body["Currency"] = "CNY";
            os_body["TranContent"] = ls_subject;
            os_body["MerMemo"] = "";
            os_body["TranOptions"] = new xdic(new object[] { "IP", "192.168.1.101" });
            os_body["ScanCodeText"] = js.GetString("ScanPayNo");
            // The order stays valid for two minutes from the request time.
            os_body["ValidPeriod"] = DateTime.Now.AddMinutes(2).ToString("yyyyMMddHHmmss");
            os_body["NotifyURL"] = "http://test";
            os_body["RequireField"] = "";
            os_body["MerTranNo"] = ls_no;
            os_body["TranType"] = "PAY";

            #region "组织XML"
            fields.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            fields.AppendLine("<Document>");
            fields.AppendLine("<Head>");
            // Every Head entry is written, with no filtering.
            foreach (var item in (Dictionary<string, object>)os_request)
            {
                ls_message = "<" + item.Key + ">" + item.Value.ToString() + "</" + item.Key + ">";
                fields.AppendLine(ls_message);
            }
            fields.AppendLine("</Head>");
            fields.AppendLine("<Body>");
            foreach (var item in (Dictionary<string, object>)os_body)
            {
                if (ls_fields.IndexOf("," + item.Key.ToLower() + ",") < 0) continue;
                // TranOptions becomes a nested element with one child per non-null entry.
                if (item.Key == "TranOptions")
                {
                    r_add = item.Value as xdic;
                    fields.AppendLine("<TranOptions>");
                    foreach (var sitem in (Dictionary<string, object>)r_add)
                    {
                        if (sitem.Value == null) continue;
                        fields.Append("<" + sitem.Key + ">")
                            .Append(sitem.Value.ToString()).AppendLine("</" + sitem.Key + ">");
                    }
                    fields.AppendLine("</TranOptions>");
                    continue;
                }
                ls_message = "<" + item.Key + ">" + item.Value?.ToString() + "</" + item.Key + ">";
                fields.AppendLine(ls_message);
            }
            fields.AppendLine("</Body>");
            fields.AppendLine("</Document>");
            #endregion
            // The same text is signed and logged.
            ls_data = fields.ToString();
            xdic ls_fileresult = null;
            try
            {
                // The log path is the application path, then ResultFiles, then the date; the file
                // name is the order number with invalid characters replaced, plus Ticks.
                ls_filename = NoName.ApplicationPath
                    + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                if (!System.IO.Directory.Exists(ls_filename))
                    System.IO.Directory.CreateDirectory(ls_filename);
                ls_filename = ls_filename + ToFileNamePart(ls_no) + "_" + DateTime.Now.Ticks.ToString() + ".txt";

                // The helper's signed text becomes the POST body as a URL-encoded RSASignData
                // field.
                ls_gaowen = GenerateSign(ls_data, SecretKey);
                ls_http_url = "https://mapi.95559.com.cn/mapi/interface";
                ls_res = Jalmevik.Forest.n_httpobject.GetWebMethodResult(ls_http_url,
                    ls_method,
                    null,
                    "RSASignData="
                    + Jalmevik.Forest.n_httpobject.urlencode(ls_gaowen));
                // The helper verifies and unwraps the reply; ls_no then holds the full reply XML
                // for the log.
                ls_ret_xml = DecryptData(ls_res);
                ls_no = ls_ret_xml;
                // The Body text is turned into JSON by string replacement. For example,
                // <A>1</A><B>2</B> becomes {"A":"1","aaaaaA":"","B":"2","aaaaaB":""}; the keys
                // made from closing tags are removed later.
                int i_len = ls_ret_xml.IndexOf("<Body>");
                if (i_len > 0)
                {
                    ls_ret_xml = ls_ret_xml.Substring(i_len + 6);
                    i_len = ls_ret_xml.IndexOf("</Body>");
                    if (i_len > 0) ls_ret_xml = ls_ret_xml.Substring(0, i_len);
                    ls_ret_xml = ls_ret_xml.Replace("</", "\",\"aaaaa");
                    ls_ret_xml = ls_ret_xml.Replace("><", "\":\"\",\"");
                    ls_ret_xml = ls_ret_xml.Replace(">", "\":\"");
                    ls_ret_xml = ls_ret_xml.Replace("<", "\"");
                    ls_ret_xml = "{" + ls_ret_xml + "\"}";
                }
                else
                {
                    // A reply without Body is treated as a failed transaction.
                    ls_ret_xml = "{\"TranState\":\"FAILURE\"}";
                }
            }
            catch (Exception ls_ex)
            {
                ls_res = ls_ex.Message + "\r\n\r\n" + ls_ex.StackTrace;
                // Only a payment whose exception reports a host-name resolution failure becomes a
                // DNSERROR result; every other exception is rethrown after the log is written.
                if (ls_pay_type == "createandpay" &&
                    (ls_ex.Message.IndexOf("未能解析此远程名称") >= 0 ||
                    ls_ex.Message.IndexOf("The remote name could not be resolve") >= 0
                    ))
                {
                    ls_fileresult = new xdic();
                    ls_fileresult["code"] = "DNS Error!";
                    ls_fileresult["TranState"] = "DNSERROR";
                    ls_fileresult["err_msg"] = ls_ex.Message.Replace("'", "");
                }
                else throw ls_ex;
            }
            finally
            {
                // Runs on success and on failure, so the log holds the request, js, the reply or
                // the exception text, and the signed data.
                System.IO.File.WriteAllText(ls_filename, ls_http_url + "\r\n\r\n"
                    + global::g.xjson.to_string(js) + "\r\n\r\n"
                    + ls_data + "\r\n\r\n"
                    + ls_res
                    + "\r\n\r\nRSASignData=" + ls_gaowen + "\r\n\r\nstr:\r\n" + ls_ret_xml + "\r\n\r\nxml:\r\n" + ls_no, System.Text.Encoding.Default);
            }
            //返回报文转为json
            if (ls_fileresult == null)
            {
                ForestJson.SetItem(js, "SaleMoney", ls_SaleMoney);
                ls_fileresult = global::g.xjson.to_object(ls_ret_xml) as xdic;
            }

            // Defaults to "01"; it becomes "00" on SUCCESS and "09" for a successful cancel.
            ls_fileresult["Status"] = "01";
            // Keys are copied to a list first because removing from a dictionary while enumerating
            // it throws InvalidOperationException.
            List<string> log = ((Dictionary<string, object>)ls_fileresult).Keys.ToList();

            foreach (string item in log)
            {
                // Removes the keys made from closing tags during the XML-to-JSON step.
                if (item.StartsWith("aaaa")) ((Dictionary<string, object>)ls_fileresult).Remove(item);
            }

            ls_retcode = ls_fileresult.GetString("TranState");

            // FAILURE maps to ORDER_FAIL and SUCCESS to OK; any other state, including DNSERROR or
            // a missing TranState, maps to WAIT.
            switch (ls_retcode)
            {
                case "FAILURE":
                    ls_retcode = "ORDER_FAIL";
                    //err_code_des 错误码描述
                    ls_fileresult["code"] = "ORDER_FAIL";
                    ls_fileresult["order_status"] = "ORDER_FAIL";
                    ls_fileresult["trade_status"] = "ORDER_FAIL";
                    ls_fileresult["result_message"] = ls_fileresult["TranStateMsg"];
                    break;
                case "SUCCESS":
                    ls_retcode = "OK";
                    ls_fileresult["code"] = "SUCCESS";
                    ls_fileresult["Status"] = "00";
                    ls_fileresult["order_status"] = "SUCCESS";
                    ls_fileresult["trade_status"] = "TRADE_SUCCESS";
                    break;
                default:
                    ls_retcode = "WAIT";
                    ls_fileresult["result_message"] = "正在等待用户输入密码！";
                    ls_fileresult["code"] = "WAIT_BUYER_PAY";
                    ls_fileresult["order_status"] = "TRADE_SUCCESS";
                    ls_fileresult["trade_status"] = "WAIT_BUYER_PAY";
                    break;
            }



            ls_fileresult["SaleMoney"] = ls_SaleMoney;
            js["SaleMoney"] = ls_SaleMoney;
            ls_fileresult["total_amount"] = ls_SaleMoney;
            ls_fileresult["retcode"] = ls_retcode;
            // Message takes err_msg, which the DNS path fills with the exception text.
            ls_error_code = ls_fileresult.GetString("err_msg");

            ls_fileresult["Message"] = ls_error_code;

            if (ls_pay_type == "cancel")
            {
                if (ls_retcode == "OK")
                {
                    ls_fileresult["Status"] = "09";
                    ls_fileresult["Message"] = "订单已取消!";
                }
            }
            else
            {
                if (ls_retcode == "OK")
                    ls_fileresult["SaleMoney"] = ls_SaleMoney;
            }

            return ls_fileresult;


        }
        /// <summary>
        /// The local helper's port, used by both GenerateSign and DecryptData.
        /// </summary>
        public int Port = 8891;

        /// <summary>
        /// 主动取得支付结果
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(g.xdic js)
        {
            // Func is set as well because OnlinePay reads Func first; order_sn is replaced by
            // billid so the query names the original order.
            ForestJson.SetItem(js, "PayType", "query");
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var retobj = OnlinePay(js);
            return retobj;
        }
        /// <summary>
        /// 取消在线支付
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePayCancel(g.xdic js)
        {
            // Routes to the close/cancel branch; a successful result then gets Status "09".
            ForestJson.SetItem(js, "PayType", "cancel");
            ForestJson.SetItem(js, "Func", "cancel");
            ForestJson.SetItem(js, "order_sn", ForestJson.GetItem(js, "billid"));
            var retobj = OnlinePay(js);
            return retobj;
        }

        /// <summary>
        /// 取得异常退出串
        /// </summary>
        /// <param name="ex"></param>
        /// <returns></returns>
        public override string GetErrorReturnMessage(Exception ex)
        {
            // Returns plain text: FAIL on the first line, then the status and the exception
            // message.
            string ls_string = string.Empty;
            ls_string = "FAIL\n";
            ls_string += "Status:01,Message:" + ex.Message;
            return ls_string;
        }

        /// <summary>
        /// 产生请求参数
        /// </summary>
        /// <param name="ls_str">支付参数</param>
        /// <param name="as_apb_nonce">私钥</param>
        /// <returns></returns>
        public override string GenerateSign(string ls_str, string as_apb_nonce,string as_type="",string as_keepword="")
        {
            string ls_ret = string.Empty;
            // Frame format: an 8-digit, zero-padded UTF-8 byte count, then the text. The line
            // breaks in the request are removed first, and a 1234-byte payload gets the header
            // "00001234". The reply uses the same framing.
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", Port))
            {
                string ls_stream = "AttachedSign" + PfxID + ls_str.Replace("\r\n", "");
                ls_stream = System.Text.Encoding.UTF8.GetByteCount(ls_stream).ToString("D08") + ls_stream;
                var data = System.Text.Encoding.UTF8.GetBytes(ls_stream);
                using (var stream = tcp.GetStream())
                {
                    stream.Write(data, 0, data.Length);

                    // 通过反复调用 Netstream.Read 方法读取完整消息
                    string readStr = n_onlinepay_jhzf.read(stream, 8);
                    // Leading zeros are trimmed before parsing, so "00001234" gives 1234; an
                    // all-zero header leaves an empty string, and int.Parse throws.
                    int recPackLen = int.Parse(readStr.Substring(0, 8).TrimStart(new char[] { '0' }));
                    ls_ret = n_onlinepay_jhzf.read(stream, recPackLen);
                }
            }
            return ls_ret;
        }

        /// <summary>
        /// Sends the HTTP reply with the AttachedVerify command, using the framing GenerateSign
        /// uses, and returns the helper's answer.
        /// </summary>
        public string DecryptData(string ls_str)
        {
            string ls_ret = string.Empty;
            string ls_finger = string.Empty;
            using (var tcp = new System.Net.Sockets.TcpClient("127.0.0.1", Port))
            {
                string ls_stream = "AttachedVerify" + ls_str;
                ls_stream = System.Text.Encoding.UTF8.GetByteCount(ls_stream).ToString("D08") + ls_stream;
                var data = System.Text.Encoding.UTF8.GetBytes(ls_stream);
                using (var stream = tcp.GetStream())
                {
                    stream.Write(data, 0, data.Length);

                    // 通过反复调用 Netstream.Read 方法读取完整消息。
                    string readStr = read2(stream, 8);
                    int recPackLen = int.Parse(readStr.Substring(0, 8).TrimStart(new char[] { '0' }));
                    ls_ret = read2(stream, recPackLen);
                }
            }
            return ls_ret;
        }

        /// <summary>
        /// 读取指定长度的字符串
        /// </summary>
        /// <param name="sm"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        internal static string read(System.Net.Sockets.NetworkStream sm, int len)
        {
            // Loops because one Read may return fewer bytes than asked; if the stream ends early,
            // the rest of the buffer stays zero and decodes as NUL characters.
            byte[] stream = new byte[len];
            int BytesRead = 0;
            while (BytesRead < len)
            {
                int Read = sm.Read(stream, BytesRead, len - BytesRead);
                if (Read == 0)
                {
                    break;
                }
                BytesRead += Read;
            }
            return System.Text.Encoding.UTF8.GetString(stream);
        }
        /// <summary>
        /// 读取指定长度的字符串
        /// </summary>
        /// <param name="sm"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        private static string ToFileNamePart(string as_name)
        {
            // Null becomes an empty string, and each character invalid in a file name becomes '_':
            // on Windows, "A/B:1" gives "A_B_1".
            char[] chars = (as_name ?? string.Empty).ToCharArray();
            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
            }
            return new string(chars);
        }

        /// <summary>
        /// Works like read, looping until len bytes arrive or the stream ends.
        /// </summary>
        internal static string read2(System.Net.Sockets.NetworkStream sm, int len)
        {
            byte[] stream = new byte[len];
            int BytesRead = 0;
            while (BytesRead < len)
            {
                int Read = sm.Read(stream, BytesRead, len - BytesRead);
                if (Read == 0)
                {
                    break;
                }
                BytesRead += Read;
            }
            return System.Text.Encoding.UTF8.GetString(stream);
        }
    }
}
