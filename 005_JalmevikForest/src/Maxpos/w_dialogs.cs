using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using g;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>The layout the small dialogs share: a caption, an input or a list, OK and Cancel.</summary>
	public class w_dialog : Form
	{
		protected readonly Button cb_ok = new Button { Text = "确定", Width = 80, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
		protected readonly Button cb_cancel = new Button { Text = "取消", Width = 80, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

		public w_dialog(string title, int width, int height)
		{
			Text = title;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(width, height);
			cb_ok.Location = new Point(width - 180, height - 36);
			cb_cancel.Location = new Point(width - 90, height - 36);
			cb_ok.Click += (s, e) => OnOK();
			Controls.Add(cb_ok);
			Controls.Add(cb_cancel);
			AcceptButton = cb_ok;
			CancelButton = cb_cancel;
		}

		protected virtual void OnOK()
		{
			DialogResult = DialogResult.OK;
		}

		protected TextBox AddInput(string caption, int top, bool password = false)
		{
			Controls.Add(new Label { Text = caption, Location = new Point(12, top + 4), AutoSize = true });
			var box = new TextBox { Location = new Point(110, top), Width = ClientSize.Width - 124 };
			if (password) box.PasswordChar = '*';
			Controls.Add(box);
			return box;
		}
	}

	/// <summary>A card's details (InfoData: a JSON row or rows) shown in dw_1; Action names what they are for.</summary>
	public class w_card_info : w_dialog
	{
		public n_local_datawindow dw_1 = new n_local_datawindow { Location = new Point(12, 12) };
		public string Action = string.Empty;
		public string InfoData = string.Empty;

		public w_card_info() : base("卡信息", 520, 320)
		{
			dw_1.Size = new Size(496, 256);
			Controls.Add(dw_1);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// the points query hands its rows as text (GetSQLResult: tab-separated, one a line), which ShowRows imports
			w_vip_card_info.ShowRows(dw_1, InfoData);
		}
	}

	/// <summary>
	/// A member card before payment: its details (InfoData) and the amount to pay, which the
	/// cashier may lower; on OK ad_pay is the amount and as_card_id, as_cardface, as_vip_type and
	/// ad_card_money are the card shown (its current row).
	/// </summary>
	public class w_vip_card_info : w_dialog
	{
		public n_local_datawindow dw_1 = new n_local_datawindow { Location = new Point(12, 12) };
		public string Action = string.Empty, InfoData = string.Empty, LRC = string.Empty;
		public string as_resume = string.Empty, as_msg = string.Empty, as_cardface = string.Empty, as_card_id = string.Empty, as_vip_type = string.Empty;
		public double ad_pay, ad_sum_sell, ad_sum_cxje, ad_sum_skyh, ad_card_money;
		readonly TextBox txtPay;
		readonly Label st_msg = new Label { Location = new Point(12, 240), AutoSize = true, ForeColor = Color.Red };

		public w_vip_card_info() : base("会员卡信息", 520, 320)
		{
			dw_1.Size = new Size(496, 190);
			Controls.Add(dw_1);
			txtPay = AddInput("支付金额:", 208);
			Controls.Add(st_msg);
		}

		internal static void ShowRows(n_local_datawindow dw, string json)
		{
			// rows as a server's GetSQLResult gives them (tab-separated, one a line) are imported
			if (!string.IsNullOrEmpty(json) && !json.TrimStart().StartsWith("[") && !json.TrimStart().StartsWith("{"))
			{
				dw.ImportString(json, Sybase.DataWindow.FileSaveAsType.Text);
				return;
			}
			object data = string.IsNullOrEmpty(json) ? null : xjson.to_object(json);
			var rows = data is object[] ? (object[])data : new[] { data };
			foreach (object o in rows)
			{
				var row = o as xdic;
				if (row == null) continue;
				int r = dw.InsertRow(0);
				foreach (var kv in row) dw.SetItemString(r, kv.Key, Convert.ToString(kv.Value));
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			ShowRows(dw_1, InfoData);
			txtPay.Text = ad_pay.ToString("0.00");
			st_msg.Text = as_msg;
			txtPay.SelectAll();
		}

		protected override void OnOK()
		{
			double pay;
			if (!double.TryParse(txtPay.Text, out pay) || pay < 0) return;
			ad_pay = pay;
			int row = dw_1.CurrentRow;
			if (row > 0)
			{
				as_card_id = dw_1.GetItemString(row, "card_id");
				as_cardface = dw_1.GetItemString(row, "card_face");
				as_vip_type = dw_1.GetItemString(row, "vip_type");
				ad_card_money = dw_1.GetItemDouble(row, "card_money");
			}
			base.OnOK();
		}
	}

	/// <summary>Choose a code of a code_list class (as_class); on OK Tag is the code and as_name its name.</summary>
	public class w_code_list_choose : w_dialog
	{
		public string as_data = string.Empty, as_class = string.Empty, as_name = string.Empty;
		public SQLDbConnection sqlconn;
		readonly ListBox list = new ListBox { Location = new Point(12, 12) };
		List<xdic> rows = new List<xdic>();

		public w_code_list_choose() : base("请选择", 320, 300)
		{
			list.Size = new Size(296, 236);
			list.DoubleClick += (s, e) => OnOK();
			Controls.Add(list);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			rows = sqlconn.GetSQLJSon(string.Format("select code,name from code_list where class='{0}' order by code", as_class.Replace("\\", "\\\\").Replace("'", "''"))) as List<xdic> ?? new List<xdic>();
			foreach (xdic r in rows) list.Items.Add(r.GetString("code") + " " + r.GetString("name"));
			if (list.Items.Count > 0) list.SelectedIndex = 0;
		}

		protected override void OnOK()
		{
			if (list.SelectedIndex < 0) return;
			Tag = rows[list.SelectedIndex].GetString("code");
			as_name = rows[list.SelectedIndex].GetString("name");
			base.OnOK();
		}
	}

	/// <summary>One value the caller asks for in st_info; on OK Tag is the text.</summary>
	public class w_invoiceid : w_dialog
	{
		public Label st_info = new Label { Location = new Point(12, 12), AutoSize = true };
		readonly TextBox txtValue = new TextBox { Location = new Point(12, 40) };

		public w_invoiceid() : base("请输入", 320, 120)
		{
			txtValue.Width = 296;
			Controls.Add(st_info);
			Controls.Add(txtValue);
		}

		protected override void OnOK()
		{
			Tag = txtValue.Text;
			base.OnOK();
		}
	}

	/// <summary>A supervisor's authorisation; on OK Tag is "code\npassword" (the caller checks them).</summary>
	public class w_checkpur : w_dialog
	{
		readonly TextBox txtCode, txtPassword;

		public w_checkpur() : base("授权", 320, 130)
		{
			txtCode = AddInput("授权人:", 12);
			txtPassword = AddInput("密码:", 46, true);
		}

		protected override void OnOK()
		{
			Tag = txtCode.Text.Trim() + "\n" + txtPassword.Text;
			base.OnOK();
		}
	}

	/// <summary>A message the cashier confirms; BEnabled lets the message box close it at once with Enter.</summary>
	public class w_message : w_dialog
	{
		public Label st_message = new Label { Location = new Point(12, 12), Size = new Size(396, 80) };
		public bool BEnabled = false;

		public w_message() : base("提示", 420, 140)
		{
			Controls.Remove(cb_cancel);
			Controls.Add(st_message);
		}
	}

	/// <summary>A cashier's password change; UserID (shown) is "[code]name", or empty to type the code.</summary>
	public class w_change_pwd : w_dialog
	{
		public string UserID = string.Empty;
		public TextBox txtCode, pwdOld, pwdNew;

		public w_change_pwd() : base("修改密码", 320, 160)
		{
			txtCode = AddInput("收银员:", 12);
			pwdOld = AddInput("原密码:", 46, true);
			pwdNew = AddInput("新密码:", 80, true);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (UserID != string.Empty)
			{
				txtCode.Text = UserID;
				txtCode.ReadOnly = true;
				pwdOld.Select();
			}
		}
	}

	/// <summary>A calculator: the expression typed (numbers and + - * / parentheses) is worked out on Enter.</summary>
	public class w_calculator : w_dialog
	{
		readonly TextBox txtExpr = new TextBox { Location = new Point(12, 12) };
		readonly Label st_result = new Label { Location = new Point(12, 44), AutoSize = true, Font = new Font(FontFamily.GenericSansSerif, 14F) };

		public w_calculator() : base("计算器", 320, 120)
		{
			txtExpr.Width = 296;
			Controls.Add(txtExpr);
			Controls.Add(st_result);
			cb_ok.Text = "=";
		}

		protected override void OnOK()
		{
			try
			{
				st_result.Text = Convert.ToString(new System.Data.DataTable().Compute(txtExpr.Text, null));
			}
			catch (Exception ex)
			{
				st_result.Text = ex.Message;
			}
		}
	}

	/// <summary>Choose a function: Tag in is the list of keys (code, name, program), out the chosen one.</summary>
	public class w_keymap_win : w_dialog
	{
		readonly ListBox list = new ListBox { Location = new Point(12, 12) };

		public w_keymap_win() : base("功能选择", 320, 400)
		{
			list.Size = new Size(296, 336);
			list.DoubleClick += (s, e) => OnOK();
			Controls.Add(list);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			foreach (xdic r in Tag as List<xdic> ?? new List<xdic>()) list.Items.Add(new KeyValuePair<string, xdic>(r.GetString("name"), r));
			list.DisplayMember = "Key";
		}

		protected override void OnOK()
		{
			if (list.SelectedItem == null) return;
			Tag = ((KeyValuePair<string, xdic>)list.SelectedItem).Value;
			base.OnOK();
		}
	}

	/// <summary>Choose a bank operation of opList ("code:name,..."); on OK OpType is the code, OpName its name.</summary>
	public class w_bank_operation_choose : w_dialog
	{
		public string BankType = string.Empty, opList = string.Empty, DefaultType = string.Empty, OpType = string.Empty, OpName = string.Empty;
		readonly ListBox list = new ListBox { Location = new Point(12, 12) };

		public w_bank_operation_choose() : base("银行卡操作", 320, 300)
		{
			list.Size = new Size(296, 236);
			list.DoubleClick += (s, e) => OnOK();
			Controls.Add(list);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Text = BankType;
			foreach (string op in opList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				list.Items.Add(op);
				if (op.Split(':')[0] == DefaultType) list.SelectedIndex = list.Items.Count - 1;
			}
			if (list.SelectedIndex < 0 && list.Items.Count > 0) list.SelectedIndex = 0;
		}

		protected override void OnOK()
		{
			if (list.SelectedItem == null) return;
			string[] op = ((string)list.SelectedItem).Split(new[] { ':' }, 2);
			OpType = op[0];
			OpName = op.Length > 1 ? op[1] : op[0];
			base.OnOK();
		}
	}

	/// <summary>A line of information over the sales window while something runs ("" hides it).</summary>
	public static class u_infobox
	{
		static Form box;
		static Label label;

		public static void setinfo(string text)
		{
			if (box == null)
			{
				label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(FontFamily.GenericSansSerif, 14F) };
				box = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.CenterScreen, Size = new Size(400, 80), TopMost = true, ShowInTaskbar = false };
				box.Controls.Add(label);
			}
			label.Text = text;
			if (string.IsNullOrEmpty(text)) box.Hide();
			else
			{
				box.Show();
				box.Refresh();
			}
		}
	}
}
