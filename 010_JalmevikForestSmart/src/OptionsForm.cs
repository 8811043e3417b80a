using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// 设置: the server and the function buttons of Smart.ini [Main]; a new server or function list
	/// takes effect at the next start.
	/// </summary>
	public class OptionsForm : SmartDialog
	{
		public TextBox txtServer;
		public TextBox txtPort;
		public TextBox txtFunction;

		public OptionsForm()
		{
			this.Text = "设置";
			this.txtServer = AddTextBox("服务器:", Options.GetString("Main", "Server"));
			this.txtPort = AddTextBox("端  口:", Options.GetString("Main", "Port", "7296"));
			this.txtFunction = AddTextBox("功  能:", Options.GetString("Main", "SmartFunction"));
			this.btnOK.Text = "保存";
		}

		protected override bool ue_ok()
		{
			if (txtServer.Text.Trim() == string.Empty || !base_function.IsNumber(txtPort.Text.Trim()))
			{
				MsgBox("请输入服务器地址和端口!", MessageBoxIcon.Exclamation);
				return false;
			}
			Options.SetString("Main", "Server", txtServer.Text.Trim());
			Options.SetString("Main", "Port", txtPort.Text.Trim());
			Options.SetString("Main", "SmartFunction", txtFunction.Text.Trim());
			Options.Save();
			return true;
		}
	}
}
