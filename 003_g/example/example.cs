using System;
using System.Collections.Generic;
using System.Web;
using g;

// The host's part of the 003 web framework, registered by site/web.config: one JSON API
// handler, one page, one pure API type, the redirect table and the error trap.
namespace example
{
	/// <summary>Serves the ApiHandler types of this assembly under /example/.</summary>
	public class api : ApiModule { }

	/// <summary>/example/hello/echo?name=...</summary>
	public class hello : ApiHandler
	{
		public void echo()
		{
			if (qstr("name") == "") throw new clientexception("name required");
			Result["hello"] = qstr("name");
		}
	}

	/// <summary>home.aspx: sets the session cookie; ?Action=now answers through actionapi.</summary>
	public class home : xpage
	{
		actionapi _api;

		protected override void OnGet()
		{
			string sid = CreateSessionCookie("sid");
			if (qstr("Action") != "")
			{
				_api = new actionapi(this);
				_api.load();
			}
			else
				Response.Write("session " + sid + " at " + HostThis);
		}

		public void now() => _api.Result["now"] = DateTime.Now;
	}

	/// <summary>Unhandled errors go to App_Data/error-*.log.</summary>
	public class trap : xehm
	{
		protected override void HandleError(HttpContext ctx, Exception ex) => save("error", ctx, ex);
	}
}

namespace go
{
	/// <summary>/go/home redirects to the page.</summary>
	public class links : RedirectModule
	{
		protected override void OnReloadRedirects(Dictionary<string, string> list) => list["home"] = "/home.aspx";
	}
}

namespace api
{
	/// <summary>/api/me?access_token=...: the session's user.</summary>
	public class me : pureapi
	{
		protected override void exec() => Result["userid"] = Session.UserID;
	}
}
