using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Asks for a bill's remark: Tag in is the bill id, OK gives the text in Tag.
	/// </summary>
	public class w_datainput : SmartDialog
	{
		public TextBox txtRemark;

		public w_datainput()
		{
			this.txtRemark = AddTextBox("备  注:", string.Empty);
			this.txtRemark.MaxLength = 50;
			this.Load += delegate { this.Text = "单据备注 " + this.Tag; };
		}

		protected override bool ue_ok()
		{
			this.Tag = txtRemark.Text.Trim();
			return true;
		}
	}
}
