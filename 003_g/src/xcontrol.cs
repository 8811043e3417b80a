/*
 * Exposes the hosting xpage and its Data connection to a user control; Page is null on other
 * pages.
 */
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Open.Coder;
using Open.Data;

namespace g {
	public class xcontrol : UserControl {
		public xpage Page { get => base.Page as xpage; }

		public xsql Data { get => Page.Data; }
	}
}
