/*
 * Dispatches a page request to the page method named by the Action query value and writes the
 * Result dictionary as the response. Only a parameterless, void, non-special method declared on a
 * Page subclass qualifies; otherwise Result gets an error message. An exception from the method
 * replaces Result with an error entry and forces JSON output.
 */
using System;
using System.Text;
using System.Reflection;
using System.Web;
using System.Web.UI;

namespace g {
	public class actionapi {
		public Page Page { get; }
		public datatype DataType { get; set; } = datatype.json;

		public xdic Result { get; } = new xdic();

		public actionapi(Page page) {
			Page = page;
		}

		public void load() {
			string action = Page.Request.QueryString["Action"] ?? string.Empty;
			Type type = Page.GetType();
			MethodInfo mi = type.GetMethod(action, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null);
			if (mi != null && !is_action(mi))
				mi = null;
			if (mi == null)
				Result["errmsg"] = "action not found";
			else
				try {
					mi.Invoke(Page, null);
				} catch (TargetInvocationException tiex) {
					check_ex(tiex.InnerException);
				} catch (Exception ex) {
					check_ex(ex);
				}

			switch (DataType) {
			// Text mode writes nothing here, so any body comes from the invoked method.
			case datatype.text:
				Page.Response.ContentType = "text/plain";
				Page.Response.ContentEncoding = Encoding.UTF8;
				break;
			case datatype.json:
				Page.Response.ContentType = "application/json";
				Page.Response.ContentEncoding = Encoding.UTF8;
				Page.Response.AddHeader("Access-Control-Allow-Origin", Page.Request.ServerVariables["HTTP_HOST"]);
				Page.Response.Write(xjson.to_string(Result));
				break;
			case datatype.blob:
			default:
				throw new Exception(string.Format("(1510) {0}", DataType));
			}
		}

		private static bool is_action(MethodInfo mi) {
			return mi.ReturnType == typeof(void)
				&& !mi.IsSpecialName
				&& mi.DeclaringType != null
				&& mi.DeclaringType.IsSubclassOf(typeof(Page));
		}

		private void check_ex(Exception ex) {
			Result.Clear();
			if (ex is clientexception) {
				var message = ex.Message;
				clientexception cex = ex as clientexception;
				// A zero code is left out, so only errmsg is sent. Other exceptions are logged and
				// reported with errcode -1.
				if (cex.Code != 0)
					Result["errcode"] = cex.Code;
				Result["errmsg"] = message;
			} else {
				xerr.save_exception(ex, true);
				Result["errcode"] = -1;
				Result["errmsg"] = ex.Message;
			}

			DataType = datatype.json;
		}
	}
}
