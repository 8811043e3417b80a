/*
 * Implements a wallet payment channel that talks to the remote payment gateway through the native
 * CCBMisSdk library for encryption, signing and key handling. Each OnlinePay call first runs Init,
 * which loads keys from sys_config or the instance properties. When no session key exists, Init
 * obtains one with an AU011 exchange, refreshes it with AU012 and AU013 near expiry, stores the
 * keys in the corporate system_config table and reports them to an upstream service. OnlinePay
 * builds a request from the caller's xdic, encrypts and signs it with MD5Key, and posts it. It
 * decrypts the reply and maps the gateway codes onto common status fields. GetOnlinePayResult and
 * OnlinePayCancel only set the operation type and reuse OnlinePay.
 */
using g;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Jalmevik.Forest;
using System.Data;

namespace Jalmevik.OnlinePay
{
    /// <summary>
    /// n_onlinepay_ccb 的摘要说明
    /// </summary>
    public class n_onlinepay_ccbv2 : n_onlinepay
    {

        #region 钱包收钱吧
        /// <summary>
        /// Win32 loader import, used by the constructor to preload the SDK from the application
        /// folder rather than relying on the default search path.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool FreeLibrary(IntPtr handler);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern uint GetLastError();

        //pData待加密数据，16进制指针
        //pKey密钥，16进制指针
        //pOutput输出，16进制指针
        //iOutCapacity输出内存容量
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_DataEncrypt(byte[] pData, byte[] pKey, byte[] pOutput, Int32 iOutCapacity);

        //pCipherData待解密数据，16进制指针
        //pKey密钥，16进制指针
        //pOutput输出，16进制指针
        //iOutCapacity输出内存容量
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_DataDecrypt(byte[] pCipherData, byte[] pKey, byte[] pOutput, Int32 iOutCapacity);

        //pData待签名数据，16进制指针
        //pKey密钥，16进制指针
        //pOutput输出，16进制指针
        //iOutCapacity输出内存容量
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_DataSign(byte[] pData, byte[] pKey, byte[] pOutput, Int32 iOutCapacity);
        //pData非对称密钥RSA2048的公私钥对，输出公钥和私钥,公钥请切换10-40位的前两位到最后
        //iOutCapacity1公钥内存容量
        //pOutput输出公钥，16进制指针
        //iOutCapacity2输出公钥内存容量
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_PPKeyGen(byte[] pData, int iOutCapacity1, byte[] pOutput, Int32 iOutCapacity2);

        /// <summary>
        /// Decrypts the key returned by the gateway using the RSA private key text. Init reads the
        /// NUL-padded result out of the caller's buffer and treats a nonzero return from the
        /// refresh step as failure.
        /// </summary>
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_KeyDecrypt(byte[] pCipherKey, byte[] pPrivKey, byte[] pOutput, Int32 iOutCapacity);

