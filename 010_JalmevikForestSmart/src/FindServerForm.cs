using System;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Asks for the store server (host and port) and connects Program.zg to it; OK leaves zg on
	/// that server and Tag "host,port".
	/// </summary>
	public class FindServerForm : SmartDialog
	{
		public TextBox txtServer;
		public TextBox txtPort;

		public FindServerForm()
		{
			this.Text = "服务器设置";
			this.txtServer = AddTextBox("服务器:", Program.Options == null ? string.Empty : Program.Options.GetString("Main", "Server"));
			this.txtPort = AddTextBox("端  口:", Program.Options == null ? "7296" : Program.Options.GetString("Main", "Port", "7296"));
			this.btnOK.Text = "连接";
		}

		protected override bool ue_ok()
		{
			string ls_server = txtServer.Text.Trim(), ls_port = txtPort.Text.Trim();
			if (ls_server == string.Empty || !base_function.IsNumber(ls_port))
			{
				MsgBox("请输入服务器地址和端口!", MessageBoxIcon.Exclamation);
				return false;
			}
			Program.zg.Close();
			if (!Program.zg.Connect(ls_server, int.Parse(ls_port)))
			{
				MsgBox("服务器" + ls_server + ":" + ls_port + "连接失败!", MessageBoxIcon.Exclamation);
				return false;
			}
			this.Tag = ls_server + "," + ls_port;
			return true;
		}
	}
}
