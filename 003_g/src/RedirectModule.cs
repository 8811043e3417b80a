/*
 * Intercepts requests under a path named after the module's namespace and answers them as JSON. A
 * mapped action name is redirected to its URL, "reload" rebuilds the map, and anything else goes
 * to the OnHandleAction hook or gets a 404. The action-to-URL map is static, so all instances
 * share it. It is filled by the first request that finds it empty, and reads and rebuilds lock on
 * the map itself. Each handled request ends with CompleteRequest, and a separate handler stamps
 * the Server header.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace g {
	public class RedirectModule : IHttpModule {
		static readonly string __server_name = "Gobws/7.23";

		static readonly Dictionary<string, string> __redirect_list = new Dictionary<string, string>();

		readonly string __handle_path;
		readonly int __handle_length;
		public void Init(HttpApplication context) {
			context.BeginRequest += new EventHandler(beginreq);
			context.PreSendRequestHeaders += new EventHandler(setheader);
		}

		public void Dispose() {

		}

		public RedirectModule() {
			var type = this.GetType();
			// GetType gives the runtime type, so a subclass in namespace Shop handles "/shop/",
			// and that path's length of 6 is used to cut the action name out of the request path.
			__handle_path = "/" + type.Namespace.ToLower() + "/";
			__handle_length = __handle_path.Length;
		}

		void beginreq(object sender, EventArgs e) {
			HttpApplication httpapp = sender as HttpApplication;
			HttpRequest request = httpapp.Request;
			HttpResponse response = httpapp.Response;

			string path = request.Path;
			if (!path.StartsWith(__handle_path))
				return;

			if (__redirect_list.Count == 0) {
				reloadredirects();
			}

			response.ContentType = "application/json";
			response.Headers["Access-Control-Allow-Origin"] = "*";

			string action = path.Substring(__handle_length);
			string target;
			bool found;
			lock (__redirect_list) {
				found = __redirect_list.TryGetValue(action, out target);
			}
			if (found) {
				string qs = request.QueryString.ToString();
				if (qs.Length > 0) {
					qs = "?" + qs; // Pass query string
				}

				string realurl = target + qs; // This is the real URL
				// Requests with no Origin header get a real 302 redirect. Cross-origin callers get
				// only the JSON body carrying the location.
				if (request.Headers["Origin"] == null) {
					response.StatusCode = 302;
					response.Headers["Location"] = realurl;
					response.Write(@"{""location"":""" + realurl + @"""}");
				} else {
					response.Write(@"{""location"":""" + realurl + @"""}");
				}
			} else if (action == "reload") {
				reloadredirects();
				response.Write("{\"result_code\":\"Success\"}");
			} else {
				if (!OnHandleAction(action)) {
					response.StatusCode = 404;
					response.Write("{\"result_code\":\"NotFound\"}");
				}
			}
			httpapp.CompleteRequest();
		}

		void setheader(object sender, EventArgs e) {
			(sender as HttpApplication)?.Response?.Headers?.Set("Server", __server_name);
		}

		private void reloadredirects() {
			lock (__redirect_list) {
				__redirect_list.Clear();
				OnReloadRedirects(__redirect_list);
			}
		}

		protected virtual void OnReloadRedirects(Dictionary<string, string> list) {

		}

		protected virtual bool OnHandleAction(string action) {
			return false;
		}
	}
}
