/*
 * Maps each "/api/..." request to a class in the first "*.api.dll" found under Bin. It checks the
 * request's access_token against a session table, runs the class and writes its Result as JSON.
 * One database connection is opened per request and handed to the pureapi instance through invoke,
 * which also sets the request context, so Request and Data work only from exec onward. An
 * exception from exec is logged and becomes an errmsg entry. A handled request ends with
 * Response.End after the connection is disposed.
 */
using System;
using System.Web;
using System.IO;
using System.Web.SessionState;
using Open.Data;

namespace g {
	public class pureapimodule :IHttpModule {
		static string __type_dll;
		static pureapimodule() {
			__type_dll = null;

			var files = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bin"), "*.dll");
			foreach (var fname in files) {
				if (fname.EndsWith(".api.dll")) {
					int i = fname.LastIndexOf(Path.DirectorySeparatorChar);
					// Keeps a leading comma and drops the 4-character ".dll", so
					// "Bin\shop.api.dll" becomes ",shop.api", the assembly part of a qualified
					// type name.
					__type_dll = "," + fname.Substring(i + 1, fname.Length - i - 1 - 4);
					break;
				}
			}
		}

		public void Dispose() {

		}

		public void Init(HttpApplication app) => app.BeginRequest += new EventHandler((s1, e1) => init(s1 as HttpApplication));
		public static void init(HttpApplication app) {
			HttpContext context = app.Context;
			HttpRequest request = app.Request;
			HttpResponse response = app.Response;

			if (!request.Path.StartsWith("/api/"))
				return;

			response.StatusCode = 200;
			response.ContentType = "application/json";

			using (mysql data = new mysql(xapiwin.cnnstr("default"))) {
				// json result
				string st = request.Path.Substring(1).Replace('/', '.').Replace('-', '_') + __type_dll;
				// For the path "/api/order/get-list", st is "api.order.get_list,shop.api". When no
				// such DLL was found, the suffix is null and only the bare type name is looked up.
				Type type = Type.GetType(st);
				if (type == null) {
					response.StatusCode = 404;
					response.Write(xjson.stringify(new xdic("errmsg", "Not Found" + st)));
				} else {
					var access_token = request.QueryString["access_token"];
					int userid = 0;
					if (xapi.valid(access_token)) {
						userid = data.int32("SELECT userid FROM zgmain.zgt_session WHERE id=?", access_token);
					}
					// An empty token and a token with no matching session user both get a 403.
					if (xapi.empty(access_token) || userid == 0) {
						response.StatusCode = 403;
						response.Write(xjson.stringify(new xdic("errmsg", "Forbid")));
					} else {
						pureapi at = Activator.CreateInstance(type) as pureapi;
						at.Session.ID = access_token;
						at.Session.UserID = userid;
						try {
							at.invoke(context, data);
						} catch (Exception ex) {
							xerr.save_exception(ex, true);
							at.Result.Clear();
							at.Result["errmsg"] = ex.Message;
						}
						response.Write(xjson.stringify(at.Result));
					}
				}
			}

			response.End();
		}
	}

	public abstract class pureapi {
		HttpContext __context;
		protected abstract void exec();
		public HttpRequest Request { get => __context.Request; }
		public xsql Data { get; private set; }
		public VaSession Session { get; } = new VaSession();
		public xdic Result { get; } = new xdic();

		protected internal pureapi() { }
		internal void invoke(HttpContext context, xsql data) {
			__context = context;
			Data = data;
			exec();
		}

		public string qstr(string name, string defval = "") => web_ext.qstr(Request, name, defval);
		public int qint(string name, int defval = 0) => web_ext.qint(Request, name, defval);
		public decimal qdec(string name, decimal defval = 0) => web_ext.qdec(Request, name, defval);
		public string fstr(string name, string defval = "") => web_ext.fstr(Request, name, defval);
		public int fint(string name, int defval = 0) => web_ext.fint(Request, name, defval);
		public decimal fdec(string name, decimal defval = 0) => web_ext.fdec(Request, name, defval);
	}

	public class VaSession {
		public string ID { get; set; } = string.Empty;
		public int UserID { get; set; } = 0;
		public string UserName { get; set; } = "-";
	}
}
