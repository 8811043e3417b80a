/*
 * A small modal dialog that counts down seconds and then cancels itself. OnLoad shows the first
 * value and starts a one-second timer. Each tick rewrites the label from txtInfo by replacing
 * {second}, until the count drops below zero. Set li_step and txtInfo before showing the form,
 * because OnLoad reads them.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace Jalmevik.Forest.Tiger.base_component {
	public class w_basic_waiting : System.Windows.Forms.Form {
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		public System.Windows.Forms.Label st_info;
		
		/// <summary>
		/// Seconds left. It is decremented after each displayed value.
		/// </summary>
		public int li_loop = 30;
		public int li_step = 30;
		public string txtInfo = "正在进行支付操作......({second}秒后自动取消)";
		private System.ComponentModel.IContainer components = null;

		public w_basic_waiting() {
			InitializeComponent();
		}

		protected override void OnLoad(System.EventArgs e) {
			base.OnLoad(e);
			this.st_info.Text = this.txtInfo.Replace("{second}",this.li_step.ToString().Replace("30秒",this.li_step.ToString() + "秒"));
			this.li_step--;
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(TimerHandler);
			this.timer.Enabled = true;
		}
		
		private void TimerHandler(object sender,System.EventArgs e){
			// With li_step at 30, OnLoad shows 30. Ticks then show 29 down to 0, and the next
			// tick, about 31 seconds after load, cancels.
			if(this.li_step >= 0){
				this.st_info.Text = this.txtInfo.Replace("{second}",this.li_step.ToString().Replace("30秒",this.li_step.ToString() + "秒"));
				this.li_step -- ;
			}else{
				this.timer.Stop();
				// Setting DialogResult closes a form shown with ShowDialog, which then returns
				// Cancel.
				this.DialogResult = DialogResult.Cancel;
			}
		}
		
		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			if(disposing) {
				// Stops the timer first so that no tick fires against a disposed label.
				this.timer.Stop();
				this.timer.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.st_info = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// st_info
			// 
			this.st_info.Font = new System.Drawing.Font("宋体", 15F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(134)));
			this.st_info.Location = new System.Drawing.Point(17, 38);
			this.st_info.Name = "st_info";
			this.st_info.Size = new System.Drawing.Size(414, 33);
			this.st_info.TabIndex = 0;
			this.st_info.Text = "正在进行支付操作......(30秒后自动取消)";
			// 
			// w_basic_waiting
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(452, 95);
			this.ControlBox = false;
			this.Controls.Add(this.st_info);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "w_basic_waiting";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "正在进行支付操作(按 ESC 可取消操作)";
			this.ResumeLayout(false);
		}
	}
}