        /// <summary>
        /// Signs the session key plus a timestamp with the private key to produce the authCode for
        /// AU012 and AU013. Init treats any nonzero return as failure.
        /// </summary>
        [DllImport("CCBMisSdk.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 CCBMisSdk_KeySign(byte[] pKey, byte[]   pPrivKey, byte[] pOutput, Int32 iOutCapacity);
 
        /// <summary>
        /// Handle to the preloaded SDK, static so the load happens once per process across all
        /// instances. While the file is missing it stays zero, so every construction tries again.
        /// </summary>
        static IntPtr __dll_handler = IntPtr.Zero;


        /// <summary>
        /// 列名
        /// </summary>
        public static string Subject { get; set; }

        /// <summary>
        /// 设置的开启日期
        /// </summary>
        public DateTime ExpireDate = DateTime.Today;

        /// <summary>
        /// 商户号
        /// </summary>
        public string mchtNo { get; set; }
        /// <summary>
        /// 终端号
        /// </summary>
        public string termNo { get; set; }
        /// <summary>
        /// 分行号
        /// </summary>
        public string BRANCHID { get; set; }
        /// <summary>
        /// 柜台号
        /// </summary>
        public string POSID { get; set; }

        /// <summary>
        /// 公钥
        /// </summary>
        public string public_key { get; set; }

        /// <summary>
        /// 私钥
        /// </summary>
        public string private_key { get; set; }

        /// <summary>
        /// 密钥
        /// </summary>
        public string key { get; set; }

        /// <summary>
        /// authCode
        /// </summary>
        public string authCode { get; set; }
        /// <summary>
        /// 密钥
        /// </summary>
        public string MD5Key { get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        public string AddressInfo { get; set; }

        /// <summary>
        /// Sets the interface label and preloads the SDK. Windows then resolves the later DllImport
        /// calls to CCBMisSdk.dll to the module already loaded under that name.
        /// </summary>
        public n_onlinepay_ccbv2()
            :base()
        {
            InterFaceType = "建行支付V2";
            if (__dll_handler == IntPtr.Zero)
            {
                try
                {
                    // The SDK is looked up only in NoName.ApplicationPath, and a missing file is
                    // silently skipped here.
                    var ls_file = NoName.ApplicationPath + "\\CCBMisSdk.dll";
                    if (File.Exists(ls_file))
                        __dll_handler = LoadLibrary(ls_file);
                }
                finally
                {
                    // Runs in finally, so the process-wide working directory becomes the
                    // application path whether or not the load succeeded. This affects every
                    // thread.
                    Directory.SetCurrentDirectory(NoName.ApplicationPath);
                }
            }
        }

        /* 需要的最少参数
         *  billid:订单号
         *  
         *  total_fee:交易金额
         *  订单信息
         * 
         *  订单
         *  
         */
        /// <summary>
        /// 建行支付参见IsvBusMerLogic202 .pdf
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePay(xdic js)
        {
            // ostr first holds the comma list of transData fields allowed for the operation. It is
            // later reused for the encrypted payload and the serialized header.
            string ostr = string.Empty;
            string ocks = string.Empty;
            string signdata = string.Empty;
            string url = string.Empty;
            string stringReq = string.Empty;
            string ls_result = string.Empty;
            string ls_path = string.Empty;

            DateTime dt = DateTime.Today;
            double ldc_total_fee = 0;
            string ls_SaleMoney = string.Empty;
            string ls_PayMent = Jalmevik.Forest.ForestJson.GetItem(js, "payment");
            string exctype = string.Empty;

            // Request header. Its sorted key order fixes the field order in the serialized JSON.
            SortedDictionary<string, object> sortedDictionary = new SortedDictionary<string, object>();
            xdic authenresult = new xdic();
            int ret = 0;
            // 2048-byte output buffers. Each SDK call is given a capacity of 2048 and writes
            // NUL-padded text into them.
            byte[] C0 = new byte[2048];
            byte[] rand = new byte[2048];
            byte[] key = new byte[2048];
            bool lb_dnserror = false;

            // Init runs before every request so that MD5Key and ExpireDate are current. Its
            // refresh can update sys_config["SecretKey"], which the sys_config branch below reads.
            Init();

            var ls_subject = Subject?? string.Empty;
            if (ls_subject == string.Empty && Options != null)
                ls_subject = Options.GetString("WeiXin", "subject");

            if (ls_subject == string.Empty)
                ls_subject = "微信支付付款";

            ls_SaleMoney = Jalmevik.Forest.ForestJson.GetItem(js, "SaleMoney");

            // SaleMoney falls back to sum_pay when it is empty or not numeric. The chosen value is
            // restored into js after the call and echoed in the result.
            if (ls_SaleMoney == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ls_SaleMoney))
                ls_SaleMoney = Jalmevik.Forest.ForestJson.GetItem(js, "sum_pay");

            string ls_order_sn = Jalmevik.Forest.ForestJson.GetItem(js, "order_sn");

            if (ls_order_sn.Length > 20)
                throw new Exception("订单号长度超长!");

            // If no order_sn is given, billid is used and written back so that later reads of
            // js["order_sn"] see it.
            if(ls_order_sn == string.Empty)
            {
                ls_order_sn = Jalmevik.Forest.ForestJson.GetItem(js, "billid");
                js["order_sn"] = ls_order_sn;
            }

            // Func takes precedence over PayType in selecting the operation. GetOnlinePayResult
            // and OnlinePayCancel set both.
            exctype = Jalmevik.Forest.ForestJson.GetItem(js, "Func");
            if (exctype == string.Empty)
                exctype = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");

            // Fills cur_pay from the first non-empty of total_fee, SaleMoney, pay_total and Total,
            // checked in that order.
            if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay") == string.Empty)
            {
                js["cur_pay"] = js["total_fee"];

                if(Jalmevik.Forest.ForestJson.GetItem(js,"cur_pay") == string.Empty)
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

            // For a new payment, an order number shorter than 10 characters is replaced by a
            // generated one.
            if(ls_order_sn.Length < 10 && exctype == "createandpay")
            {
                ls_order_sn = DateTime.Now.Ticks.ToString();
                // The tick count is prefixed with the leading digits of the current timestamp to
                // pad it to 20 characters. With an 18-digit tick count, Substring(0, 2) adds 2
                // characters, giving exactly 20, the maximum accepted above.
                var ls_order_sn2 = DateTime.Now.ToString("yyyyMMddHHmmssfff").Substring(0, 20 - ls_order_sn.Length);
                ls_order_sn = ls_order_sn2 + ls_order_sn;
                Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", ls_order_sn);
            }

            var ls_scanpayno = Jalmevik.Forest.ForestJson.GetItem(js, "ScanPayNo");

            if (ls_scanpayno != string.Empty)
            {
                // The first two characters of the scanned code pick the payment label: "28" gives
                // 支付宝, "10" to "15" give 微信, "51" gives 翼支付, "62" gives 银联云闪付 and "01" gives 数币.
                // Any other prefix keeps the payment value from js.
                switch (ls_scanpayno.Substring(0, 2))
                {
                    //支付宝
                    case "28":
                        ls_PayMent = "支付宝";
                        break;
                    //微信
                    case "10":
                    case "11":
                    case "12":
                    case "13":
                    case "14":
                    case "15":
                        ls_PayMent = "微信";
                        break;
                    //翼支付
                    case "51":
                        ls_PayMent = "翼支付";
                        break;
                    //银联云闪付
                    case "62":
                        ls_PayMent = "银联云闪付";
                        break;
                    case "01":
                        ls_PayMent = "数币";
                        break;
                    //百度平台
                    case "xx":
                        ls_PayMent = "百度";
                        break;
                }
            }

            // Without sys_config the credentials come from the instance properties, and mchtNo and
            // public_key are required. With sys_config they are read from its fields.
            if (sys_config == null)
            {
                if (mchtNo == null || mchtNo == string.Empty) throw new ServerWarningException("未能获取mchtNo，不能完成支付！");
                if (public_key == null || public_key == string.Empty) throw new ServerWarningException("未能获取public_key，不能完成支付！");
                
                authenresult["mchtNo"] = mchtNo;
                authenresult["termNo"] = termNo;
                authenresult["BRANCHID"] = BRANCHID;
                authenresult["public_key"] = public_key;
                authenresult["private_key"] = private_key;
                authenresult["MD5Key"] = MD5Key;
                authenresult["authCode"] = authCode;
                authenresult["ExpireDate"] = ExpireDate;
                authenresult["AddressInfo"] = AddressInfo;
            }
            else
            {
                authenresult["mchtNo"] = sys_config["PartnerID"];
                authenresult["termNo"] = sys_config["openid"];
                authenresult["BRANCHID"] = sys_config["AppID"];
                authenresult["public_key"] = sys_config["Public_KEY"];
                authenresult["private_key"] = sys_config.GetString("private_key");
                authenresult["MD5Key"] = sys_config.GetString("SecretKey");
                authenresult["authCode"] = sys_config.GetString("LogID");
                // LogPass holds the key expiry. A value that is not a date becomes the fixed
                // fallback date used by Init too, which always counts as expired.
                authenresult["ExpireDate"] = base_function.IsDateTime(sys_config.GetString("LogPass")) ? sys_config.GetDateTime("LogPass") : new DateTime(2000,1,1);
                authenresult["AddressInfo"] = sys_config.GetString("parm");
            }

            // Each operation picks a txnCode and the transData fields it may send. "return" throws
            // before any request is made.
            switch (exctype)
            {
                case "createandpay":
                    string ps = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");

                    // Both an empty and a non-numeric cur_pay are rejected before parsing, so
                    // double.Parse only sees numeric text.
                    if (ps == string.Empty || !Jalmevik.Forest.base_function.IsNumber(ps))
                    {
                        throw new Exception("微支付不允许空刷！");
                    }

                    ldc_total_fee = double.Parse(ps);

                    // A zero or negative amount is refused. For example, cur_pay "0" stops here.
                    if (ldc_total_fee <= 0) throw new Exception("收银金额错误！");

                    ps = Jalmevik.Forest.ForestJson.GetItem(js, "cur_pay");
                    if (Jalmevik.Forest.base_function.IsNumber(ps))
                        js["Total"] = ps;

                    // The whitelist applied below to transData. Fields not listed for this
                    // operation are removed.
                    ostr = "amt,orderNo,qrCode,khyhqEntity,bsnItm,txnItm";
                    sortedDictionary["txnCode"] = "PY001";
                    break;
                case "query":
                case "refresh":
                    ostr = "orderNo";
                    sortedDictionary["txnCode"] = "QR001";                    
                    break;
                case "cancel":
                case "close":
                    ostr = "orderNo";
                    sortedDictionary["txnCode"] = "PY003";
                    break;
                case "return":
                    ostr = "amt,orderNo,numberId";
                    sortedDictionary["txnCode"] = "RF001";
                    throw new ServerWarningException("建行支付不支持退货！");
                case "return_query":
                    ostr = "numberId";
                    sortedDictionary["txnCode"] = "QR003";
                    break;
            }

            // Fixed header fields. data and sign are empty placeholders here and are filled after
            // encryption.
            sortedDictionary["apiVer"] = "1.2.0";
            sortedDictionary["txnCode"] = sortedDictionary["txnCode"] ?? "";
            sortedDictionary["mchtNo"] = authenresult["mchtNo"];
            sortedDictionary["termNo"] = authenresult["termNo"];
            sortedDictionary["termType"] = "11";
            sortedDictionary["termSN"] = "";
            // Three zeros are appended to xapi.timestamp(). The same string is prefixed to the
            // signed data below, so both must use this exact value.
            sortedDictionary["timeStamp"] = xapi.timestamp().ToString() + "000";
            sortedDictionary["data"] = "";
            sortedDictionary["sign"] = "";
            sortedDictionary["publicKey"] = "";
            sortedDictionary["authCode"] = "";

            xdic xdc_transData = new xdic();

            // amt is read from cur_pay as a decimal. Operations that do not list amt drop it in
            // the filter below.
            xdc_transData["amt"] = js.GetDecimal("cur_pay");
            xdc_transData["orderNo"] = js["order_sn"];
            xdc_transData["qrCode"] = js["ScanPayNo"];
            xdc_transData["khyhqEntity"] = "";
            xdc_transData["bsnItm"] = "";
            xdc_transData["txnItm"] = "";

            // For return operations, the scanned code is sent as orderNo and the local order
            // number as numberId.
            if (exctype == "return" || exctype == "return_query")
            {
                xdc_transData["orderNo"] = js["ScanPayNo"];
                xdc_transData["numberId"] = js["order_sn"];
            }

            // Commas are wrapped around the list so that each key is matched as a whole item. The
            // match is case-insensitive, so for "query" only orderNo survives.
            ostr = "," + ostr + ",";
            foreach (string ls_key in xdc_transData.Keys.ToList())
            {
                if (ostr.ToLower().IndexOf("," + ls_key.ToLower() + ",") < 0)
                    xdc_transData.Remove(ls_key);

                // Empty or null values are removed as well. khyhqEntity, bsnItm and txnItm are set
                // to "" above, so they never reach the gateway.
                if (xdc_transData[ls_key] == null || xdc_transData[ls_key].ToString() == string.Empty)
                    xdc_transData.Remove(ls_key);
            }
            
            // The keys are copied to a list so that entries can be removed while looping. This
            // drops termSN, publicKey, authCode and the empty data and sign placeholders.
            List<string> pdicKey = sortedDictionary.Keys.ToList();

            foreach (string ls_key in pdicKey)
            {
                if (sortedDictionary[ls_key] == null || sortedDictionary[ls_key].ToString() == string.Empty)
                    sortedDictionary.Remove(ls_key);
            }

            // Wrapper that is encrypted as a whole: a fixed address text, AddressInfo as gps, and
            // the filtered transData.
            xdic req = new xdic();
            req["address"] = "xxx";
            req["gps"] = authenresult["AddressInfo"];
            req["transData"] = xdc_transData;


            signdata = string.Empty;

         
            // The request JSON and MD5Key are converted to bytes in the system default code page.
            // DataEncrypt writes the ciphertext as text, and trailing NULs are then stripped.
            C0 = (System.Text.Encoding.Default.GetBytes(xjson.to_string(req)));
            key = (System.Text.Encoding.Default.GetBytes(authenresult.GetString("MD5Key")));

            ret = CCBMisSdk_DataEncrypt(C0, key, rand, 2048);
            ostr = System.Text.Encoding.Default.GetString(rand).Trim().Replace("\0", "");

            // The signed input is the header timestamp followed directly by the ciphertext.
            // Changing either part after this point would invalidate the signature.
            signdata = (sortedDictionary["timeStamp"] as string) + ostr;

            // The buffer is reallocated so that leftover ciphertext bytes cannot trail the
            // signature text.
            rand = new byte[2048];
            C0 = System.Text.Encoding.Default.GetBytes(signdata);
            ret = CCBMisSdk_DataSign(C0, key, rand, 2048);
            ocks = System.Text.Encoding.Default.GetString(rand).Trim().Replace("\0", "");

            // data and sign are re-added after the empty-value pass removed them. The sorted
            // dictionary puts them back in key order.
            sortedDictionary["data"] = ostr;
            sortedDictionary["sign"] = ocks;

            url = "https://smartpos.ccb.com/mis/misapi";

            xdic res = null;

            try
            {
                // The header is serialized and posted as JSON. The reply's data field is encrypted
                // with the same MD5Key.
                ostr = xjson.to_string(sortedDictionary);

                ls_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
                dt = DateTime.Now;

                stringReq = Jalmevik.Forest.n_httpobject.GetWebMethodResult(url, "POST", null, xjson.to_string(sortedDictionary), null, "application/json;charset=UTF-8;");

                res = xjson.to_object(stringReq) as xdic;

                // Only a data value longer than 10 characters is decrypted. If the decrypted text
                // does not parse as JSON, the exception is swallowed and res["data"] keeps the
                // original string.
                ls_result = res.GetString("data");
                if (ls_result.Length > 10)
                {
                    rand = new byte[2048];
                    C0 = System.Text.Encoding.Default.GetBytes(ls_result);
                    ret = CCBMisSdk_DataDecrypt(C0, key, rand, 2048);
                    ls_result = System.Text.Encoding.Default.GetString(rand);

                    try
                    {
                        var ls = xjson.to_object(ls_result) as xdic;
                        res["data"] = ls;
                    }
                    catch { }
                }
                ls_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";
            }
            catch (Exception ex)
            {
                // The exception text is appended to the raw reply so that the log file records it.
                stringReq = stringReq + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ex.StackTrace + "\r\n\r\n" + ex.GetBaseException().StackTrace;

                // On a new payment, a DNS resolution failure produces a synthetic reply with code
                // "DNS Error!" instead of throwing. Every other exception is rethrown after the
                // finally block logs it.
                if (exctype == "createandpay" && (ex.Message.StartsWith("未能解析此远程名称:") || ex.Message.StartsWith("The remote name could not be resolve")))
                {
                    res = new xdic();
                    res["code"] = "DNS Error!";
                    res["err_msg"] = ex.Message.Replace("'", "");
                    lb_dnserror = true;
                }
                else
                    throw ex;                
            }
            finally
            {
                try
                {
                    // Each call writes one log file per order, named from the order number and
                    // ticks, into a dated ResultFiles folder. Logging failures are saved and never
                    // escape.
                    if (!Directory.Exists(ls_path)) Directory.CreateDirectory(ls_path);
                    ls_path = ls_path + ls_order_sn + "_" + DateTime.Now.Ticks.ToString() + ".txt";
                    File.WriteAllText(ls_path,
                        "url:\r\n" + url +
                        "\r\n\r\nposreq:\r\n" + xjson.to_string(js) +
                        "\r\n\r\nparm:\r\n" + xjson.to_string(sortedDictionary) +
                        "\r\n\r\ndata:\r\n" + xjson.to_string(req) +
                        "\r\n\r\nRequestTime:\r\n" + dt.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    "\r\n\r\nsigndata:\r\n" + signdata +
                        "\r\n\r\nreq:\r\n" + xjson.to_string(sortedDictionary) +
                        "\r\n\r\nReturn:\r\n" + stringReq +
                        "\r\n\r\nResult:\r\n" + ls_result.Replace("\0", "") +
                        "\r\n\r\nReturnTime:\r\n" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                        "\r\n\r\nFull:\r\n" + xjson.to_string(res) + "\r\n\r\n", Encoding.Default);
                    // Newlines are stripped after the log write, so the length check below
                    // measures the flattened reply.
                    stringReq = stringReq.Replace("\r\n", "");
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                }
            }

            // The DNS-error path skips restoring SaleMoney and the empty-reply check, and goes
            // straight to status mapping.
            if (!lb_dnserror)
            {
                Jalmevik.Forest.ForestJson.SetItem(js, "SaleMoney", ls_SaleMoney);

                if (stringReq == null || stringReq.Length < 10)
                    throw new ServerWarningException("获取支付结果失败,按任意键重新获取!");
            }

            // Status defaults to "01". It becomes "00" only in success branches and "09" on a
            // successful cancel.
            res["Status"] = "01";

            var retCode = res.GetString("retCode").ToUpper();
            var retErrMsg = res.GetString("retErrMsg");

            var reqdata = res["data"] as xdic;

            // rec is the decrypted transData, or an empty xdic when data was not decrypted to an
            // object. Its statusCode drives the second switch.
            xdic rec = reqdata != null && reqdata["transData"] is xdic ? reqdata["transData"] as xdic : new xdic();

            // A query rejected with retCode "01" and carrying no statusCode is marked FAIL, so the
            // second switch reports ORDER_FAIL.
            if (res.GetString("retCode") == "01" && exctype == "query"
                && rec.GetString("statusCode") == string.Empty)
                rec["statusCode"] = "FAIL";

            // The first mapping is from the gateway retCode: "02" gives WAIT, "00" with a positive
            // amt on createandpay gives success, "01" gives ORDER_FAIL, and anything else gives
            // waiting fields.
            switch(retCode)
            {
                case "02":
                    retCode = "WAIT";
                    res["result_message"] = "正在等待用户输入密码！";
                    res["code"] = "WAIT_BUYER_PAY";
                    res["order_status"] = "TRADE_SUCCESS";
                    res["trade_status"] = "WAIT_BUYER_PAY";
                    rec["statusCode"] = "WAIT";
                    break;
                case "00":
                    if (exctype == "createandpay" && rec.GetString("code") == string.Empty && rec.GetDecimal("amt") > 0)
                    {
                        retCode = "OK";
                        res["code"] = "SUCCESS";
                        res["Status"] = "00";
                        res["order_status"] = "SUCCESS";
                        res["trade_status"] = "TRADE_SUCCESS";
                    }
                    else
                    {
                        res["result_message"] = "正在等待用户输入密码！";
                        res["code"] = "WAIT_BUYER_PAY";
                        res["order_status"] = "TRADE_SUCCESS";
                        res["trade_status"] = "WAIT_BUYER_PAY";
                    }
                    break;
                case "01":
                    retCode = "ORDER_FAIL";
                    res["code"] = "ORDER_FAIL";
                    res["order_status"] = "ORDER_FAIL";
                    res["trade_status"] = "ORDER_FAIL";
                    rec["statusCode"] = "FAIL";
                    break;
                default:
                        res["result_message"] = "正在等待用户输入密码！";
                        res["code"] = "WAIT_BUYER_PAY";
                        res["order_status"] = "TRADE_SUCCESS";
                        res["trade_status"] = "WAIT_BUYER_PAY";                        
                    break;
            }

            // This switch runs after the retCode switch and overwrites its fields, so the final
            // state follows statusCode. An empty statusCode falls to default and yields WAIT, even
            // after a "00" success above.
            switch (rec.GetString("statusCode"))
            {
                case "00":
                    retCode = "OK";
                    res["code"] = "SUCCESS";
                    res["Status"] = "00";
                    res["order_status"] = "SUCCESS";
                    res["trade_status"] = "TRADE_SUCCESS";
                    res["statusCode"] = "02";
                    break;
                case "01":
                case "FAIL":
                    retCode = "ORDER_FAIL";
                    res["code"] = "ORDER_FAIL";
                    res["order_status"] = "ORDER_FAIL";
                    res["trade_status"] = "ORDER_FAIL";
                    res["statusCode"] = "FAIL";
                    break;
                // A pending "02" on a query becomes ORDER_FAIL once two minutes have passed since
                // busdate. For example, busdate 10:00:00 queried at 10:02:00 fails. An exception
                // while reading busdate keeps the order waiting.
                case "02":
                    var lb_wait = true;
                    try
                    {
                        var dtbg = js.GetDateTime("busdate");
                        if (exctype == "query" && DateTime.Now >= dtbg.AddMinutes(2))
                        {
                            retCode = "ORDER_FAIL";
                            res["code"] = "ORDER_FAIL";
                            res["order_status"] = "ORDER_FAIL";
                            res["trade_status"] = "ORDER_FAIL";
                            res["statusCode"] = "FAIL";
                            lb_wait = false;
                        }
                    }
                    catch
                    {
                        lb_wait = true;
                    }

                    if (lb_wait)
                    {
                        retCode = "WAIT";
                        res["result_message"] = "正在等待用户输入密码！";
                        res["code"] = "WAIT_BUYER_PAY";
                        res["order_status"] = "TRADE_SUCCESS";
                        res["trade_status"] = "WAIT_BUYER_PAY";
                        res["statusCode"] = "WAIT";
                    }
                    break;
                case "WAIT":
                default:
                    retCode = "WAIT";
                    res["result_message"] = "正在等待用户输入密码！";
                    res["code"] = "WAIT_BUYER_PAY";
                    res["order_status"] = "TRADE_SUCCESS";
                    res["trade_status"] = "WAIT_BUYER_PAY";
                    res["statusCode"] = "WAIT";
                    break;
            }

            retErrMsg = res.GetString("retErrMsg");

            // The result echoes the sale amount chosen earlier and the payment label from the
            // scan-code prefix.
            res["total_amount"] = ls_SaleMoney;
            res["SaleMoney"] = ls_SaleMoney;
            // Lowercase retcode carries the mapped value (OK, WAIT, ORDER_FAIL, or the raw code),
            // separate from the gateway's retCode.
            res["retcode"] = retCode;
            res["Message"] = res["retErrMsg"];
            
            res["sub_msg"] = retErrMsg;
            res["PayMent"] = ls_PayMent;

            // A cancel is reported as Status "09" only when the gateway returned retCode "00".
            if(exctype == "cancel")
            {
                if(res.GetString("retCode") == "00")
                {
                    res["Status"] = "09";
                    res["Message"] = "订单已取消!";
                }
            }

            return res;
        }
        /// <summary>
        /// Cached instance and method from the managed helper assembly, loaded on first use by the
        /// string GenerateSign overload.
        /// </summary>
        static object sobj = null;
        /// <summary>
        /// Static lock, so only one instance at a time performs the AU012 and AU013 key refresh.
        /// </summary>
        static object __Locker = new object();
        static MethodInfo __make = null;

        /// <summary>
        /// 发送请求前初始化
        /// </summary>
        public bool Init()
        {
            byte[] rand = new byte[2048];
            byte[] C0 = new byte[2048];
            byte[] key = new byte[2048];
            Int32 ret = 0;

            string url = string.Empty;
            string signdata = string.Empty;
            string retstring = string.Empty;
            string login_path = string.Empty;

            string tpubkey = string.Empty;
            string prikey = string.Empty;
            string reqstring = string.Empty;
            string cypKey = string.Empty;
            string validDate = string.Empty;
            string key2 = string.Empty;
            string ls_appkey = string.Empty;
            string organ = string.Empty;

            StringBuilder sb = new StringBuilder();
            xdic res = new xdic();
            xdic form = new xdic();
            string sql = string.Empty;

            xdic js = null;

            // When sys_config is present, its fields overwrite the credential properties on every
            // call, including MD5Key from SecretKey.
            js = sys_config;

            if(js != null)
            {
                mchtNo = js.GetString("PartnerID");
                termNo = js.GetString("OpenID");
                BRANCHID = js.GetString("appid");
                public_key = js.GetString("PUBLIC_KEY");
                private_key = js.GetString("private_key");
                MD5Key = js.GetString("SecretKey");
                authCode = js.GetString("LogID");
                ExpireDate = base_function.IsDateTime(js.GetString("LogPass")) ? js.GetDateTime("LogPass") : new DateTime(2000,1,1);
                AddressInfo = js.GetString("parm");
            }

            tpubkey = public_key;
            prikey = private_key;

            // Returns at once while a session key exists and expires at least 10 days from now.
            // Expiry 15 days away returns here; expiry 8 days away goes on to refresh.
            if (!String.IsNullOrEmpty(MD5Key) && ExpireDate >= DateTime.Now.AddDays(10))
                return true;

            login_path = NoName.ApplicationPath + "\\ResultFiles\\" + DateTime.Now.ToString("yyyy-MM-dd") + "\\";

            if (!Directory.Exists(login_path)) Directory.CreateDirectory(login_path);

            // With no session key, AU011 requests one using the public key and authCode. Both RSA
            // keys must be present.
            if(String.IsNullOrEmpty(MD5Key))
            {
                if (String.IsNullOrEmpty(public_key) || String.IsNullOrEmpty(private_key))
                {
                    throw new Exception("公钥私钥获取失败");
                }

                res["txnCode"] = "AU011";
                res["mchtNo"] = mchtNo;
                res["termNo"] = termNo;
                res["timeStamp"] = xapi.timestamp();
                res["publicKey"] = tpubkey;
                res["authCode"] = authCode;

                url = "https://smartpos.ccb.com/mis/misapi";
                // The AU011 body is plain JSON with no SDK signing, and its timestamp has no "000"
                // suffix.
                signdata = xjson.to_string(res);

                try
                {
                    retstring = n_httpobject.GetWebMethodResult(url, "POST", null, signdata, null, "application/json;charset=UTF-8;");

                    res = xjson.to_object(retstring) as xdic;
                }
                catch (Exception ex)
                {
                    // A failed post leaves res as the request object, so the retCode check below
                    // does not see "00".
                    retstring = ex.Message + "\r\n" + ex.StackTrace;
                }
                finally
                {
                    // Each key exchange step writes an Authen, Update or Commit log file into the
                    // dated folder. Write errors are ignored.
                    reqstring = login_path + "\\Authen_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                    try
                    {
                        File.WriteAllText(reqstring, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + tpubkey
                        + "\r\n\r\nreq:\r\n" + signdata + "\r\n\r\nResult:\r\n" + retstring);
                    }
                    catch { }

                }

                // The returned key is encrypted. KeyDecrypt recovers it with the private key text,
                // and trailing NULs are stripped.
                cypKey = res.GetString("key");

                key = System.Text.Encoding.Default.GetBytes(cypKey);
                rand = System.Text.Encoding.Default.GetBytes(prikey);

                ret = CCBMisSdk_KeyDecrypt(key, rand, C0, 2048);
                key2 = System.Text.Encoding.Default.GetString(C0).Trim().Replace("\0", "");

                //回写

                if (res.GetString("retCode") == "00")
                {
                    //回写数据库!
                    try
                    {
                        // The session key is adopted only on retCode "00". Public key, private
                        // key, MD5Key and validDate are then written as four "replace" rows in one
                        // transaction.
                        MD5Key = key2;
                    
                        using (SQLDbConnection conn = new SQLDbConnection())
                        {
                            conn.Database = "db" + corpid;
                            conn.Open();

                            res["corpid"] = corpid;
                            res["code"] = "public_key";
                            res["status"] = 1;
                            res["message"] = tpubkey;
                            res["automatism_len"] = 0;
                            res["state"] = "正常";
                            res["type"] = "SYSTEM";


                            sql = ForestJson.to_sql(res, "system_config",
                                "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                            sb.AppendLine(sql);

                            res["code"] = "private_key";
                            res["message"] = prikey;

                            sql = ForestJson.to_sql(res, "system_config",
                                "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                            sb.AppendLine(sql);


                            res["code"] = "MD5Key";
                            res["message"] = key2;

                            sql = ForestJson.to_sql(res, "system_config",
                                "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                            sb.AppendLine(sql);

                            res["code"] = "validDate";
                            // validDate arrives as eight yyyyMMdd digits and is reformatted as
                            // yyyy-MM-dd before storing.
                            res["message"] = res.GetString("validDate").Substring(0,4) + "-" + res.GetString("validDate").Substring(4,2) + "-" + res.GetString("validDate").Substring(6,2);

                            sql = ForestJson.to_sql(res, "system_config",
                                "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                            sb.AppendLine(sql);

                            sql = sb.ToString();

                            conn.ExecuteSQLTransaction(sql);
                        }
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                    }
                }

            }

            // ExpireDate is not changed by AU011, so a newly obtained key still goes through the
            // refresh below unless the configured expiry is already far enough away.
            lock(__Locker)
            {
                if (ExpireDate < DateTime.Now.AddDays(10))
                {
                    res = new xdic();

                    //动态密钥更新
                    res["txnCode"] = "AU012";
                    res["mchtNo"] = mchtNo;
                    res["termNo"] = termNo;
                    res["timeStamp"] = xapi.timestamp().ToString() + "000";
                    res["publicKey"] = public_key;

                    // The signed text is the current session key, or the key just decrypted when
                    // MD5Key is unset, followed by the suffixed timestamp.
                    signdata = (string.IsNullOrEmpty(MD5Key) ? key2 : MD5Key) + res.GetString("timeStamp");

                    rand = System.Text.Encoding.Default.GetBytes(signdata);
                    key = System.Text.Encoding.Default.GetBytes(private_key);
                    ret = CCBMisSdk_KeySign(rand, key, C0, 2048);
                    if (ret != 0) throw new Exception("密钥更新失败:authCode生成失改");

                    // The signature is read as UTF-8 up to the first zero byte in the output
                    // buffer.
                    int endIndex = Array.IndexOf(C0, (byte)0);

                    signdata = System.Text.Encoding.UTF8.GetString(C0, 0, endIndex);

                    res["authCode"] = signdata;

                    url = "https://smartpos.ccb.com/mis/misapi";
                    signdata = xjson.to_string(res);

                    try
                    {
                        // AU012 returns a new encrypted key and its validDate. Both are used only
                        // when retCode is "00".
                        retstring = n_httpobject.GetWebMethodResult(url, "POST", null, signdata, null, "application/json;charset=UTF-8;");
                        res = xjson.to_object(retstring) as xdic;
                    }
                    catch (Exception ex)
                    {
                        retstring = ex.Message + "\r\n" + ex.StackTrace;
                    }
                    finally
                    {
                        reqstring = login_path + "\\Update_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                        try
                        {
                            File.WriteAllText(reqstring, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + tpubkey
                            + "\r\n\r\nreq:\r\n" + signdata + "\r\n\r\nResult:\r\n" + retstring);
                        }
                        catch (Exception ex) { Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace); }

                    }
                    
                    //带回写
                    if (res.GetString("retCode") == "00")
                    {
                        //更新解密密钥
                        cypKey = res.GetString("key");

                        key = System.Text.Encoding.Default.GetBytes(cypKey);
                        rand = System.Text.Encoding.Default.GetBytes(prikey);

                        // The buffer is cleared before decryption so that signature bytes from the
                        // previous step cannot trail the new key.
                        C0 = new byte[2048];
                        ret = CCBMisSdk_KeyDecrypt(key, rand, C0, 2048);

                        if (ret != 0) throw new Exception("密钥更新失败:密钥解密失败!");
                        key2 = System.Text.Encoding.Default.GetString(C0).Trim().Replace("\0", "");

                        validDate = res.GetString("validDate").Substring(0,4) + "-" + res.GetString("validDate").Substring(4,2) + "-" + res.GetString("validDate").Substring(6,2);

                        //提交确认
                        res = new xdic();
                        // AU013 confirms the new key by signing it with the new timestamp. The key
                        // is only adopted after this confirmation returns "00".
                        res["txnCode"] = "AU013";
                        res["mchtNo"] = mchtNo;
                        res["termNo"] = termNo;
                        res["timeStamp"] = xapi.timestamp().ToString() + "000";
                        res["publicKey"] = public_key;

                        signdata = key2 + res.GetString("timeStamp");

                        rand = System.Text.Encoding.Default.GetBytes(signdata);
                        key = System.Text.Encoding.Default.GetBytes(private_key);

                        ret = CCBMisSdk_KeySign(rand, key, C0, 2048);

                        if (ret != 0) throw new Exception("更新确认失败:authCode生成失败!");

                        signdata = System.Text.Encoding.Default.GetString(C0).Trim().Replace("\0", "");

                        res["authCode"] = signdata;

                        url = "https://smartpos.ccb.com/mis/misapi";
                        signdata = xjson.to_string(res);

                        try
                        {
                            retstring = n_httpobject.GetWebMethodResult(url, "POST", null, signdata, null, "application/json;charset=UTF-8;");
                            res = xjson.to_object(retstring) as xdic;
                        }
                        catch (Exception ex)
                        {
                            retstring = ex.Message + "\r\n" + ex.StackTrace;
                        }
                        finally
                        {
                            reqstring = login_path + "\\Commit_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt";
                            try
                            {
                                File.WriteAllText(reqstring, "url:\r\n" + url + "\r\n\r\npublic_key:\r\n" + tpubkey
                                + "\r\n\r\nreq:\r\n" + signdata + "\r\n\r\nResult:\r\n" + retstring);
                            }
                            catch { }

                        }

                        if (res.GetString("retCode") == "00")
                        {
                            //更新密钥!
                            MD5Key = key2;
                            // Setting ExpireDate from validDate makes later Init calls on this
                            // instance return early until 10 days before expiry.
                            ExpireDate = DateTime.Parse(validDate);

                            // The new key is written back to sys_config so that the next Init,
                            // which reloads MD5Key from SecretKey, does not restore the old key.
                            if(sys_config != null)
                                sys_config["SecretKey"] = key2;

                            // sb still holds any statements appended during the AU011 step, so
                            // those run again in this transaction together with the four new rows.
                            using (SQLDbConnection conn = new SQLDbConnection())
                            {
                                conn.Database = "db" + corpid;
                                conn.Open();

                                res["corpid"] = corpid;
                                res["code"] = "public_key";
                                res["status"] = 1;
                                res["message"] = tpubkey;
                                res["automatism_len"] = 0;
                                res["state"] = "正常";
                                res["type"] = "SYSTEM";
                                // validDate is kept in res so that the validDate row below reads
                                // it back as its message.
                                res["validDate"] = validDate;

                                sql = ForestJson.to_sql(res, "system_config",
                                    "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                                sb.AppendLine(sql);

                                res["code"] = "private_key";
                                res["message"] = prikey;

                                sql = ForestJson.to_sql(res, "system_config",
                                    "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                                sb.AppendLine(sql);


                                res["code"] = "MD5Key";
                                res["message"] = key2;

                                sql = ForestJson.to_sql(res, "system_config",
                                    "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                                sb.AppendLine(sql);

                                res["code"] = "validDate";
                                res["message"] = res["validDate"];

                                sql = ForestJson.to_sql(res, "system_config",
                                    "replace", "corpid,code,status,message,automatism_len,state,type", "", ";");

                                sb.AppendLine(sql);

                                sql = sb.ToString();

                                conn.ExecuteSQLTransaction(sql);
                            }
                        }
                    }
                }
            }
            #region 密钥信息回传企业服务端
            // Runs on every Init that did not return early. It reads the stored keys back from
            // system_config and reports them upstream. Any failure here is only logged.
            try
            {
                using (SQLDbConnection conn = new SQLDbConnection())
                {
                    conn.Database = "db" + corpid;
                    conn.Open();

                    res["corpid"] = corpid;
                    res["code"] = "public_key";
                    res["status"] = 1;
                    res["message"] = tpubkey;
                    res["automatism_len"] = 0;
                    res["state"] = "正常";
                    res["type"] = "SYSTEM";
                    res["type"] = "建行支付V2";

                    res["mchtNo"] = mchtNo;
                    res["termNo"] = termNo;

                    sql = "select message from system_config where code='public_key'";
                    res["public_key"] = conn.GetString(sql);

                    sql = "select message from system_config where code='private_key'";
                    res["private_key"] = conn.GetString(sql);

                    sql = "select message from system_config where code='MD5Key'";
                    res["SecretKey"] = conn.GetString(sql);

                    sql = "select message from system_config where code='validDate'";
                    res["validDate"] = conn.GetString(sql);

                    // AppSecrect supplies the signing key for the upstream report, and MS supplies
                    // the organ value.
                    sql = "select message from system_config where code='AppSecrect'";
                    ls_appkey = conn.GetString(sql);

                    sql = "select message from system_config where code='MS'";
                    organ = conn.GetString(sql);

                    res["type"] = "建行支付V2";
                }

                // Posts the key report to a fixed upstream endpoint, with the merged record as the
                // only item in data.
                url = "http://api.vendor.example/v4_1/lion/UpdatePayInfo";
                form = new xdic();

                form["corpid"] = corpid;
                form["organ"] = organ;
                form["data"] = new List<xdic>() { res };

                // Without a signing key the report is skipped and Init returns false. This is the
                // only false result.
                if(string.IsNullOrEmpty(ls_appkey))
                {
                    xerr.save_exception("系统未正确配置签名密钥!");
                    return false;
                }

                Jalmevik.Forest.ForestJson.GenerateSign(form, ls_appkey);
                retstring = n_httpobject.GetWebMethodResult(url, "POST", null, xjson.to_string(form));
                res = xjson.to_object(retstring) as xdic;

                // A ReturnCode other than "OK" is logged but does not change the result of Init.
                if (res.GetString("ReturnCode") != "OK")
                {
                    xerr.save_exception(new Exception(res.GetString("__error_message")));
                }
            }
            catch (Exception ex)
            {
                g.xerr.save_exception(ex);
            }

            #endregion
            return true;
        }

        /// <summary>
        /// 微信支付查询
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object GetOnlinePayResult(xdic js)
        {
            //订单处理类型
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "query");
            // Marks the call as a query, keeping return_query when the caller asked for it. The
            // billid becomes the order number queried.
            js["Func"] = js.GetString("Func") == "return_query" ? "return_query" : "query";

            //订单号
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            object o = OnlinePay(js);
            return o;
        }

        /// <summary>
        /// 关闭支付订单接口
        /// </summary>
        /// <param name="js"></param>
        /// <returns></returns>
        public override object OnlinePayCancel(xdic js)
        {
            // Both PayType and Func are set, so OnlinePay picks the cancel branch (txnCode PY003)
            // whatever Func held before.
            Jalmevik.Forest.ForestJson.SetItem(js, "PayType", "cancel");
            Jalmevik.Forest.ForestJson.SetItem(js,"Func","cancel");
            //订单号
            Jalmevik.Forest.ForestJson.SetItem(js, "order_sn", Jalmevik.Forest.ForestJson.GetItem(js, "billid"));

            object o = OnlinePay(js);

            return o;
        }
        

        public override string GetErrorReturnMessage(Exception ex)
        {
            string ret = string.Empty;

            // Builds the failure text, for example "FAIL\nStatus:01,Message:timeout" for an
            // exception message of "timeout".
            ret = "FAIL\n";
            ret += string.Format("Status:01,Message:{0}", ex.Message);

            return ret;
        }
        public override string ExecFunction(object ls_input)
        {
            // Delegates unchanged to the inherited DllExecuteOnlinePay.
            return DllExecuteOnlinePay(ls_input);
        }

        public override string GenerateSign(string ls_str, string as_apb_nonce, string as_type = "", string as_keepword = "")
        {
            // The nonce is cut to its first 8 characters for DESEncrypt.
            var as_nonce = as_apb_nonce.Length > 8 ? as_apb_nonce.Substring(0, 8) : as_apb_nonce;
            byte[] signdata = DESEncrypt("utf-16BE", ls_str, "ISO-8859-1", as_nonce);

            // The managed helper must sit in the application folder. It is loaded once with
            // Assembly.LoadFile and cached in the static fields.
            var ls_file = NoName.ApplicationPath + "\\CCB_B2CPay_Util.dll";
            if (!File.Exists(ls_file)) throw new Exception("系统运行库文件不存在!");

            if (sobj == null)
            {
                Assembly assemblyClass = Assembly.LoadFile(ls_file);
                //先通过DLL文件得到类型
                Type type = assemblyClass.GetType("CCB_B2CPay_Util.CCBPayUtil");
                //创建类的一个实例
                sobj = Activator.CreateInstance(type);

                //得到方法
                __make = type.GetMethod("makeCCBParam");
            }

            if (sobj == null || __make == null) throw new Exception("系统运行库加载失败!");
            // makeCCBParam receives the original string and the full, uncut nonce. Its string
            // result is returned as is.
            return __make.Invoke(sobj, new object[] { ls_str, as_apb_nonce }) as string;
        }

        /// <summary>
        /// Builds a parameter string from non-empty entries in sorted key order, appends an MD5
        /// signature, and DES-encrypts the result with a nonce taken from pubkey.
        /// </summary>
        public string GenerateSign(SortedDictionary<string, object> rs, string pubkey)
        {
            string ls_key = string.Empty;

            StringBuilder sb = new StringBuilder();

            string signdata = string.Empty;

            //密钥

            ls_key = string.IsNullOrEmpty(MD5Key) ? "YOUR_DEFAULT_SIGN_KEY" : MD5Key;

            foreach (KeyValuePair<string, Object> kpair in rs)
            {
                if (kpair.Value == null) continue;

                if (kpair.Value.ToString() == "")
                {
                    continue;
                }

                // Entries are joined as key=value& in the dictionary's sorted order. Removing the
                // trailing '&' afterwards gives, for example, "a=1&b=2".
                sb.Append(kpair.Key + "=" + kpair.Value.ToString()).Append("&");
            }

            sb.Length--;
            signdata = sb.ToString();

            // The MD5 is taken over the joined text with MD5Key, or a built-in fallback key,
            // appended.
            var signdatamd5 = xapi.md5(signdata + ls_key);

            // The nonce comes from pubkey: keep its last 30 characters, then the first 8 of those.
            // For a 100-character key, that is characters 70 to 77.
            if (!(pubkey.Length < 30))
            {
                pubkey = pubkey.Substring(pubkey.Length - 30);
            }

            if (!(pubkey.Length < 8))
            {
                pubkey = pubkey.Substring(0, 8);
            }

            var needencoder = signdata + "&SIGN=" + signdatamd5;
            var ls_nonce = pubkey.Length > 8 ? pubkey.Substring(0, 8) : pubkey;
            // The joined text plus "&SIGN=" and the MD5 is encoded as UTF-16BE and encrypted with
            // the 8-character nonce.
            var encoder = DESEncrypt("utf-16BE", needencoder, "ISO-8859-1", ls_nonce);

            var ls_base64 = Convert.ToBase64String(encoder);

            // After Base64 encoding, '+' is replaced by ',' before URL-encoding the result.
            ls_base64 = ls_base64.Replace("+", ",");

            return Jalmevik.Forest.n_httpobject.urlencode(ls_base64);
        }

        #endregion
    }
}
