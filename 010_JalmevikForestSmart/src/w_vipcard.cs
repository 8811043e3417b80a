using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Reads a member card (a scanner types it): OK gives the card number in Tag, which the sale
	/// keeps as its client.
	/// </summary>
	public class w_vipcard : SmartDialog
	{
		public TextBox txtCard;

		public w_vipcard()
		{
			this.Text = "会员卡";
			this.txtCard = AddTextBox("会员卡:", string.Empty);
		}

		protected override bool ue_ok()
		{
			if (txtCard.Text.Trim() == string.Empty)
			{
				txtCard.Focus();
				return false;
			}
			this.Tag = txtCard.Text.Trim();
			return true;
		}
	}
}
