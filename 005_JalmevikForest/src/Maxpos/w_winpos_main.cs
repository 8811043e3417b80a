using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using g;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// The sales window that every main window derives from: the command box txtCommand, the
	/// seven DataWindow panes of the current sale and the devices. A key pressed is looked up in
	/// keymap (this terminal's keycode -> program) and runs key_function's method of that name with
	/// the typed text as Fun.iCommand.
	/// </summary>
	public class w_winpos_main : w_basic_pos
	{
		public sys_profile SYS = new sys_profile();
		public SQLDbConnection iSQLConn = Program.sqlca;
		public key_function Fun = new key_function();
		public bool FullScreen = false;
		public string CurrentControlName = "txtCommand";

		public n_local_datawindow dw_salesitems, dw_total, dw_curitem_info, dw_cardid_info, dw_disinfo, dw_payinfo, dw_status;
		public List<n_local_datawindow> dw_ctrl = new List<n_local_datawindow>();

		public n_device_cashdrawer n_cashdrawer;
		public n_device_linedisplay n_linedisplay;
		public n_device_print n_printer;
		public n_device_scale n_scale;

		public TextBox txtCommand;
		public Panel panel2, panel10, PanelTouch, TouchLeft;
		public TableLayoutPanel tableLayoutPanel1, tableLayoutPanel2, tableLayoutPanel4;

		public w_winpos_main()
		{
			Fun.iw_parent = this;
			InitializeComponent();
		}

		static n_local_datawindow Pane(string name, string dataobject)
		{
			var dw = new n_local_datawindow { Name = name, Dock = DockStyle.Fill, LibraryList = "tomlibrary.dll" };
			dw.DataWindowObject = dataobject;
			return dw;
		}

		private void InitializeComponent()
		{
			dw_salesitems = Pane("dw_salesitems", "d_pos_salesitems");
			dw_total = Pane("dw_total", "d_pos_total");
			dw_curitem_info = Pane("dw_curitem_info", "d_pos_curitem");
			dw_cardid_info = Pane("dw_cardid_info", "d_pos_cardid");
			dw_disinfo = Pane("dw_disinfo", "d_pos_disinfo");
			dw_payinfo = Pane("dw_payinfo", "d_pos_payinfo");
			dw_status = Pane("dw_status", "d_pos_status");
			dw_ctrl.AddRange(new[] { dw_salesitems, dw_total, dw_curitem_info, dw_cardid_info, dw_disinfo, dw_payinfo, dw_status });

			txtCommand = new TextBox { Name = "txtCommand", Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericSansSerif, 18F) };
			panel2 = new Panel { Name = "panel2", Dock = DockStyle.Fill };
			panel2.Controls.Add(txtCommand);
			panel10 = new Panel { Name = "panel10", Dock = DockStyle.Fill };
			panel10.Controls.Add(dw_salesitems);
			PanelTouch = new Panel { Name = "PanelTouch", Visible = false };
			TouchLeft = new Panel { Name = "TouchLeft", Dock = DockStyle.Fill };
			PanelTouch.Controls.Add(TouchLeft);

			tableLayoutPanel2 = new TableLayoutPanel { Name = "tableLayoutPanel2", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
			foreach (var dw in new[] { dw_curitem_info, dw_cardid_info, dw_disinfo, dw_payinfo, dw_total })
			{
				tableLayoutPanel2.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
				tableLayoutPanel2.Controls.Add(dw);
			}
			tableLayoutPanel4 = new TableLayoutPanel { Name = "tableLayoutPanel4", Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
			tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
			tableLayoutPanel4.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			tableLayoutPanel4.Controls.Add(panel2, 0, 0);
			tableLayoutPanel4.Controls.Add(dw_status, 0, 1);

			tableLayoutPanel1 = new TableLayoutPanel { Name = "tableLayoutPanel1", Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
			tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
			tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
			tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Absolute, 120F));
			tableLayoutPanel1.Controls.Add(panel10, 0, 0);
			tableLayoutPanel1.Controls.Add(tableLayoutPanel2, 1, 0);
			tableLayoutPanel1.Controls.Add(tableLayoutPanel4, 0, 1);
			tableLayoutPanel1.SetColumnSpan(tableLayoutPanel4, 2);

			Controls.Add(tableLayoutPanel1);
			Controls.Add(PanelTouch);
			ClientSize = new Size(1024, 768);
			KeyPreview = true;
			Name = "w_winpos_main";
			Text = "收银系统";
			StartPosition = FormStartPosition.CenterScreen;
			KeyDown += new KeyEventHandler(w_winpos_main_KeyDown);
			SizeChanged += new EventHandler(w_winpos_main_SizeChanged);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// FullScreen takes effect only if set before the window loads.
			if (FullScreen)
			{
				FormBorderStyle = FormBorderStyle.None;
				WindowState = FormWindowState.Maximized;
			}
			Fun.uf_initial_system();
			n_printer = new n_device_print { iw_parent = this };
			n_linedisplay = n_device_linedisplay.GetDevice(SYS.LineDisplayType, SYS.LineDisplayPort);
			n_linedisplay.iw_parent = this;
			// a display that is absent (its port does not open) leaves the sale to go on without it
			try { n_linedisplay.Open(); } catch (Exception ex) { xerr.save_exception(ex); }
			n_cashdrawer = n_device_cashdrawer.GetDevice(SYS.DrawerName);
			n_cashdrawer.iw_parent = this;
			n_scale = Program.n_scale;
			SetFormLayout();
			Fun.uf_reload_billinfo();
			Fun.uf_show_suspend();
			// Apostrophes are stripped because the text sits inside a single-quoted Modify
			// expression.
			dw_status.Modify("t_message.text='" + (SYS.name + " " + SYS.posetup["ShopName"]).Replace("'", "") + "'");
			txtCommand.Focus();
		}

		/// <summary>
		/// Runs the program keymap holds for the key (or, with F16, the function whose name the
		/// sender is); the typed text is its input and is cleared when the program succeeds.
		/// </summary>
		public void w_winpos_main_KeyDown(object sender, KeyEventArgs e)
		{
			// A string sender with F16 is a call by function name; any other key is looked up in
			// keymap by its full KeyData, modifiers included.
			string program = sender is string && e.KeyCode == Keys.F16 ? (string)sender : KeyProgram((int)e.KeyData);
			// When keymap has no entry for the key, a string sender still names the function to
			// run.
			if (string.IsNullOrEmpty(program) && sender is string) program = (string)sender;
			if (string.IsNullOrEmpty(program)) return;
			// Only public parameterless methods of key_function can be run; a name with no such
			// method leaves the key to reach the command box.
			MethodInfo method = typeof(key_function).GetMethod(program, Type.EmptyTypes);
			if (method == null) return;
			e.Handled = true;
			e.SuppressKeyPress = true;
			// A leading "?" marks input already set by the caller, which then takes the place of
			// the typed text.
			if (Fun.iCommand.StartsWith("?")) Fun.iCommand = Fun.iCommand.Substring(1);
			else Fun.iCommand = txtCommand.Text.Trim();
			object result;
			try
			{
				// Invoke wraps whatever the method throws in TargetInvocationException, so the
				// catch reports the inner exception.
				result = method.Invoke(Fun, null);
			}
			catch (TargetInvocationException ex)
			{
				xerr.save_exception(ex.InnerException);
				Fun.uf_errorwait(ex.InnerException.Message);
				txtCommand.Focus();
				return;
			}
			finally
			{
				// Cleared even on failure, so input from one key never carries into the next.
				Fun.iCommand = string.Empty;
			}
			// Only an int result of 1 clears the typed text; any other result, including none,
			// leaves it for correction.
			if (result is int && (int)result == 1) txtCommand.Text = string.Empty;
			txtCommand.Focus();
		}

		string KeyProgram(int keycode)
		{
			using (DbCommand cmd = iSQLConn.BaseConnection.CreateCommand())
			{
				// Only rows with state 0 count, and at most one row is read when several match.
				cmd.CommandText = "select program from keymap where posid=@posid and keycode=@keycode and state=0 limit 1";
				DbParameter posid = cmd.CreateParameter();
				posid.ParameterName = "@posid";
				posid.Value = SYS.posid;
				cmd.Parameters.Add(posid);
				DbParameter code = cmd.CreateParameter();
				code.ParameterName = "@keycode";
				code.Value = keycode;
				cmd.Parameters.Add(code);
				// No row gives an empty string, which the caller treats as an unmapped key.
				return Convert.ToString(cmd.ExecuteScalar());
			}
		}

		public virtual void w_winpos_main_SizeChanged(object sender, EventArgs e) { }
		public virtual void SetFormLayout() { }
		public virtual void ShowSurface(int li_Suspend) { ShowSurface(li_Suspend, ""); }
		public virtual void ShowSurface(int li_Suspend, string as_type) { }
		public virtual void ShowSalesitemsList(n_local_datawindow dw_items, int li_row) { }
		public virtual void ShowSalesitemsList(List<xdic> list) { }
		public virtual void ShowSalesTenderInfo(List<xdic> dic) { }
		public virtual void ShowReceiptInfo(object obj) { }
		public virtual void SetPayTotalInfo(xdic dic) { }
		public virtual void SetCurrentPos() { }
		public virtual void ClearSalesitemsList() { }
		public virtual void ClearSalesTenderInfo() { }
		public virtual void SwitchContral() { }

		public virtual void ShowSuspendInfo(object obj) { }
		public virtual void SetStatusBarInfo(xdic dic) { }

		public virtual void ClearMessage()
		{
			dw_status.Modify("t_message.text=''");
		}

		/// <summary>Clears the command box for the next sale.</summary>
		public virtual void ResetSurface()
		{
			txtCommand.Text = string.Empty;
			txtCommand.Focus();
		}
	}

	/// <summary>The keyboard main window (the default MainWindow), also the base of the customer display.</summary>
	public class w_maxpos_main : w_winpos_main
	{
	}

	public class w_maxpos : w_maxpos_main
	{
		public Panel panel32 = new Panel();
		/// <summary>Set by the customer display that shows a page (w_linedisplay); the sales window holds none.</summary>
		public WebBrowser webBrowser1;
	}
}
