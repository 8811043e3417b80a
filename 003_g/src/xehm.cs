/*
 * Catches unhandled application errors, clears both the error and the pending output, and passes
 * the error to the overridable HandleError, whose default leaves an empty response. When
 * HttpServerHeader is set before Init runs, the module also overwrites the Server header on
 * outgoing responses. The static save overloads log an exception, dump a request with exception
 * text, or append a short request summary to a file under App_Data.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;

namespace g {
	/// <summary>HTTP执行异常处理模块</summary>
	public class xehm :IHttpModule {
		public static string HttpServerHeader { get; set; }

		public void Init(HttpApplication app) {
			app.Error += new EventHandler(handle_error);

			if (!string.IsNullOrEmpty(HttpServerHeader)) {
				app.PreSendRequestHeaders += new EventHandler(remove_iis_headers);
			}
		}

		public void Dispose() {
		}

		protected virtual void HandleError(HttpContext ctx, Exception ex) { }

		#region Save
		private static readonly object __savereq_lock = new object();
		static readonly string[] __ignore_path = new string[] { "/favicon.ico", "/robots.txt" };
		public static void save(Exception ex) => xerr.save_exception(ex, true);

		public static void save(string type, HttpContext ctx, Exception ex) {
			try {
				ctx.Request.save(type, xerr.get_ex_text(ex));
			} catch (Exception e) {
				xerr.save_exception(e, true);
			}
		}

		public static void save(HttpContext ctx, string filename, bool saveall = false) {
			HttpRequest req = ctx.Request;
			// Requests for the favicon and robots files are skipped unless saveall is true.
			if (!saveall && __ignore_path.Contains(req.Path))
				return;

			StringBuilder bd = new StringBuilder()
				.AppendLine("--------------------------------")
				.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))
				.AppendLine(req.UserHostAddress)
				.AppendLine(req.HttpMethod + " " + req.RawUrl)
				.AppendLine(req.UserAgent)
				.AppendLine(req.UrlReferrer?.ToString());

			// The static lock keeps concurrent requests in this process from interleaving their
			// appends to the file.
			lock (__savereq_lock) {
				File.AppendAllText(req.MapPath("/App_Data/" + filename), bd.ToString());
			}
		}
		#endregion

		void handle_error(object sender, EventArgs e) {
			HttpApplication httpapp = sender as HttpApplication;
			HttpContext ctx = httpapp.Context;
			HttpRequest request = ctx.Request;
			HttpResponse response = ctx.Response;
			HttpServerUtility server = ctx.Server;
			Exception ex = server.GetLastError();

			server.ClearError();
			response.Clear();

			// ThreadAbortException comes from ending a request early, as Response.End does, so it
			// is not treated as an error.
			if (ex is System.Threading.ThreadAbortException)
				return;

			HandleError(ctx, ex);
		}

		void remove_iis_headers(object sender, EventArgs e) {
			HttpApplication httpapp = sender as HttpApplication;

			var headers = httpapp?.Context?.Response?.Headers;
			if (headers == null)
				return;

			headers["Server"] = HttpServerHeader;
		}
	}
}
