/*
 * Provides the on-screen keyboard window. w_keyboard is a borderless, topmost form derived from
 * w_basic_pos and placed at a fixed screen point. w_keyboard_web adds a browser control that fills
 * the form and shows a keypad page from the application folder. WebProcess calls on w_keyboard_web
 * are passed on to its parent form when that form is a w_basic_pos.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using Jalmevik.Sdk;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// 键盘窗口父类（使用不同方式实现的不同子窗口各一）。
	/// </summary>
	public partial class w_keyboard : w_basic_pos
	{
		public w_keyboard()
		{
			InitializeComponent();
		}
	}

	public class w_keyboard_web : w_keyboard
	{
		private g.ElnobexWebBrowser _browser = null;

		private System.ComponentModel.IContainer components = null;

		public w_keyboard_web()
		{
			InitializeComponent();
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// The browser is built on load, after base.OnLoad, and docked to fill the form;
			// TabStop off keeps it out of the tab order.
			_browser = new g.ElnobexWebBrowser();
			_browser.Dock = DockStyle.Fill;

			Sashulin.CSharpBrowserSettings browserSettings = new Sashulin.CSharpBrowserSettings();
			_browser.Initialize(browserSettings);
			_browser.OpenUrl(NoName.ApplicationPath + @"\html\Maxpos.Touch\keypad.htm");
			_browser.Parent = this;
			_browser.TabStop = false;

			_browser.KeyPress += new KeyPressEventHandler(_browser_KeyPress);
		}

		public override void WebProcess(Keys key, string as_keyvalue, string as_data, string as_keytag)
		{
			// Without a parent form, or with one that is not a w_basic_pos, the key is dropped.
			if (this.ParentForm != null
				&& this.ParentForm is w_basic_pos)
			{
				(this.ParentForm as w_basic_pos).WebProcess(key, as_keyvalue, as_data, as_keytag);
			}
		}

		private void _browser_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (this.ParentForm != null)
			{
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets the same borderless, topmost layout as the base class, with Manual start position
		/// so the Location point is used.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(283, 346);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Location = new System.Drawing.Point(1800, 1200);
			this.Name = "w_keyboard";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "触屏键盘";
			this.TopMost = true;
			this.ResumeLayout(false);
		}
	}
}
