namespace Jalmevik.Forest.Maxpos
{
    partial class w_cashstore
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.Drawing.Font font22 = new System.Drawing.Font("宋体", 22F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            System.Drawing.Font font16 = new System.Drawing.Font("宋体", 16F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));

            this.panel1 = new System.Windows.Forms.Panel();
            this.txtName = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.txtCach = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.txtCardFace = new System.Windows.Forms.TextBox();
            this.txtStore = new System.Windows.Forms.TextBox();
            this.txtTotal = new System.Windows.Forms.TextBox();
            this.txtQuite = new System.Windows.Forms.TextBox();
            this.txtPaid = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.cmbEnter = new System.Windows.Forms.Button();
            this.cmbExit = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.txtName);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.txtCach);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.txtCardFace);
            this.panel1.Controls.Add(this.txtStore);
            this.panel1.Controls.Add(this.txtTotal);
            this.panel1.Controls.Add(this.txtQuite);
            this.panel1.Controls.Add(this.txtPaid);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label3);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.label1);
            this.panel1.ForeColor = System.Drawing.Color.White;
            this.panel1.Location = new System.Drawing.Point(26, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(356, 339);
            this.panel1.TabIndex = 1;
            // 
            // txtName
            // 
            this.txtName.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtName.Font = font22;
            this.txtName.ForeColor = System.Drawing.Color.White;
            this.txtName.Location = new System.Drawing.Point(147, 53);
            this.txtName.Name = "txtName";
            this.txtName.ReadOnly = true;
            this.txtName.Size = new System.Drawing.Size(194, 41);
            this.txtName.TabIndex = 13;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = font22;
            this.label7.ForeColor = System.Drawing.Color.White;
            this.label7.Location = new System.Drawing.Point(2, 62);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(148, 30);
            this.label7.TabIndex = 14;
            this.label7.Text = "持 卡 人:";
            // 
            // txtCach
            // 
            this.txtCach.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtCach.Font = font22;
            this.txtCach.ForeColor = System.Drawing.Color.White;
            this.txtCach.Location = new System.Drawing.Point(147, 193);
            this.txtCach.Name = "txtCach";
            this.txtCach.ReadOnly = true;
            this.txtCach.Size = new System.Drawing.Size(194, 41);
            this.txtCach.TabIndex = 11;
            this.txtCach.Text = "0.50";
            this.txtCach.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = font22;
            this.label6.ForeColor = System.Drawing.Color.White;
            this.label6.Location = new System.Drawing.Point(2, 204);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(148, 30);
            this.label6.TabIndex = 12;
            this.label6.Text = "应找金额:";
            // 
            // txtCardFace
            // 
            this.txtCardFace.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtCardFace.Font = font22;
            this.txtCardFace.ForeColor = System.Drawing.Color.White;
            this.txtCardFace.Location = new System.Drawing.Point(147, 7);
            this.txtCardFace.Name = "txtCardFace";
            this.txtCardFace.ReadOnly = true;
            this.txtCardFace.Size = new System.Drawing.Size(194, 41);
            this.txtCardFace.TabIndex = 6;
            // 
            // txtStore
            // 
            this.txtStore.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtStore.Font = font22;
            this.txtStore.ForeColor = System.Drawing.Color.Yellow;
            this.txtStore.Location = new System.Drawing.Point(147, 239);
            this.txtStore.Name = "txtStore";
            this.txtStore.Size = new System.Drawing.Size(194, 41);
            this.txtStore.TabIndex = 0;
            this.txtStore.Text = "0.50";
            this.txtStore.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // txtTotal
            // 
            this.txtTotal.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtTotal.Font = font22;
            this.txtTotal.ForeColor = System.Drawing.Color.White;
            this.txtTotal.Location = new System.Drawing.Point(147, 99);
            this.txtTotal.Name = "txtTotal";
            this.txtTotal.ReadOnly = true;
            this.txtTotal.Size = new System.Drawing.Size(194, 41);
            this.txtTotal.TabIndex = 2;
            this.txtTotal.Text = "99.50";
            this.txtTotal.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // txtQuite
            // 
            this.txtQuite.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtQuite.Font = font22;
            this.txtQuite.ForeColor = System.Drawing.Color.White;
            this.txtQuite.Location = new System.Drawing.Point(147, 286);
            this.txtQuite.Name = "txtQuite";
            this.txtQuite.ReadOnly = true;
            this.txtQuite.Size = new System.Drawing.Size(194, 41);
            this.txtQuite.TabIndex = 2;
            this.txtQuite.Text = "0.00";
            this.txtQuite.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // txtPaid
            // 
            this.txtPaid.BackColor = System.Drawing.SystemColors.WindowText;
            this.txtPaid.Font = font22;
            this.txtPaid.ForeColor = System.Drawing.Color.White;
            this.txtPaid.Location = new System.Drawing.Point(147, 146);
            this.txtPaid.Name = "txtPaid";
            this.txtPaid.ReadOnly = true;
            this.txtPaid.Size = new System.Drawing.Size(194, 41);
            this.txtPaid.TabIndex = 1;
            this.txtPaid.Text = "100.00";
            this.txtPaid.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Font = font22;
            this.label5.ForeColor = System.Drawing.Color.White;
            this.label5.Location = new System.Drawing.Point(2, 18);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(148, 30);
            this.label5.TabIndex = 10;
            this.label5.Text = "存入卡号:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Font = font22;
            this.label4.ForeColor = System.Drawing.Color.White;
            this.label4.Location = new System.Drawing.Point(62, 297);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(88, 30);
            this.label4.TabIndex = 8;
            this.label4.Text = "找钱:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = font22;
            this.label3.ForeColor = System.Drawing.Color.White;
            this.label3.Location = new System.Drawing.Point(2, 250);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(148, 30);
            this.label3.TabIndex = 6;
            this.label3.Text = "建议存零:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = font22;
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(2, 157);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(148, 30);
            this.label2.TabIndex = 5;
            this.label2.Text = "付款金额:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = font22;
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(2, 110);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(148, 30);
            this.label1.TabIndex = 3;
            this.label1.Text = "总计金额:";
            // 
            // cmbEnter
            // 
            this.cmbEnter.Font = font16;
            this.cmbEnter.ForeColor = System.Drawing.Color.Black;
            this.cmbEnter.Location = new System.Drawing.Point(89, 349);
            this.cmbEnter.Name = "cmbEnter";
            this.cmbEnter.Size = new System.Drawing.Size(113, 44);
            this.cmbEnter.TabIndex = 2;
            this.cmbEnter.Text = "(&Y)确定";
            this.cmbEnter.UseVisualStyleBackColor = true;
            // 
            // cmbExit
            // 
            this.cmbExit.Font = font16;
            this.cmbExit.ForeColor = System.Drawing.Color.Black;
            this.cmbExit.Location = new System.Drawing.Point(224, 349);
            this.cmbExit.Name = "cmbExit";
            this.cmbExit.Size = new System.Drawing.Size(119, 44);
            this.cmbExit.TabIndex = 2;
            this.cmbExit.Text = "(&C)取消";
            this.cmbExit.UseVisualStyleBackColor = true;
            // 
            // w_cashstore
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.WindowText;
            this.ClientSize = new System.Drawing.Size(421, 400);
            this.ControlBox = false;
            this.Controls.Add(this.cmbExit);
            this.Controls.Add(this.cmbEnter);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.KeyPreview = true;
            this.Name = "w_cashstore";
            this.Padding = new System.Windows.Forms.Padding(3);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "修改存零金额(按Q或两次ESC放弃存零),并确认.(按会员卡键修改存入卡号)";
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.TextBox txtCardFace;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button cmbEnter;
        private System.Windows.Forms.Button cmbExit;
        public System.Windows.Forms.TextBox txtQuite;
        public System.Windows.Forms.TextBox txtPaid;
        public System.Windows.Forms.TextBox txtStore;
        public System.Windows.Forms.TextBox txtTotal;
        public System.Windows.Forms.TextBox txtCach;
        private System.Windows.Forms.Label label6;
        public System.Windows.Forms.TextBox txtName;
        private System.Windows.Forms.Label label7;
    }
}
