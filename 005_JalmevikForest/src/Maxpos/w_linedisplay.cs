/*
 * Shows a web page in place of the sales item list: on load it swaps the visible layout, moves a
 * browser control into the list's parent and loads the address held in url, which must be absolute
 * before the form loads, since new Uri throws on an empty or relative string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Jalmevik.Diagnostics;

namespace Jalmevik.Forest.Maxpos
{
	public class w_linedisplay : w_maxpos
	{

		public string url = string.Empty;

		public w_linedisplay()
		{
			this.Width = 660;
			this.Height = 460;
		}

		public override void w_winpos_main_SizeChanged(object sender, EventArgs e)
		{
			base.w_winpos_main_SizeChanged(sender, e);

			// The font size follows the panel height, so a 44-pixel panel gives a 40-point font.
			Font font = new Font("Tahoma", (float) (this.panel32.Height / 1.1));

			this.txtCommand.Font = font;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			this.tableLayoutPanel2.Visible = false;

			this.tableLayoutPanel1.Visible = true;
			this.tableLayoutPanel1.BringToFront();
			this.tableLayoutPanel1.Dock = DockStyle.Fill;

			// Reparenting puts the browser in the spot the hidden sales list held.
			this.webBrowser1.Parent = this.dw_salesitems.Parent;
			this.dw_salesitems.Visible = false;
			this.txtCommand.Enabled = false;

			this.webBrowser1.Visible = true;
			this.webBrowser1.Dock = DockStyle.Fill;
			this.webBrowser1.Location = new Point(0, 0);
			this.webBrowser1.MinimumSize = new Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScrollBarsEnabled = false;
			this.webBrowser1.Size = new Size(657, 200);
			this.webBrowser1.TabIndex = 0;
			this.webBrowser1.Visible = true;
			this.webBrowser1.Margin = new Padding(0, 0, 0, 0);
			this.webBrowser1.BringToFront();

			this.webBrowser1.Navigate(this.url);
			this.webBrowser1.Refresh(WebBrowserRefreshOption.Completely);
			this.webBrowser1.Url = new Uri(this.url);
			this.webBrowser1.Refresh(WebBrowserRefreshOption.Completely);
		}
	}
}
