using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// The cashier's login: code and password are checked against receiver; on OK Tag is the
	/// cashier's code. With CurrentUser set (screen lock) only that cashier may log in.
	/// </summary>
	public class w_login : Form
	{
		public string CurrentUser = string.Empty;
		public TextBox txtCode, txtPassword;
		public Label st_info;
		public Button cb_ok, cb_cancel;

		public w_login()
		{
			Text = "收银员登录";
			Name = "w_login";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new Size(320, 170);
			Controls.Add(new Label { Text = "收银员:", Location = new Point(20, 24), AutoSize = true });
			txtCode = new TextBox { Name = "txtCode", Location = new Point(100, 20), Width = 190 };
			Controls.Add(txtCode);
			Controls.Add(new Label { Text = "密码:", Location = new Point(20, 60), AutoSize = true });
			txtPassword = new TextBox { Name = "txtPassword", Location = new Point(100, 56), Width = 190, PasswordChar = '*' };
			Controls.Add(txtPassword);
			st_info = new Label { Name = "st_info", Location = new Point(20, 92), Size = new Size(280, 20), ForeColor = Color.Red };
			Controls.Add(st_info);
			cb_ok = new Button { Text = "确定", Location = new Point(100, 120), Width = 80 };
			cb_cancel = new Button { Text = "取消", Location = new Point(200, 120), Width = 80, DialogResult = DialogResult.Cancel };
			cb_ok.Click += new EventHandler(cb_ok_Click);
			Controls.Add(cb_ok);
			Controls.Add(cb_cancel);
			AcceptButton = cb_ok;
			CancelButton = cb_cancel;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			if (CurrentUser != string.Empty)
			{
				txtCode.Text = CurrentUser;
				txtCode.ReadOnly = true;
				txtPassword.Select();
			}
		}

		/// <summary>The password of a cashier in the state 正常, or null when there is none.</summary>
		static string Password(string code)
		{
			using (var cmd = Program.sqlca.BaseConnection.CreateCommand())
			{
				cmd.CommandText = "select ifnull(password,'') from receiver where code=@code and ifnull(state,'正常')='正常'";
				var p = cmd.CreateParameter();
				p.ParameterName = "@code";
				p.Value = code;
				cmd.Parameters.Add(p);
				object value = cmd.ExecuteScalar();
				return value == null || value is DBNull ? null : value.ToString();
			}
		}

		private void cb_ok_Click(object sender, EventArgs e)
		{
			string code = txtCode.Text.Trim();
			string password = code == string.Empty ? null : Password(code);
			if (password == null || password != txtPassword.Text)
			{
				st_info.Text = password == null ? "无效的收银员!" : "密码错误!";
				txtPassword.Text = string.Empty;
				txtPassword.Select();
				return;
			}
			Tag = code;
			DialogResult = DialogResult.OK;
		}

		/// <summary>The keyboard login holds no browser.</summary>
		public virtual void WebBrowserUninitialize()
		{
		}
	}

	/// <summary>The login of the touch terminal.</summary>
	public class w_login_touch : w_login
	{
	}
}
