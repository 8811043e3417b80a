using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Shares
{
	/// <summary>
	/// Reads a member card: swiped (a track starting with ';' or '%') or typed by hand. On OK
	/// Tag is the card data, isHandInput tells how it came and LRC is the track's check
	/// character (after the '?' end mark) when it has one.
	/// </summary>
	public class max_cardinput : Form
	{
		public TextBox txtCardCode;
		public bool isHandInput = true;
		public string LRC = string.Empty;

		public max_cardinput()
		{
			Text = "请刷卡或输入卡号";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = MinimizeBox = false;
			ClientSize = new Size(360, 90);
			txtCardCode = new TextBox { Name = "txtCardCode", Location = new Point(20, 20), Width = 320, PasswordChar = '*' };
			Controls.Add(txtCardCode);
			var ok = new Button { Text = "确定", Location = new Point(160, 54), Width = 80 };
			var cancel = new Button { Text = "取消", Location = new Point(260, 54), Width = 80, DialogResult = DialogResult.Cancel };
			ok.Click += (s, e) =>
			{
				string data = txtCardCode.Text.Trim();
				if (data == string.Empty) return;
				isHandInput = !(data.StartsWith(";") || data.StartsWith("%"));
				int end = data.IndexOf('?');
				LRC = end >= 0 && end + 1 < data.Length ? data.Substring(end + 1) : string.Empty;
				Tag = end >= 0 ? data.Substring(0, end + 1) : data;
				DialogResult = DialogResult.OK;
			};
			Controls.Add(ok);
			Controls.Add(cancel);
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}

	/// <summary>Asks a card's old and new password; the caller checks and stores them.</summary>
	public class max_change_cardpwd : Form
	{
		public TextBox pwdOld, pwdNew;

		public max_change_cardpwd()
		{
			Text = "修改卡密码";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(300, 130);
			Controls.Add(new Label { Text = "原密码:", Location = new Point(20, 22), AutoSize = true });
			pwdOld = new TextBox { Location = new Point(100, 18), Width = 180, PasswordChar = '*' };
			Controls.Add(new Label { Text = "新密码:", Location = new Point(20, 56), AutoSize = true });
			pwdNew = new TextBox { Location = new Point(100, 52), Width = 180, PasswordChar = '*' };
			var ok = new Button { Text = "确定", Location = new Point(100, 90), Width = 80, DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "取消", Location = new Point(200, 90), Width = 80, DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] { pwdOld, pwdNew, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}
	}
}
