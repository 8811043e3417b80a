/*
 * Holds SMS account settings and provides static HTTP helpers that send a parameter dictionary to
 * a remote endpoint. GetInterFace maps a provider name to a concrete subclass, and that subclass
 * overrides SendSMS; the base SendSMS always returns false. sendPost turns the parameters into a
 * query string through BuildQuery. It then either posts that string as a UTF-8 form body or
 * appends it to the URL for a GET, and reads the reply as text, for POST through
 * GetResponseAsString. LogID and LogPass write through to static fields, so every instance sees
 * the same login.
 */
using g;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

namespace Jalmevik.Forest
{
    /// <summary>
    /// Because the class is a SortedDictionary, an instance passed to sendPost or BuildQuery yields
    /// its parameters in key order under the default string comparer.
    /// </summary>
    public class SMSInterface : SortedDictionary<string, string>,HttpInterface, IDisposable
    {
        public string corpid = string.Empty;
        public string organ = string.Empty;
        public string AppSecrect = string.Empty;
        public string ApplicationSecretKey = string.Empty;
        public string CorpName = string.Empty;
        public string Errmsg = string.Empty;
        /// <summary>
        /// Built when the instance is created, from the application folder and the module file name
        /// with an .ini extension.
        /// </summary>
        public string iniFile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
        public object parm = null;
        public string SMSMessage = string.Empty;
        public string retcode = string.Empty;
        public xdic sys_token { get; set; }
        public static string __LogID = string.Empty;
        public static string __LogPass = string.Empty;

        /// <summary>
        /// Reads and writes the static __LogID, so setting it on one instance changes it for every
        /// existing and later instance.
        /// </summary>
        public string LogID
        {
            get
            {
                return SMSInterface.__LogID;
            }
            set
            {
                SMSInterface.__LogID = value;
            }
        }

        /// <summary>
        /// Backed by the static __LogPass, so it is shared by all instances in the same way as
        /// LogID.
        /// </summary>
        public string LogPass
        {
            get
            {
                return SMSInterface.__LogPass;
            }
            set
            {
                SMSInterface.__LogPass = value;
            }
        }

        /// <summary>
        /// Upper-cases the name before matching, and only one provider name is recognized; that
        /// name yields a SMSInterface_LKData and any other name throws. A null name throws
        /// NullReferenceException from ToUpper.
        /// </summary>
        public static SMSInterface GetInterFace(string as_provider)
        {
            SMSInterface smsif = new SMSInterface();
            switch (as_provider.ToUpper())
            {
                case "成都凌凯"://短信接口
                    smsif = new SMSInterface_LKData();
                    break;
                default:
                    throw new System.Exception("未正确配置系统短功能");
            }
            return smsif;
        }

        /// <summary>
        /// 发送短信基本方法，外部不得直接引用
        /// </summary>
        /// <returns></returns>
        virtual public bool SendSMS(string ls_Mobile, object obj1)
        {
            return false;
        }
        
        /// <summary>
        /// Compares the method case-insensitively: "post" in any casing sends a form-encoded UTF-8
        /// body, and every other value sends a GET with the parameters in the URL. On the POST path
        /// any exception is caught and its Message is returned in place of the response text. The
        /// GET path lets exceptions propagate.
        /// </summary>
        public static string sendPost(string url, IDictionary<string, string> parameters, string method)
        {
            if (method.ToLower() == "post")
            {
                HttpWebRequest req = null;
                HttpWebResponse rsp = null;
                System.IO.Stream reqStream = null;
                try
                {
                    req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = method;
                    // Keep-alive off and HTTP/1.0 mean one request per connection; the 5000 ms
                    // Timeout applies to GetRequestStream and GetResponse.
                    req.KeepAlive = false;
                    req.ProtocolVersion = HttpVersion.Version10;
                    req.Timeout = 5000;
                    req.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                    byte[] postData = Encoding.UTF8.GetBytes(BuildQuery(parameters, "utf8"));
                    reqStream = req.GetRequestStream();
                    reqStream.Write(postData, 0, postData.Length);
                    rsp = (HttpWebResponse)req.GetResponse();
                    // Falls back to UTF-8 when the response gives no character set.
                    Encoding encoding = string.IsNullOrEmpty(rsp.CharacterSet) ? Encoding.UTF8 : Encoding.GetEncoding(rsp.CharacterSet);
                    // GetResponseAsString reads the whole body and closes the response itself.
                    return GetResponseAsString(rsp, encoding);
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
                finally
                {
                    if (reqStream != null) reqStream.Close();
                    if (rsp != null) rsp.Close();
                }
            }
            else
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + "?" + BuildQuery(parameters, "utf8"));
                req.Method = "GET";
                // Only ReadWriteTimeout is set here, which limits stream reads and writes; waiting
                // for the response uses the default Timeout of 100 seconds.
                req.ReadWriteTimeout = 5000;
                req.ContentType = "text/html;charset=UTF-8";
                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                using (System.IO.Stream stream = rsp.GetResponseStream())
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream, Encoding.GetEncoding("utf-8")))
                {
                    string result = reader.ReadToEnd();
                    return result;
                }
            }
        }

        //组合QUERY参数
        public static string BuildQuery(IDictionary<string, string> parameters, string encode)
        {

            StringBuilder postData = new StringBuilder();
            bool hasParam = false;

            IEnumerator<KeyValuePair<string, string>> dem = parameters.GetEnumerator();
            while (dem.MoveNext())
            {
                string name = dem.Current.Key;
                string value = dem.Current.Value;
                // 忽略参数名为空的参数
                if (!string.IsNullOrEmpty(name))
                {
                    // hasParam becomes true only after a kept pair, so a skipped first entry never
                    // leaves a leading &.
                    if (hasParam)
                    {
                        postData.Append("&");
                    }
                    postData.Append(name);
                    postData.Append("=");
                    if (encode == "gb2312")
                    {
                        postData.Append(System.Web.HttpUtility.UrlEncode(value, Encoding.GetEncoding("gb2312")));
                    }
                    else if (encode == "utf8")
                    {
                        postData.Append(System.Web.HttpUtility.UrlEncode(value, Encoding.UTF8));
                    }
                    else
                    {
                        postData.Append(value);
                    }
                    hasParam = true;
                }
            }
            return postData.ToString();
        }

        //获取response响应值
        public static string GetResponseAsString(HttpWebResponse rsp, Encoding encoding)
        {
            System.IO.Stream stream = null;
            System.IO.StreamReader reader = null;

            try
            {
                // 以字符流的方式读取HTTP响应
                stream = rsp.GetResponseStream();
                reader = new System.IO.StreamReader(stream, encoding);
                return reader.ReadToEnd();
            }
            finally
            {
                // 释放资源
                if (reader != null) reader.Close();
                if (stream != null) stream.Close();
                if (rsp != null) rsp.Close();
            }
        }

        /// <summary>
        /// Has an empty body, so a using block around an instance releases nothing.
        /// </summary>
        public void Dispose()
        { }
    }
}
