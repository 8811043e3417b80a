/*
 * Tracks which child control has focus on a card input form and, when the application runs in
 * touch mode, embeds an on-screen keyboard form below the existing controls. OnLoad remembers the
 * first text box, hooks GotFocus on each direct child, and finds the lowest control edge.
 * CreateKeyBoardPanel then builds a panel hosting the keyboard, and the form is resized and
 * centered around it. F12 returns focus to the last focused text box.
 */
namespace Jalmevik.Forest.Maxpos
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Jalmevik.Forest;
    using Jalmevik.Forest.Shares;

    internal class w_cardinput : max_cardinput
    {

        /// <summary>
        /// Created once by CreateKeyBoardPanel and reused on later calls.
        /// </summary>
        public w_keyboard keyboard = null;
        public object CurrentControl = null;
        /// <summary>
        /// Lowest bottom edge among the direct child controls; the keyboard panel is placed 10
        /// pixels below it.
        /// </summary>
        public int ai_y = 0;

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // '\0' turns masking off, so the card code is shown as typed.
            this.txtCardCode.PasswordChar = '\0';
            foreach (Control li_i in this.Controls)
            {
                if (this.CurrentControl == null && li_i is TextBox)
                {
                    this.CurrentControl = li_i;
                }
                li_i.GotFocus += new System.EventHandler(this.Contral_GotFocus);

                if (li_i.Bottom > this.ai_y) this.ai_y = li_i.Bottom;
            }

            if (Program.IsTouchApplication)
            {
                Panel lstr_panel = null;
                lstr_panel = this.CreateKeyBoardPanel("");

                // The form keeps its width only if it is more than 5 pixels wider than the panel;
                // for example, a 400-wide form beside a 420-wide panel becomes 420.
                this.Width = this.Width > lstr_panel.Width + 5 ? this.Width : lstr_panel.Width;
                // For example, ai_y 200 and panel height 420 give a form height of 670.
                this.Height = this.ai_y + lstr_panel.Height + 50;

                lstr_panel.Top = this.ai_y + 10;
                lstr_panel.Left = (this.Width - lstr_panel.Width) / 2;
                lstr_panel.BringToFront();

                this.CenterToScreen();
            }

        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.F12)
            {
                if (this.CurrentControl is TextBox)
                {
                    (this.CurrentControl as TextBox).Focus();
                }
            }
        }

        public Panel CreateKeyBoardPanel(string ls_window = "")
        {
            Panel panel_coder = new System.Windows.Forms.Panel();
            // panel_coder
            panel_coder.Location = new System.Drawing.Point(3, 3);
            panel_coder.Name = "Panel1";
            panel_coder.Size = new System.Drawing.Size(420, 380);
            panel_coder.TabIndex = 14;
            panel_coder.TabStop = false;
            panel_coder.Text = "Panel1";
            panel_coder.Visible = true;

            // The panel is added at (3,3), and OnLoad later moves it below the controls.
            this.Controls.Add(panel_coder);

            if (this.keyboard == null)
            {
                System.Runtime.Remoting.ObjectHandle ole_object = null;
                // An empty name falls back to w_keyboard_win, which is prefixed with the namespace
                // and created from the executing assembly; Unwrap's cast fails if that type is not
                // a w_keyboard.
                if (ls_window == string.Empty) ls_window = "w_keyboard_win";
                ole_object = System.Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos." + ls_window);
                this.keyboard = (w_keyboard)ole_object.Unwrap();
            }

            // Compared after the default is applied, so the default keyboard gets a taller 420x420
            // panel.
            if (ls_window == "w_keyboard_win")
            {
                panel_coder.Size = new System.Drawing.Size(420, 420);
            }
            // A form must stop being top-level before it can be given a Parent, so this comes
            // before the Parent assignment.
            this.keyboard.TopLevel = false;// 必须将这一行放在这里，原理不知，笔记本
            this.keyboard.Visible = true;
            this.keyboard.Parent = panel_coder;
            this.keyboard.Dock = DockStyle.Fill;
            this.keyboard.BringToFront();
            this.keyboard.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.keyboard.Show();
            return panel_coder;
        }

        void Contral_GotFocus(object sender, System.EventArgs e)
        {
            // Any focused control is recorded, even one that is not a TextBox, and in that case
            // F12 does nothing.
            this.CurrentControl = sender;
        }
    }
}
