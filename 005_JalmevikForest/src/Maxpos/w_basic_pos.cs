/*
 * A Windows Forms base window for touch point-of-sale screens. It remembers which child control
 * last had focus and can host an on-screen keyboard form inside a panel. It also turns button
 * presses from a web page into text edits or key events. OnLoad picks the first TextBox as the
 * current control and hooks focus events so later focus changes update it. OperationFromWeb maps a
 * button to keystroke text or a Keys value and passes it to the overridable WebProcess, which
 * edits the current TextBox directly, sends keystrokes with SendKeys, or raises OnKeyDown.
 */
#pragma warning disable 108, 114
namespace Jalmevik.Forest.Maxpos
{
	using System;
	using System.Drawing;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Runtime.Remoting;
	using System.Windows.Forms;
	using Sybase.PowerBuilder;

	public class w_basic_pos : System.Windows.Forms.Form
	{
		public nint han;

		[DllImport("Coredll.dll")]
		public static extern void keybd_event(uint bVk, uint bScan, long dwFlags, long dwExtraInfo);

		[DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
		public static extern bool SetForegroundWindow(nint hWnd);

		public bool IsTouchApplication
		{
			get
			{
				return Program.IsTouchApplication;
			}
		}

		public w_keyboard keyboard;

		/// <summary>
		/// Holds the sender of the most recent GotFocus; typed as object, so each use checks and
		/// casts to TextBox.
		/// </summary>
		public Object CurrentControl;

		/// <summary>
		/// Set by OnLoad to the largest Bottom among visible direct children, e.g. controls ending
		/// at 120 and 310 give 310.
		/// </summary>
		public int ai_y;

		public int ai_x;

		/// <summary>
		/// Keyboard type name used by CreateKeyBoardPanel when it is called without one.
		/// </summary>
		public string as_window;

		public w_basic_pos()
		{
			this.keyboard = null;
			this.CurrentControl = null;
			this.ai_y = 0;
			this.ai_x = 0;
			this.as_window = "w_keyboard_win";
		}

		protected override void OnLoad(System.EventArgs e)
		{
			base.OnLoad(e);

			// Only direct children of the form are scanned; controls nested inside panels get no
			// focus handler and are not measured.
			foreach (Control lp_control in this.Controls)
			{
				if (this.CurrentControl == null && lp_control is TextBox)
				{
					this.CurrentControl = (object) lp_control;
				}

				lp_control.GotFocus += new EventHandler(this.Contral_GotFocus);

				if (lp_control.Bottom > this.ai_y && lp_control.Visible == true) this.ai_y = lp_control.Bottom;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			// F12 returns focus to the tracked TextBox and scrolls it to its caret; WebProcess
			// also raises key presses through this method.
			if (e.KeyCode == Keys.F12)
			{
				if (this.CurrentControl != null && this.CurrentControl is TextBox)
				{
					(this.CurrentControl as TextBox).Focus();
					(this.CurrentControl as TextBox).ScrollToCaret();
				}
			}
		}


		private void Contral_GotFocus(System.Object sender, System.EventArgs e)
		{
			this.CurrentControl = sender;
		}

		/// <summary>
		/// Each call adds a new panel, but the keyboard form is created only on the first call and
		/// is then moved into the latest panel.
		/// </summary>
		public Panel CreateKeyBoardPanel(string ls_window = "")
		{
			Panel lpanel = new System.Windows.Forms.Panel();

			lpanel.Location = new System.Drawing.Point(3, 3);
			lpanel.Name = "Panel1";
			lpanel.Size = new System.Drawing.Size(420, 380);
			lpanel.TabIndex = 14;
			lpanel.TabStop = false;
			lpanel.Text = "Panel1";
			lpanel.Visible = true;

			this.Controls.Add(lpanel);

			if (this.keyboard == null)
			{
				ObjectHandle lo_object = null;
				if (ls_window == string.Empty) ls_window = as_window;
				// With a null assembly name the type is looked up in the executing assembly under
				// this namespace; the cast throws if the type does not derive from w_keyboard.
				lo_object = Activator.CreateInstance((string)null, "Jalmevik.Forest.Maxpos." + ls_window);
				this.keyboard = (w_keyboard)lo_object.Unwrap();
			}

			// The taller size depends on the argument: a later call with no argument leaves
			// ls_window empty, so the panel stays 420x380.
			if (ls_window == "w_keyboard_win")
			{
				lpanel.Size = new System.Drawing.Size(420, 420);
			}
			// A form must stop being top-level before it can be given a Parent, so this comes
			// before the Parent assignment.
			keyboard.TopLevel = false;
			keyboard.Visible = true;
			keyboard.Parent = lpanel;
			keyboard.Dock = DockStyle.Fill;
			keyboard.BringToFront();
			keyboard.FormBorderStyle = FormBorderStyle.None;
			keyboard.Show();

			return lpanel;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Closes the embedded keyboard form before base handling runs.
			if (this.keyboard != null) this.keyboard.Close();
			base.OnFormClosed(e);
		}

		public virtual void WebChooseCommodity(string as_type, string as_num, string as_code)
		{
		}
		public virtual void uf_errorwait(string as_errmsg)
		{
			MessageBox.Show(this, as_errmsg, "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Stop);
		}
		private string catch_before_cef(Func<string> func)
		{
			try
			{
				return func();
			}
			catch (System.Exception e)
			{
				// GetBaseException gives the innermost exception, so the dialog shows the root
				// message rather than a wrapper's.
				var ex = e.GetBaseException();
				this.uf_errorwait(ex.Message);
				return "";
			}
		}

		private string operationFromWeb(string as_type, string as_input, string as_butvalue)
		{
			string ls_text = string.Empty;
			System.Windows.Forms.Keys key = Keys.None;

			if (as_butvalue == null) return string.Empty;

			// Only the "key" type does anything; every path returns an empty string.
			if (as_type == "key")
			{
				switch (as_butvalue.ToUpper())
				{
					case "0":
					case "1":
					case "2":
					case "3":
					case "4":
					case "5":
					case "6":
					case "7":
					case "8":
					case "9":
					case ".":
						// Digits and the dot become SendKeys brace form, e.g. "7" gives "{7}";
						// "00" gives "{0 2}", the repeat syntax for sending 0 twice.
						ls_text = "{" + as_butvalue.ToUpper() + "}";
						break;
					case "00":
						ls_text = "{0 2}";
						break;
					case "F1":
						key = System.Windows.Forms.Keys.F1;
						break;
					case "F2":
						key = System.Windows.Forms.Keys.F2;
						break;
					case "F3":
						key = System.Windows.Forms.Keys.F3;
						break;
					case "F4":
						key = System.Windows.Forms.Keys.F4;
						break;
					case "F5":
						key = System.Windows.Forms.Keys.F5;
						break;
					case "F6":
						key = System.Windows.Forms.Keys.F6;
						break;
					case "F7":
						key = System.Windows.Forms.Keys.F7;
						break;
					case "F8":
						key = System.Windows.Forms.Keys.F8;
						break;
					case "F9":
						key = System.Windows.Forms.Keys.F9;
						break;
					case "F10":
						key = System.Windows.Forms.Keys.F10;
						break;
					case "F11":
						key = System.Windows.Forms.Keys.F11;
						break;
					case "F12":
						key = System.Windows.Forms.Keys.F12;
						break;
					case "退格":
						ls_text = "{BACKSPACE}";
						break;
					case "确定":
					case "确认":
					case "ENTER":
						// This case and the arithmetic cases also set a key, so WebProcess takes
						// its OnKeyDown branch and does not use the text.
						ls_text = "{ENTER}";
						key = System.Windows.Forms.Keys.Enter;
						break;
					case "+":
						ls_text = "{ADD}";
						key = System.Windows.Forms.Keys.Add;
						break;
					case "-":
						ls_text = "{SUBTRACT}";
						key = System.Windows.Forms.Keys.Subtract;
						break;
					case "*":
						ls_text = "{MULTIPLY}";
						key = System.Windows.Forms.Keys.Multiply;
						break;
					case "/":
						ls_text = "{DIVIDE}";
						key = System.Windows.Forms.Keys.Divide;
						break;

					case "会员卡":
					case "更正":
					case "交易挂帐":
					case "更多功能":
					case "现金":
					case "信用卡":
					case "微信/支付宝":
						// These captions keep Keys.None, so WebProcess sends them through its text
						// branch.
						ls_text = "收银功能";
						break;

					default:
						// 处理其他按键
						return string.Empty;
				}

				this.WebProcess(key, as_butvalue, as_input, ls_text);
			}
			return string.Empty;
		}

		public string OperationFromWeb(string as_type, string as_input, string as_butvalue)
		{
			return this.catch_before_cef(() => this.operationFromWeb(as_type, as_input, as_butvalue));
		}

		public virtual void WebProcess(Keys key, string as_butvalue, string as_input, string as_keytag)
		{
			string ls_text = "";

			if (key == Keys.None)
			{
				// Direct editing needs both a TextBox as current control and an exact match on the
				// fixed input marker; otherwise the key text goes to SendKeys.
				if (this.CurrentControl != null && this.CurrentControl is TextBox && as_input == "123qd1fa;i53")
				{
					switch (as_butvalue)
					{
						case "0":
						case "1":
						case "2":
						case "3":
						case "4":
						case "5":
						case "6":
						case "7":
						case "8":
						case "9":
						case "00":
						case ".":
							// Any selection replaces the whole text, not just the selected part:
							// "12.5" with "2" selected plus "3" becomes "3".
							if ((this.CurrentControl as TextBox).SelectionLength > 0)
							{
								(this.CurrentControl as TextBox).Text = as_butvalue;
							}
							else
							{
								(this.CurrentControl as TextBox).Text += as_butvalue;
							}
							break;
						case "退格":
							ls_text = (this.CurrentControl as TextBox).Text;
							// Text of one character or less is cleared. Otherwise the selection is
							// cut, e.g. "12345" with start 1 and length 2 gives "145", or with no
							// selection the last character is dropped, giving "1234".
							if (ls_text.Length > 1)
							{
								if ((this.CurrentControl as TextBox).SelectionLength > 0)
								{
									ls_text = ls_text.Substring(0, (this.CurrentControl as TextBox).SelectionStart) + ((this.CurrentControl as TextBox).SelectionStart + (this.CurrentControl as TextBox).SelectionLength < ls_text.Length ? ls_text.Substring((this.CurrentControl as TextBox).SelectionStart + (this.CurrentControl as TextBox).SelectionLength) : "");
								}
								else
								{
									ls_text = ls_text.Substring(0, ls_text.Length - 1);
								}
							}
							else { ls_text = string.Empty; }
							(this.CurrentControl as TextBox).Text = ls_text;
							break;
						default:
							// Here key is still Keys.None, so the raised KeyDown does not trigger
							// the F12 refocus.
							System.Windows.Forms.KeyEventArgs e = new System.Windows.Forms.KeyEventArgs(key);
							this.OnKeyDown(e);
							break;
					}
				}
				else
				{
					var kb = new Microsoft.VisualBasic.Devices.Keyboard();
					kb.SendKeys(as_keytag, true);
				}
			}
			else
			{
				// Function keys, Enter and the arithmetic keys are handled as if they had been
				// pressed on this form.
				var e = new System.Windows.Forms.KeyEventArgs(key);
				this.OnKeyDown(e);
			}
		}
	}
}
