using System;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Operator login: the code and password are checked against the store database's zglogin
	/// table (the operators Puma's GenerateSmartData copies from the head office's personnel); OK
	/// sets Program.op_code and op_name.
	/// </summary>
	public class LoginForm : SmartDialog
	{
		public TextBox txtCode;
		public TextBox txtPassword;

		public LoginForm()
		{
			this.Text = "操作员登录";
			this.txtCode = AddTextBox("操作员:", string.Empty);
			this.txtPassword = AddTextBox("密  码:", string.Empty);
			this.txtPassword.PasswordChar = '*';
			this.btnOK.Text = "登录";
		}

		protected override bool ue_ok()
		{
			string ls_name = string.Empty, ls_password = string.Empty;
			bool lb_found = false;
			IDataReader rs = sqlca.GetReader("select name,password from zglogin where code='{0}'", txtCode.Text.Trim().Replace("'", "''"));
			if (rs.Read())
			{
				lb_found = true;
				ls_name = rs.IsDBNull(0) ? string.Empty : rs.GetString(0);
				ls_password = rs.IsDBNull(1) ? string.Empty : rs.GetString(1);
			}
			rs.Close();
			if (!lb_found || ls_password != txtPassword.Text)
			{
				MsgBox("操作员或密码错误!", MessageBoxIcon.Exclamation);
				txtPassword.Text = string.Empty;
				txtCode.Focus();
				return false;
			}
			Program.op_code = txtCode.Text.Trim();
			Program.op_name = ls_name;
			return true;
		}
	}
}
