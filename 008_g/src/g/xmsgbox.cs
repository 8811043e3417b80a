/*
 * Shows error text in a blocking message box titled with xapi.app_title, with one OK button.
 */
using System.Windows.Forms;

namespace g
{
	public static class xmsgbox
	{
		public static void show_error(string text)
		{
			MessageBox.Show(text, xapi.app_title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
