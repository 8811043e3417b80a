/*
 * Progress dialog that runs uf_updown on a background thread and reports the outcome through
 * DialogResult. The load handler starts the thread and a 250 ms timer. The thread sets lb_return
 * and then IsCompleted. The timer, on the UI thread, sees IsCompleted and sets OK or Abort, which
 * closes the form when it is shown modally. Closing aborts the worker if it is still referenced.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Jalmevik.Forest.Smart
{
	public class w_datadown : SmartForm
	{
		public Label st_info;
		public ProgressBar progressBar1;
		private System.ComponentModel.IContainer components = null;
		public bool IsCompleted = false;
		public string NowDate = "";
		public Thread thread = null;
		public string DownloadType = string.Empty;

		private bool lb_return = false;
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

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

		#region Windows Form Designer generated code


        private void InitializeComponent()
        {
            this.st_info = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.SuspendLayout();
            // 
            // st_info
            // 
            this.st_info.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular);
            this.st_info.ForeColor = System.Drawing.Color.White;
            this.st_info.Location = new System.Drawing.Point(3, 54);
            this.st_info.Name = "st_info";
            this.st_info.Size = new System.Drawing.Size(222, 18);
            this.st_info.Text = "正在数据下载······";
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.progressBar1.Location = new System.Drawing.Point(0, 74);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(238, 20);
            // 
            // w_datadown
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(238, 94);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.st_info);
            this.ForeColor = System.Drawing.Color.Black;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "w_datadown";
            this.Text = "数据下载";
            this.Closed += new System.EventHandler(this.w_datadown_Closed);
            this.Load += new System.EventHandler(this.w_datadown_Load);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.w_datadown_Closing);
            this.ResumeLayout(false);
        }
		#endregion


		public w_datadown()
		{
			InitializeComponent();
			this.KeyPreview = false;
		}

		private void w_datadown_Load(object sender, EventArgs e)
		{
            thread = new Thread(new ThreadStart(this.DownloadData));
            // Marked as a background thread, so it does not keep the process alive after the UI
            // exits.
            thread.IsBackground = true;
			this.thread.Start();

			this.timer.Interval = 250;
			this.timer.Tick+=new EventHandler(this.TimerHandler);
			this.timer.Enabled = true;
		}

		public void DownloadData()
		{
			this.IsCompleted = false;
			try
			{
                Errmsg = string.Empty;
				this.lb_return = this.uf_updown(ref Program.zg);
			}
			catch (Exception exce)
			{
                // An exception is stored with its stack trace in Errmsg and counts as failure.
                this.Errmsg = exce.Message + "\r\n" + exce.StackTrace;
				this.lb_return = false;
			}
			// IsCompleted is set after lb_return, so the timer always reads the final result.
			this.IsCompleted = true;
		}
		
		private void TimerHandler(object sender,EventArgs e)
		{
			// Setting DialogResult closes a modal form; the dot animation still updates on this
			// last tick.
			if (this.IsCompleted)
			{
				if (this.lb_return)
					this.DialogResult = DialogResult.OK;
				else
					this.DialogResult = DialogResult.Abort;
			}
			// The text cycles from no dots up to six, then starts again: seven ticks, 1.75 s per
			// cycle.
			if (this.st_info.Text == "正在数据下载······")
				this.st_info.Text = "正在数据下载";
			else
				this.st_info.Text += "·";
		}

		private void w_datadown_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// Both Closing and Closed abort the thread; it is set to null so the second call
				// skips, and any exception from Abort is swallowed.
				if(thread!=null) thread.Abort();
				thread = null;
			}
			catch{}
		}

		private void w_datadown_Closed(object sender, System.EventArgs e)
		{
			try
			{
				if(thread!=null) thread.Abort();
				thread = null;
			}
			catch{}
		}
	}
}
