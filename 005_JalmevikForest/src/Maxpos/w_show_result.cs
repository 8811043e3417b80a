/*
 * A fixed-size confirmation dialog that shows read-only text in stinfo and closes with OK (print)
 * or Cancel. The two buttons and the Enter and Escape keys only set DialogResult, so the form
 * itself does no printing and the caller acts on the result it returns.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Sybase.DataWindow;
using g;


namespace Jalmevik.Forest.Maxpos
{
	public class w_show_result : System.Windows.Forms.Form
	{
        public Label label1;
        private Button cmdPrint;
        private Button cmdCancel;
        public TextBox stinfo;

        public SQLDbConnection iSQLConn = null;
        public string iAutoRetreive = "NO";
        public string is_sql_where = string.Empty;    

		private System.ComponentModel.IContainer components = null;
        
        public w_show_result()
		{
			InitializeComponent();
		}

        /// <summary>
        /// KeyPreview is set in InitializeComponent, so this sees keys before the focused control
        /// does. Enter maps to OK and Escape to Cancel; setting DialogResult closes a form shown
        /// with ShowDialog, and every other key is ignored.
        /// </summary>
        private void w_show_result_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    DialogResult = DialogResult.OK;
                    break;
                case Keys.Escape:
                    DialogResult = DialogResult.Cancel;
                    break;
            }
        }

        private void w_show_result_Load(object sender, EventArgs e)
        {
            // Focus starts on the print button because the text box is read-only and has TabStop
            // turned off.
            ActiveControl = cmdPrint;
        }

        private void cmdPrint_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        private void cmdCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        #region Dispose
        //------------------------------------------
		// Cleanup any resources being used
		//------------------------------------------
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        #endregion

        #region			
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.stinfo = new System.Windows.Forms.TextBox();
            this.cmdPrint = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(125, 12);
            this.label1.TabIndex = 15;
            this.label1.Text = "按确认键打印,Esc取消";
            // 
            // stinfo
            // 
            this.stinfo.BackColor = System.Drawing.Color.White;
            this.stinfo.ForeColor = System.Drawing.Color.Black;
            this.stinfo.Location = new System.Drawing.Point(5, 24);
            this.stinfo.Multiline = true;
            this.stinfo.Name = "stinfo";
            this.stinfo.ReadOnly = true;
            this.stinfo.Size = new System.Drawing.Size(253, 252);
            this.stinfo.TabIndex = 16;
            this.stinfo.TabStop = false;
            // 
            // cmdPrint
            // 
            this.cmdPrint.Location = new System.Drawing.Point(53, 283);
            this.cmdPrint.Name = "cmdPrint";
            this.cmdPrint.Size = new System.Drawing.Size(75, 23);
            this.cmdPrint.TabIndex = 17;
            this.cmdPrint.Text = "(&Y)打印";
            this.cmdPrint.UseVisualStyleBackColor = true;
            this.cmdPrint.Click += new System.EventHandler(this.cmdPrint_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.Location = new System.Drawing.Point(144, 283);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(75, 23);
            this.cmdCancel.TabIndex = 18;
            this.cmdCancel.Text = "(&C)取消";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // w_show_result
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(262, 309);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdPrint);
            this.Controls.Add(this.stinfo);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.Name = "w_show_result";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "项目选择";
            this.Load += new System.EventHandler(this.w_show_result_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.w_show_result_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
