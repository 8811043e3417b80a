/*
 * Gives pages a database connection that the overridable GetConnection opens on first use of Data.
 * OnUnload closes and disposes it before the base unload runs. It also adds shortcuts that read
 * query, form and header values through web_ext.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Open.Data;
using Open.Coder;

namespace g {
	public class x3page :Page {
		xsql __data = null;
		public xsql Data {
			get {
				if (__data == null)
					__data = GetConnection();
				return __data;
			}
		}

		protected override void OnUnload(EventArgs e) {
			if (__data != null) {
				__data.Close();
				__data.Dispose();
				// Clearing the field lets a later Data access open a fresh connection.
				__data = null;
			}
			base.OnUnload(e);
		}

		protected virtual xsql GetConnection() => new mysql(xapiwin.cnnstr("default"));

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
