/*
 * Provides a borderless, top-most, one-line entry dialog: Enter stores the text box content in Tag
 * and closes with OK, Esc closes with Cancel, and the caller reads Tag after ShowDialog, as
 * n_bankmis.ReadCreditcard does for card swipes. KeyPreview lets the form see keys before the text
 * box does. Title, if set before showing, replaces the label text, and touch installations get an
 * on-screen keyboard below the entry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
    public partial class w_invoice : w_basic_pos
    {
        public TextBox txtValue;
        public Label labTitle;
        public String Title = String.Empty;
        #region 成员变量
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion

        #region 构造函数
        public w_invoice()
        {
            InitializeComponent();
        }
        #endregion
        #region 重载函数
        /// <summary>
        /// 重载：窗口创建时处理
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Panel lp_keyf = null;
            // The keyboard panel goes below ai_y; the form is widened to fit the panel if needed,
            // grown in height and recentred.
            if (IsTouchApplication)
            {
                lp_keyf = CreateKeyBoardPanel("");
                this.Width = (this.Width > (lp_keyf.Width + 5)) ? this.Width : lp_keyf.Width;
                this.Height = ai_y + lp_keyf.Height + 50;
                lp_keyf.Top = ai_y + 10;
                lp_keyf.Left = (this.Width- lp_keyf.Width) / 2;
                lp_keyf.BringToFront();

                CenterToScreen();

            }
            if (Title != string.Empty)
            {
                labTitle.Text = Title;
            }
        }
        #endregion

        #region 事件处理函数
        /// <summary>
        /// 单据输入窃听
        /// </summary>
        private void w_invoice_KeyPress(object sender, KeyPressEventArgs e)
        {
            // 27 is Esc and 13 is Enter; setting DialogResult closes the modal dialog.
            if (e.KeyChar == 27)
            {
                this.DialogResult = DialogResult.Cancel;
            }
            else if (e.KeyChar == 13)
            {
                // Tag is set only on Enter, so a cancelled dialog leaves it null.
                this.Tag = txtValue.Text;
                this.DialogResult = DialogResult.OK;
            }
        }
        #endregion

        #region 资源处理
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.labTitle = new System.Windows.Forms.Label();
            this.txtValue = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // labTitle
            // 
            this.labTitle.Font = new System.Drawing.Font("宋体", 18F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.labTitle.Location = new System.Drawing.Point(3, 9);
            this.labTitle.Name = "labTitle";
            this.labTitle.Size = new System.Drawing.Size(362, 24);
            this.labTitle.TabIndex = 0;
            this.labTitle.Text = "请输入刷卡金额:";
            // 
            // txtValue
            // 
            this.txtValue.Font = new System.Drawing.Font("宋体", 21.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.txtValue.Location = new System.Drawing.Point(7, 38);
            this.txtValue.Name = "txtValue";
            this.txtValue.Size = new System.Drawing.Size(358, 41);
            this.txtValue.TabIndex = 1;
            // 
            // w_invoice
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonShadow;
            this.ClientSize = new System.Drawing.Size(373, 87);
            this.ControlBox = false;
            this.Controls.Add(this.txtValue);
            this.Controls.Add(this.labTitle);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.KeyPreview = true;
            this.Name = "w_invoice";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "w_invoice";
            this.TopMost = true;
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.w_invoice_KeyPress);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }
}
