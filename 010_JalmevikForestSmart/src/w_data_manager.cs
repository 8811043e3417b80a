/*
 * Edits the whole text of SnakeServerConfig.ini from the program folder in one multiline box and
 * writes it back on 保存. A missing file opens empty and is created on save.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// 管理 of the branch picker: edits SnakeServerConfig.ini, whose sections
	/// (&lt;depart&gt;-&gt;&lt;shop&gt; with Organ, Name, Nature) w_server_list lists.
	/// </summary>
	public class w_data_manager : SmartDialog
	{
		public TextBox txtConfig;
		private string is_file = NoName.ApplicationPath + "\\SnakeServerConfig.ini";

		public w_data_manager()
		{
			this.Text = "门店管理";
			this.txtConfig = AddTextBox(string.Empty, File.Exists(is_file) ? File.ReadAllText(is_file) : string.Empty);
			this.txtConfig.Multiline = true;
			this.txtConfig.ScrollBars = ScrollBars.Both;
			this.txtConfig.SetBounds(6, 12, 226, 200);
			// Cleared so that Enter adds a line in the box instead of saving.
			this.AcceptButton = null;
			this.btnOK.Text = "保存";
			// Runs after SmartDialog.OnLoad has placed the buttons, so it moves them below the
			// 200-pixel box.
			this.Load += delegate { this.btnOK.Top = this.btnCancel.Top = 220; this.ClientSize = new System.Drawing.Size(238, 252); };
		}

		protected override bool ue_ok()
		{
			File.WriteAllText(is_file, txtConfig.Text);
			return true;
		}
	}
}
