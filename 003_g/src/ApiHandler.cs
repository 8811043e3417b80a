/*
 * Holds one request's state for an API handler: the request, response and result fields are
 * internal and set from outside, and everything else is derived from them. The bearer token, raw
 * body, parsed JSON body and database connection are each computed on first access and cached in a
 * field, so repeated reads during one request cost nothing extra. OnUnload closes the connection
 * only if Data was ever touched, so the code running the handler must call it once the handler is
 * done.
 */
using System;
using System.Text;
using System.Web;
using Open.Data;
using Open.Usual;

namespace g {
	public class ApiHandler {
		public string BearerToken {
			get {
				if (__bearer_token == null)
					__bearer_token = GetBearerToken(Request);
				return __bearer_token;
			}
		}

		/// <summary>
		/// Strips a leading "Bearer " scheme. A header with no space or with another scheme is
		/// returned whole, and a missing header yields an empty string: "Bearer abc" gives "abc",
		/// while "Basic abc" stays "Basic abc".
		/// </summary>
		public static string GetBearerToken(HttpRequest request) {
			string authHeader = request.Headers["Authorization"];
			if (authHeader != null) {
				int p = authHeader.IndexOf(' ');
				if (p != -1) {
					var scheme = authHeader.Substring(0, p);
					if (scheme == "Bearer")
						authHeader = authHeader.Substring(p + 1);
				}
			}

			return authHeader ?? string.Empty;
		}

		private string __post_data {
			get {
				if (__post_data_ == null)
					__post_data_ = GetPostData(Request);
				return __post_data_;
			}
		}
		string __bearer_token = null;
		string __post_data_ = null;

		public string PostData { get => __post_data; }

		/// <summary>
		/// Sizes the buffer from ContentLength and decodes it as UTF-8. A zero length returns an
		/// empty string without reading the stream.
		/// </summary>
		public static string GetPostData(HttpRequest request) {
			if (request.ContentLength == 0)
				return string.Empty;
			else {
				byte[] bytes = new byte[request.ContentLength];
				request.InputStream.read(bytes);
				return Encoding.UTF8.GetString(bytes);
			}
		}

		xdic __post_json = null;
		public xdic PostJson {
			get {
				if (__post_json == null)
					__post_json = xjson.dictify(PostData);
				return __post_json;
			}
		}

		internal HttpRequest __request = null;
		public HttpRequest Request { get => __request; }

		internal HttpResponse __response = null;
		public HttpResponse Response { get => __response; }

		internal xdic __result = null;
		public xdic Result { get => __result; }

		xsql __data = null;
		public xsql Data {
			get {
				if (__data == null)
					__data = GetConnection();
				return __data;
			}
		}

		protected virtual xsql GetConnection() => mysql.cnn();

		protected internal virtual void OnLoad() {

		}

		protected internal virtual void OnUnload() {
			// The field is reset after closing so that a later Data access opens a new connection
			// instead of returning the closed one.
			if (__data != null) {
				__data.Close();
				__data = null;
			}
		}

		public string qstr(string name, string defval = "") => web_ext.qstr(Request, name, defval);
		public int qint(string name, int defval = 0) => web_ext.qint(Request, name, defval);
		public decimal qdec(string name, decimal defval = 0) => web_ext.qdec(Request, name, defval);
		public bool qbool(string name) => web_ext.qbool(Request, name);
		public string fstr(string name, string defval = "") => web_ext.fstr(Request, name, defval);
		public int fint(string name, int defval = 0) => web_ext.fint(Request, name, defval);
		public decimal fdec(string name, decimal defval = 0) => web_ext.fdec(Request, name, defval);
		public bool fbool(string name) => web_ext.fbool(Request, name);
		public string hstr(string name, string defval = "") => web_ext.hstr(Request, name, defval);
	}
}
