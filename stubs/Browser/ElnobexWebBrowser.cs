// Stand-in for the Chromium (CEF) browser control g.ElnobexWebBrowser and its settings
// (Sashulin.CSharpBrowserSettings), which the touch screens and the web keypad embed. Mono has no
// such engine: the control shows the address it was given and runs no script (ExecuteScript
// answers null); BrowserFrameLoadEnd is raised once a page is "opened".
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sashulin
{
	public class CSharpBrowserSettings
	{
	}
}

namespace g
{
	public class ElnobexWebBrowser : Control
	{
		public event EventHandler BrowserFrameLoadEnd;

		public string Url { get; private set; } = string.Empty;

		public void Initialize(Sashulin.CSharpBrowserSettings settings)
		{
		}

		public void OpenUrl(string url)
		{
			Url = url ?? string.Empty;
			Text = Url;
			Invalidate();
			BrowserFrameLoadEnd?.Invoke(this, EventArgs.Empty);
		}

		public object ExecuteScript(string script)
		{
			return null;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			TextRenderer.DrawText(e.Graphics, "(no browser engine) " + Url, Font, ClientRectangle, ForeColor);
		}
	}
}
