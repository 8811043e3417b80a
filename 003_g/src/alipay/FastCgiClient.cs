/*
 * Wraps four trade calls of the payment open API: pay, query, cancel and refund each build a
 * business-parameter dictionary and pass it, with a Method value, to alipay_openapi. That method
 * serializes the parameters with util.to_json_string and adds the common request fields. It signs
 * them with the static private_key, posts them to gateway, and accepts the reply only if its
 * signature checks against the static public_key. The keys are shared by every instance, while the
 * app id belongs to each instance. When any check fails, the caller gets a fallback dictionary
 * whose code is "-1".
 */
namespace g.alipay
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Text;
    using g;
    using Aop.Api;
    using System.Security.Cryptography;
    using Aop.Api.Util;

    public class AlipayApi
    {

        public static string private_key { get; set; }
        public static string public_key { get; set; }
        /// <summary>
        /// Read from configuration key "alipay.gateway" once, when the type is initialized, falling
        /// back to the default given here.
        /// </summary>
        public static string gateway { get; set; } = xcfg.Default.GetString("alipay.gateway", "https://openapi.alipay.com/gateway.do");


        private IDictionary<string, object> createparams()
        {
            return new Dictionary<string, object>();
        }
        
        /// <summary>
        /// The sign is computed only after every common field and biz_content is in the dictionary,
        /// and "sign" is added afterwards, so the signature never covers itself. The Method name
        /// feeds both the request method and the response key: Method.query gives
        /// "alipay.trade.query" and "alipay_trade_query_response".
        /// </summary>
        private IDictionary alipay_openapi(Method method, IDictionary<string, object> textParams)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("app_id", _appid);
            dic.Add("method", "alipay.trade." + method.ToString());
            dic.Add("charset", "utf-8");
            dic.Add("sign_type", "RSA");
            dic.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("version", "1.0");
            dic.Add("biz_content", util.to_json_string(textParams));

            string sign = AlipaySignature.RSASignKeyString(dic, private_key, null);
            dic.Add("sign", sign);

            WebUtils webUtils = new WebUtils();
            String url = gateway;
            string charset = "utf-8";
            string result = webUtils.DoPost(url, dic, charset);
            Console.WriteLine(result);

            IDictionary respParams = util.from_json_string(result);

            string response_key = "alipay_trade_" + method.ToString() + "_response";
            string sign_key = "sign";
            // The response object and its signature must both be present; otherwise the call falls
            // through to the fallback.
            if (respParams.Contains(response_key) && respParams.Contains(sign_key))
            {
                object valueobj = respParams[response_key];
                string resp_sign = respParams[sign_key] as string;
                // The signature covers the exact response text, not a re-serialization of the
                // parsed dictionary, so the raw substring is cut out of the body for verification.
                string resp_content = response_content(result, response_key);
                if (valueobj is IDictionary && resp_sign != null && resp_content != null
                    && AlipaySignature.RSACheckContent(resp_content, resp_sign, public_key, charset, false))
                {
                    IDictionary valueobj_dic = valueobj as IDictionary;
                    return valueobj_dic;
                }
            }

            // Returned on every failure path above: a missing key, a non-object response value, a
            // null sign or content, or a failed signature check.
            return util.from_json_string("{\"code\":\"-1\",\"msg\":\"支付宝返回数据错误\"}");
        }

        /// <summary>
        /// Cuts the raw value of response_key out of the body by text position, from just after the
        /// colon that follows the key up to the last comma before the final "sign" key. For
        /// {"alipay_trade_query_response":{"code":"10000"},"sign":"abc"} it returns
        /// {"code":"10000"}. It returns null when the key or "sign" is absent, or when no colon or
        /// comma is found in that order; IndexOf giving -1 makes start 0, which is rejected.
        /// </summary>
        private static string response_content(string body, string response_key)
        {
            if (body == null) return null;
            string root = "\"" + response_key + "\"";
            int rootIndex = body.IndexOf(root);
            int signIndex = body.LastIndexOf("\"sign\"");
            if (rootIndex < 0 || signIndex < 0) return null;
            int start = body.IndexOf(':', rootIndex + root.Length) + 1;
            int end = body.LastIndexOf(',', signIndex);
            if (start <= 0 || end < start) return null;
            return body.Substring(start, end - start).Trim();
        }

        string _appid = null;

        public AlipayApi(string appid)
        {
            _appid = appid;
        }


        /// <summary>
        /// add_params runs after the five fixed fields are added, so it can append optional fields;
        /// reusing one of those keys throws from Dictionary.Add.
        /// </summary>
        public IDictionary pay(string code, string out_trade_no, string total_amount, string subject, add_params_delegate add_params)
        {
            IDictionary<string, object> textParams = createparams();
            textParams.Add("out_trade_no", out_trade_no);  // 商户的唯一的订单号
            textParams.Add("scene", @"bar_code");          // 固定值 bar_code
            textParams.Add("auth_code", code);             // 用户授权码
            textParams.Add("total_amount", total_amount);
            textParams.Add("subject", subject);

            if (add_params != null)
            {
                add_params(textParams);
            }
            return alipay_openapi(Method.pay, textParams);
        }
        public IDictionary query(string out_trade_no)
        {
            return query(out_trade_no, null);
        }
        /// <summary>
        /// trade_no takes precedence: when it is non-null, out_trade_no is not sent at all.
        /// </summary>
        public IDictionary query(string out_trade_no, string trade_no)
        {
            IDictionary<string, object> textParams = createparams();
            if (trade_no != null)
            {
                textParams.Add("trade_no", trade_no);
            }
            else
            {
                textParams.Add("out_trade_no", out_trade_no);
            }

            return alipay_openapi(Method.query, textParams);
        }
        public IDictionary cancel(string out_trade_no)
        {
            IDictionary<string, object> textParams = createparams();
            textParams.Add("out_trade_no", out_trade_no);
            return alipay_openapi(Method.cancel, textParams);
        }

        public IDictionary refund(string trade_no, string refund_amount)
        {
            return refund(trade_no, refund_amount, null);
        }
        /// <summary>
        /// The refund is addressed by trade_no rather than the merchant order number; add_params
        /// may add fields but cannot reuse trade_no or refund_amount.
        /// </summary>
        public IDictionary refund(string trade_no, string refund_amount, add_params_delegate add_params)
        {
            IDictionary<string, object> textParams = createparams();
            textParams.Add("trade_no", trade_no);
            textParams.Add("refund_amount", refund_amount);
            if (add_params != null)
            {
                add_params(textParams);
            }
            return alipay_openapi(Method.refund, textParams);
        }


        /// <summary>
        /// Members are lower-case because each ToString() is spliced directly into the method name
        /// and the response key.
        /// </summary>
        enum Method
        {
            pay, query, cancel, refund,
        }

        public delegate void add_params_delegate( IDictionary<string, object> textParams );

    }

    public class util
    {
        /// <summary>
        /// Numbers, booleans and strings, being in the System namespace, all become quoted strings
        /// via ToString, so 3 is written as "3". Object arrays become JSON arrays, and dictionaries
        /// become objects with recursively serialized values. Only double quotes are escaped. Null,
        /// and any type not matched here, produce an empty string.
        /// </summary>
        public static string to_json_string(object obj)
        {
            if (obj == null) return string.Empty;
            StringBuilder sb = new StringBuilder();
            string ns = obj.GetType().Namespace;
            if (ns == "System")
            {
                sb.Append('\"').Append(obj.ToString().Replace("\"", "\\\"")).Append('\"');
            }
            else if (obj is object[])
            {
                sb.Append('[');
                object[] list = obj as object[];
                bool first = true;
                foreach (object o in list)
                {
                    if (first) first = false;
                    else sb.Append(',');
                    sb.Append(to_json_string(o));
                }
                sb.Append(']');
            }
            else if (obj is IDictionary)
            {
                sb.Append('{');
                IDictionary list = obj as IDictionary;
                bool first = true;
                foreach (DictionaryEntry de in list)
                {
                    if (first) first = false;
                    else sb.Append(',');
                    string f = de.Key.ToString().Replace("\"", "\\\"");
                    sb.Append('\"').Append(f).Append("\":");
                    string s = to_json_string(de.Value);
                    sb.Append(s);
                }
                sb.Append('}');
            }
            else if (obj is IDictionary<string, object>)
            {
                sb.Append('{');
                IDictionary<string, object> list = obj as IDictionary<string, object>;
                bool first = true;
                foreach (KeyValuePair<string, object> de in list)
                {
                    if (first) first = false;
                    else sb.Append(',');
                    string f = de.Key.Replace("\"", "\\\"");
                    sb.Append('\"').Append(f).Append("\":");
                    string s = to_json_string(de.Value);
                    sb.Append(s);
                }
                sb.Append('}');
            }
            return sb.ToString();
        }
        public static IDictionary from_json_string(string json)
        {
            return Aop.Api.Util.AopUtils.ParseJson(json);
        }
    }
}
