/*
 * A modal prompt whose only action, the button, closes it with DialogResult.OK. The caller that
 * shows it waits until the user confirms. OnLoad focuses the button, so Enter or the Alt+Y
 * mnemonic confirms at once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
	public class w_maxpos_waiting : Form
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button cmbEnter;
		#region Instance variables
		private System.ComponentModel.IContainer components=null;
		#endregion
		public w_maxpos_waiting()
		:base()
		
		 {
			InitializeComponent();
			cmbEnter.Click += new System.EventHandler(this.cmbEnter_Click);
		 }

        protected override void OnLoad(EventArgs e)
		 {
			base.OnLoad(e);
			cmbEnter.Focus();
		 }

		private void cmbEnter_Click(object sender, System.EventArgs e)
		 {
			DialogResult = DialogResult.OK;
		 }
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		 {
			this.label1 = new System.Windows.Forms.Label();
			this.cmbEnter = new System.Windows.Forms.Button();
			this.SuspendLayout();

			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("宋体", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
			this.label1.Location = new System.Drawing.Point(13, 21);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(354, 35);
			this.label1.TabIndex = 0;
			this.label1.Text = "交易完成后,按确定继续!";
			// 
			// cmbEnter
			// 
			this.cmbEnter.Font = new System.Drawing.Font("宋体", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
			this.cmbEnter.Location = new System.Drawing.Point(268, 59);
			this.cmbEnter.Name = "cmbEnter";
			this.cmbEnter.Size = new System.Drawing.Size(99, 38);
			this.cmbEnter.TabIndex = 1;
			this.cmbEnter.Text = "(&Y)确定";
			this.cmbEnter.UseVisualStyleBackColor = true;
			// 
			// w_maxpos_waiting
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(379, 109);
			
			this.Controls.Add(this.cmbEnter);
			this.Controls.Add(this.label1);
			this.Name = "w_maxpos_waiting";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "等待";
			this.ResumeLayout(false);

		}
	}
}
