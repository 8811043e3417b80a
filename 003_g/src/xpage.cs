/*
 * Builds on x3page with a fixed page pipeline. PreInit runs the session and login hooks. Load runs
 * OnPreMethod as a gate, then OnInit, then OnPost for POST requests and OnGet otherwise. The doGet
 * flag links the last two: it starts true and is cleared before OnPost, and a POST handler can set
 * it back through OnPost(ref doget) so that OnGet also runs. The class also issues a 32-hex-digit
 * session id cookie and reads typed query, form and cookie values with defaults.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Open.Usual;

namespace g {
	/// <summary>
	/// Web基础页面
	/// </summary>
	public class xpage :x3page {
		public string HostThis {
			get => "http" + (Request.ServerVariables["HTTPS"] == "on" ? "s" : string.Empty) + "://" + Request.ServerVariables["HTTP_HOST"];
		}

		/// <summary>
		/// 创建一个Session
		/// </summary>
		/// <param name="ckname"></param>
		/// <param name="domain"></param>
		/// <param name="useqs">从Url中获取</param>
		/// <returns></returns>
		public string CreateSessionCookie(string ckname, string domain = null, bool useqs=true)
		{
			string seqno = GetCookieString(ckname, "");
			if (xapi.empty(seqno) & useqs)
			{
				seqno = GetQueryString("token", "");
			}

			// A valid id read from the query string is returned without being written to a cookie.
			// Only a newly generated id is set as a cookie, and the domain is applied only when
			// the current host contains it.
			if (!xapi.fullmatch(seqno, "[0-9a-f]{32}"))
			{
				seqno = xapi.uuid();
				HttpCookie newck = new HttpCookie(ckname) { Value = seqno };
				if (xapi.valid(domain) && Request.ServerVariables["HTTP_HOST"].Contains(domain))
				{
					newck.Domain = domain;
				}
				Response.Cookies.Add(newck);
			}

			return seqno;
		}

		#region OVERRIDES

		protected override void OnPreInit(EventArgs e) {
			base.OnPreInit(e);

			// 设置登录信息，如果需要用到
			OnCheckSession();

			// 检查登录状态
			OnCheckLogin();
		}

		protected override void OnLoad(EventArgs e) {
			base.OnLoad(e);

			// 	申请预处理, 如果返回 false 则终止后续调用
			if (!OnPreMethod())
				return;

			// init: 初始化
			// [init/session]/<get|post>/[page/custom]
			OnInit();

			if (Request.HttpMethod == "POST") {
				doGet = false;
				OnPost();
			}

			if (doGet) {
				OnGet();
			}
		}

		protected virtual void OnCheckSession() { }
		protected virtual void OnCheckLogin() { }
		protected virtual bool OnPreMethod() => true;
		protected virtual void OnInit() { }
		protected virtual void OnGet() { }
		/// <summary>
		/// For example, an override of OnPost(ref doget) that sets doget to true makes OnLoad call
		/// OnGet after the post handling.
		/// </summary>
		protected virtual void OnPost() {
			bool doget = doGet;
			OnPost(ref doget);
			doGet = doget;
		}
		protected virtual void OnPost(ref bool doget) { }

		#endregion
		#region GetXxxx

		public string GetQueryString(string name, string defval = "") {
			return string.IsNullOrEmpty(Request.QueryString[name]) ? defval : Request.QueryString[name];
		}

		public int GetQueryInt32(string name, int defval = 0) {
			return xapi.sint(Request.QueryString[name], defval);
		}

		public string GetFormString(string name, string defval = "") {
			return string.IsNullOrEmpty(Request.Form[name]) ? defval : Request.Form[name];
		}

		public int GetFormInt32(string name, int defval = 0) {
			return xapi.sint(Request.Form[name], defval);
		}

		public decimal GetFormDecimal(string name) {
			string str = GetFormString(name, "");
			if (str.Length == 0)
				return 0m;
			decimal val;
			if (decimal.TryParse(str, out val))
				return val;
			return 0m;
		}

		public DateTime GetFormDateTime(string name) {
			return GetFormDateTime(name, DateTime.MinValue);
		}

		public DateTime GetFormDateTime(string name, DateTime defval) {
			string str = GetFormString(name, "");
			if (str.Length == 0)
				return defval;
			DateTime value;
			if (DateTime.TryParse(str, out value))
				return value;
			return defval;
		}

		public DateTime GetFormDateTime(string date, string time) {
			return GetFormDateTime(date, time, DateTime.MinValue);
		}

		public DateTime GetFormDateTime(string date, string time, DateTime defval) {
			string str = GetFormString(date, "") + " " + GetFormString(time, "");
			// A length of 1 means both fields were empty and only the joining space is left. If
			// just one field is present, TryParse decides.
			if (str.Length == 1)
				return defval;
			DateTime value;
			if (DateTime.TryParse(str, out value))
				return value;
			return defval;
		}

		public string GetCookieString(string name, string defaval = "") {
			HttpCookie ck = Request.Cookies[name];
			// A cookie with no value counts as missing.
			return (ck != null && ck.Value != null) ? ck.Value : defaval;
		}

		public int GetCookieInt32(string name, int defval = 0) {
			int value;
			if (int.TryParse(GetCookieString(name, ""), out value))
				return value;
			return defval;
		}

		public void SetCookie(string name, object value) {
			HttpCookie ck = new HttpCookie(name);
			// value must not be null, since ToString is called on it.
			ck.Value = value.ToString();
			Response.Cookies.Add(ck);
		}
		#endregion
		protected bool doGet { get; set; } = true;
	}
}
