/*
 * Calls a payment gateway's order-scan, query and close methods, all through one signed JSON POST
 * built in do_req. The app id and secret are static and shared by every call, so init must run
 * before any request is built. do_req throws on a gateway error: create and query pass the
 * exception on, while close turns it into an errmsg dictionary.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Open.Usual;

namespace g {
	public class szpay {
		static string __app_id = "*";
		static string __app_secret = "*";
		public static string gateway { get; set; } = xcfg.Default.GetString("fubei.gateway", "https://shq-api.51fubei.com/gateway");

		public static void init(string a1, string a2) {
			__app_id = a1;
			__app_secret = a2;
		}

		public static xdic create(string merchant_order_sn, int type, decimal total_fee, string summary, int store_id = 0, int cashier_id = 0) {
			// Each field gets a flag of true, except store_id and cashier_id, whose flag is
			// whether they are positive.
			xdic dic_content = new xdic()
				.add("merchant_order_sn", merchant_order_sn, true)
				.add("type", type, true)
				.add("total_fee", total_fee, true)
				.add("body", summary, true)
				.add("store_id", store_id, store_id > 0)
				.add("cashier_id", cashier_id, cashier_id > 0)
				;

			return do_req("openapi.payment.order.scan", dic_content);
		}

		public static xdic query(string order_sn) {
			xdic dic_content = new xdic()
				.add("order_sn", order_sn, true)
				;
			return do_req("openapi.payment.order.query", dic_content);
		}

		public static xdic close(string order_sn) {
			xdic dic_content = new xdic()
				.add("order_sn", order_sn, true)
				;
			try {
				return do_req("openapi.payment.order.close", dic_content);
			} catch (Exception ex) {
				return new xdic("errmsg", ex.Message);
			}
		}

		static xdic do_req(string method, xdic dic_biz_content) {
			var biz_content = xjson.to_string(dic_biz_content);

			xdic dic_push = new xdic()
				.add("app_id", __app_id, true)
				.add("biz_content", biz_content, true)
				.add("format", "json", true)
				.add("method", method, true)
				.add("nonce", DateTime.Now.Ticks, true)
				.add("sign_method", "md5", true)
				.add("version", "1.0", true);

			// The signed string is each key=value pair in enumeration order, joined by "&", with
			// the secret appended. For secret S this gives "app_id=A&...&version=1.0S", which is
			// then hashed with MD5 and upper-cased.
			StringBuilder sb = new StringBuilder();
			foreach (var kv in dic_push) {
				sb.AppendFormat("{0}={1}&", kv.Key, kv.Value);
			}
			sb.Length--;
			sb.Append(__app_secret);

			var big_string = sb.ToString();
			dic_push.Add("sign", xapi.md5(big_string).ToUpper());

			string jstring = xhttp.postText(gateway, xjson.to_string(dic_push));

			var dic = xjson.to_dic(jstring);
			var errcode = dic.int32("result_code");
			if (errcode != 200) {
				var errmsg = dic.str("result_message");
				// A 400 whose message contains this phrase is returned as a dictionary with
				// trade_state set to SCANNING instead of throwing.
				if (errcode == 400 && errmsg.Contains("不存在")) {
					dic["trade_state"] = "SCANNING";
				} else {
					// The secret is cut from the end of the signed string, so the exception text
					// does not contain it.
					var emspan = big_string.Substring(0, big_string.Length - __app_secret.Length);
					var errmessage = errmsg + "(" + errcode + ")\n" + emspan + "\n" + jstring;
					throw new Exception(errmessage);
				}
			} else {
				// On success the payload under "data" is returned in place of the envelope.
				if (dic.ContainsKey("data"))
					dic = dic["data"] as xdic;
			}

			return dic;
		}
	}
}
