/*
 * Shop picker driven by SnakeServerConfig.ini. The combo box lists the sections whose Nature is
 * "分店" or "总部". Choosing one fills the tab page with a button for each matching shop section.
 * Focusing a button selects that shop, and clicking it or Login returns the section name in Tag
 * with DialogResult OK. Manage hides this form while the data manager dialog is open.
 */
namespace Jalmevik.Forest.Smart
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;
	using System.Collections.Generic;

	public class w_server_list : SmartForm
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button3;

		private System.Windows.Forms.TabControl tabControl1;
		public System.Windows.Forms.TabPage tabPage1;
		public string Server = string.Empty;
		/// <summary>
		/// Server and Port are not set anywhere in this form's code.
		/// </summary>
		public int Port = 7296;
		/// <summary>
		/// Hides the inherited ShopCode, which reads Program.ShopCode. It holds the chosen section
		/// name, of the form "CorpDepart-&gt;ShopCode"; empty means nothing is chosen.
		/// </summary>
		public string ShopCode = string.Empty;
		/// <summary>
		/// Index of the combo item to select on load; a caller may set it beforehand, and -1 means
		/// none.
		/// </summary>
		public int li_row = -1;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Button button4;
		private System.Windows.Forms.Button[] buttons;
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components!=null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		
		#region Windows 窗体设计器生成的代码

		private void InitializeComponent()
		{
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.button4 = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.ForeColor = System.Drawing.Color.Black;
            this.button1.Location = new System.Drawing.Point(190, 28);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(50, 20);
            this.button1.TabIndex = 30;
            this.button1.Text = "登录";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(190, 52);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(50, 20);
            this.button2.TabIndex = 31;
            this.button2.Text = "取消";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(190, 98);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(50, 20);
            this.button3.TabIndex = 32;
            this.button3.Text = "管理";
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Dock = System.Windows.Forms.DockStyle.Left;
            this.tabControl1.Location = new System.Drawing.Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(180, 275);
            this.tabControl1.TabIndex = 33;
            // 
            // tabPage1
            // 
            this.tabPage1.AutoScroll = true;
            this.tabPage1.Location = new System.Drawing.Point(4, 25);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Size = new System.Drawing.Size(172, 246);
            this.tabPage1.Text = "tabPage1";
            // 
            // comboBox1
            // 
            this.comboBox1.Location = new System.Drawing.Point(182, 3);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(100, 23);
            this.comboBox1.TabIndex = 34;
            this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(190, 75);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(50, 20);
            this.button4.TabIndex = 35;
            this.button4.Text = "更新";
            // 
            // w_server_list
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(247, 275);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Name = "w_server_list";
            this.Text = "选择门店";
            this.Load += new System.EventHandler(this.w_server_list_Load);
            this.tabControl1.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

        private System.ComponentModel.IContainer components = null;

		public w_server_list()
		{
			InitializeComponent();
		}

		/// <summary>
		/// The as_organ argument is replaced by the id taken from the combo text. The server name
		/// is the combo text after "]". The first loop finds the section with this organ and name
		/// and keeps its first six characters as a filter. The second loop makes a button for each
		/// section of the organ that contains the filter; when no section matched, the filter stays
		/// empty, and every section of the organ gets a button.
		/// </summary>
		private void ShowControl(string as_organ)
		{
			this.tabPage1.Controls.Clear();
			string ls_config = Jalmevik.NoName.ApplicationPath + "\\SnakeServerConfig.ini";
			string ls_str = string.Empty;
			string ls_server = string.Empty;
			int li_pos = -1;
			string ls_depart = string.Empty;
			string ls_filter = string.Empty;
			OptionCarry Opt = new OptionCarry(ls_config);
			List<string> ldw_sections = base_function.ProFileSection(ls_config);
			as_organ = Jalmevik.NoName.GetQuoteID(this.comboBox1.Text);

            ls_server=this.comboBox1.Text;
            li_pos = ls_server.IndexOf("]");
            if (li_pos > 0)
                ls_server = ls_server.Substring(li_pos + 1);
			// Holds up to 80 buttons; unused slots stay null, and button_GotFocus skips them.
			this.buttons = new Button[80];
			for(int m=0;m < this.buttons.Length;m++)
			{
				this.buttons[m] = null;
			}
			int li_box = 0;
			// Each button is 146 wide and 40 high, with tops 43 apart; the third button's top is 8
			// + 2 * 43 = 94.
			int li_out = 146, li_left = 2, li_high = 8;

            foreach (string s in ldw_sections)
            {
                ls_str = s;
                if (Opt.GetString(ls_str, "Organ") != as_organ)
                    continue;
                if (Opt.GetString(ls_str, "Name") != ls_server)
                    continue;
                // Assumes section names of at least six characters.
                ls_depart = ls_str.Substring(0, 6);
                ls_filter = ls_depart;
                break;
            }

            foreach (string s in ldw_sections)
            {
                ls_str = s;
                if (Opt.GetString(ls_str, "Organ") != as_organ)
                    continue;
                if (ls_str.IndexOf(ls_filter) < 0)
                    continue;
                this.buttons[li_box] = new Button();
                this.buttons[li_box].Location = new Point(li_left, li_high);
                this.buttons[li_box].Name = "cmb" + li_box;
                this.buttons[li_box].Size = new Size(li_out, 40);
                this.buttons[li_box].TabIndex = 0;
                // The text after ">" (from "->") becomes the bracketed code; for example,
                // "ABCDEF->0012" named Main shows "[0012]Main".
                li_pos = ls_str.IndexOf(">");
                ls_depart = ls_str.Substring(li_pos + 1);
                this.buttons[li_box].Text = "[" + ls_depart + "]" + Opt.GetString(ls_str, "Name");
                this.buttons[li_box].Tag = ls_str;
                this.buttons[li_box].Click += new EventHandler(this.button_click);
                this.buttons[li_box].GotFocus += new EventHandler(this.button_GotFocus);
                this.buttons[li_box].TabIndex = li_box + 1;
                this.buttons[li_box].BringToFront();
                this.tabPage1.Controls.Add(this.buttons[li_box]);
		
				// Highlights and preselects the shop saved in the main options; the section name
				// is compared with "CorpDepart->ShopCode".
				if (Options.GetString("Main","CorpDepart") + "->" + Options.GetString("Main","ShopCode")== ls_str)
				{
					this.ShopCode = ls_str;
					this.buttons[li_box].BackColor = SystemColors.ActiveCaptionText;
				}

				// Moves the next button down by its 40-pixel height plus a 3-pixel gap.
				li_high = li_high + 40 + 3;
				li_box ++;

			}
			
		}

		/// <summary>
		/// Fills the combo box with "[suffix]Name" entries, one per branch or head-office section,
		/// and remembers the section whose suffix equals Program.Organ. It then selects the first
		/// item whose bracketed id equals that section's Organ value. Failing that, it keeps a
		/// preset li_row, or uses 0 when items exist.
		/// </summary>
		private void w_server_list_Load(object sender, EventArgs e)
		{
			this.comboBox1.Location = new Point(2, 2);
			this.comboBox1.Font = new Font("Tahoma", (float)10, FontStyle.Regular);
			this.comboBox1.Location = new Point(4, 2);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new Size(176, 18);

			string ls_organ = string.Empty;
			string ls_config = Jalmevik.NoName.ApplicationPath + "\\SnakeServerConfig.ini";
			OptionCarry Opt = new OptionCarry(ls_config);
			List<string> ldw_sections = base_function.ProFileSection(ls_config);
			for(int i = 0; i < ldw_sections.Count; i++)
			{
				string ls_type =  Opt.GetString(ldw_sections[i].ToString(), "Nature");
				if (ls_type != "分店" && ls_type != "总部")
					continue;
				// The suffix is the text after "->"; for example, "X->0012" gives "0012". With no
				// "->", IndexOf returns -1, and the suffix starts at index 1.
				string ls_temp = ldw_sections[i].ToString().Substring(ldw_sections[i].ToString().IndexOf("->") + 2);
				ls_config = "[" + ls_temp + "]" + Opt.GetString(ldw_sections[i].ToString(), "Name");
				if (ls_temp == Program.Organ)
				{
					ls_organ = ldw_sections[i].ToString();
				}
				this.comboBox1.Items.Add(ls_config);
			}
			if (this.comboBox1.Items.Count > 0 && this.li_row < 0)
				this.li_row = 0;
			for (int j = 0; j < this.comboBox1.Items.Count; j ++)
			{
				ls_config = Jalmevik.NoName.GetQuoteID(this.comboBox1.Items[j].ToString());
				if (ls_config == Opt.GetString(ls_organ,"Organ"))
				{
					this.li_row = j;
					break;
				}
			}
			if(this.li_row < 0)
				return;
			try
			{
				// Setting SelectedIndex raises SelectedIndexChanged and builds the shop buttons;
				// an index out of range is ignored.
				this.comboBox1.SelectedIndex = this.li_row;
			}
			catch{}
		}

		private void button_GotFocus(object sender,EventArgs e)
		{
			// Focusing a shop button selects it and recolours every button, so only the selected
			// one is highlighted.
			this.ShopCode = (sender as System.Windows.Forms.Button).Tag.ToString();
			for(int i = 0;i < this.buttons.Length;i++)
			{
				if (this.buttons[i] == null)
					continue;
				this.buttons[i].BackColor = (this.buttons[i].Tag.ToString() == this.ShopCode ? SystemColors.ActiveCaptionText : SystemColors.Control); 
			}
		}

		private void button_LostFocus(object sender,EventArgs e)
		{
		}

		private void button_click(object sender,EventArgs e)
		{
			// A click logs in with the shop that was made current when the button took focus.
			this.button1_Click(sender,e);
			
		}


		private void button1_Click(object sender, System.EventArgs e)
		{
			// Login requires a chosen shop; the caller reads it from Tag.
			if (this.ShopCode == string.Empty)
			{
				MessageBox.Show("请选择你要登录的门店!");
				return;
			}
			this.Tag = this.ShopCode;
			this.DialogResult = DialogResult.OK;
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			// The form stays hidden while the modal manager is open and is shown again after it
			// closes.
			this.Hide();
			Jalmevik.Forest.Smart.w_data_manager l_data_manager = new w_data_manager();
			l_data_manager.ShowDialog();
			this.Show();
		}

		private void comboBox1_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// ShowControl reads the combo text again itself, so this value is only passed along.
			string ls_organ = Jalmevik.NoName.GetQuoteID(this.comboBox1.Text);
			this.ShowControl(ls_organ);
		}
	}
}
