/*
 * Routes HTTP requests to handler methods found by reflection and answers with a JSON result. The
 * constructor maps each public, parameterless, void method of every ApiHandler subclass in this
 * assembly to a lowercase path. For each request under the namespace-derived prefix, beginreq
 * answers CORS preflights or creates a new handler, gives it the request, response and shared
 * result dictionary, calls OnLoad, the method and OnUnload, then writes the dictionary as JSON.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using Open.Data;

namespace g {
	internal class ApiMeta {
		public Type Type { get; set; }
		public MethodInfo Method { get; set; }
	}

	public class ApiModule : IHttpModule {
		static readonly string __server_name = "Gobws/7.23";
		static readonly string __errmsg_field = "errmsg";

		readonly string __path_lead;
		readonly Dictionary<string, ApiMeta> __api_methods = new Dictionary<string, ApiMeta>();

		/// <summary>
		/// The prefix comes from this module's namespace, so "g" gives "/g/".
		/// </summary>
		public ApiModule() {
			var pathlead = "/";
			var ns = this.GetType().Namespace;
			if (ns != null)
				pathlead += ns.Replace('.', '/').ToLower() + "/";
			__path_lead = pathlead;

			Type handlertype = typeof(ApiHandler);
			Type voidtype = typeof(void);
			Type[] types = this.GetType().Assembly.GetTypes();
			foreach (Type type in types) {
				if (!type.IsSubclassOf(handlertype))
					continue;
				MethodInfo[] methods = type.GetMethods();
				foreach (MethodInfo method in methods) {
					if (method.ReturnType != voidtype || method.GetParameters().Length != 0)
						continue;
					// For example, method get_list on type g.Users maps to "/g/users/get/list";
					// two methods whose keys differ only by case make Add throw.
					var key = ("/" + type.FullName.Replace('.', '/') + "/" + method.Name.Replace('_', '/')).ToLower();
					ApiMeta meta = new ApiMeta { Type = type, Method = method };
					__api_methods.Add(key, meta);
				}
			}
		}

		public void Init(HttpApplication context) {
			context.BeginRequest += new EventHandler(beginreq);
			context.PreSendRequestHeaders += new EventHandler(setheader);
		}

		public void Dispose() {

		}

		void beginreq(object sender, EventArgs e) {
			HttpApplication httpapp = sender as HttpApplication;
			HttpRequest request = httpapp.Request;
			HttpResponse response = httpapp.Response;

			var path = request.Path.ToLower();

			if (!path.StartsWith(__path_lead))
				return;

			response.Headers["Access-Control-Allow-Origin"] = "*";

			if (request.HttpMethod == "OPTIONS") {
				response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
				response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type";
			} else {
				response.ContentType = "application/json";
				xdic dicresult = new xdic();
				// Keys are already lowercase, so the lowercased request path matches them
				// regardless of the case the client used.
				if (__api_methods.ContainsKey(path)) {
					ApiMeta meta = __api_methods[path];

					ApiHandler ah = Activator.CreateInstance(meta.Type) as ApiHandler;
					ah.__request = request;
					ah.__response = response;
					ah.__result = dicresult;
					try {
						ah.OnLoad();
						meta.Method.Invoke(ah, null);
					} catch (TargetInvocationException tiex) {
						// Invoke wraps the handler's exception, so the inner one is recorded.
						set_error(tiex.InnerException, ref dicresult);
					} catch (Exception ex) {
						set_error(ex, ref dicresult);
					} finally {
						// OnUnload runs even when OnLoad or the method throws.
						ah.OnUnload();
					}
				} else
					dicresult[__errmsg_field] = "not found";

				// A handler that changes ContentType writes its own body, so the JSON is skipped.
				if (response.ContentType == "application/json") {
					response.Write(xjson.stringify(dicresult));
				}
			}

			// Ends the pipeline here so no later stage processes API paths.
			httpapp.CompleteRequest();
		}

		/// <summary>
		/// Only clientexception messages reach the client as errmsg; any other exception gets
		/// "system error", with its message under __error_message, and is saved.
		/// </summary>
		private static void set_error(Exception ex, ref xdic dicresult) {
			if (ex is clientexception) {
				dicresult[__errmsg_field] = ex.Message;
			} else {
				dicresult[__errmsg_field] = "system error";
				dicresult["__error_message"] = ex.Message;
				xerr.save_exception(ex);
			}
		}

		void setheader(object sender, EventArgs e) {
			(sender as HttpApplication)?.Response?.Headers?.Set("Server", __server_name);
		}

	}
}
