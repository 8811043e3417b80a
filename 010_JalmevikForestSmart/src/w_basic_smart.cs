/*
 * Base window that shows the operator's code and name in a status bar and maximises itself on
 * load, unless snake.exe is present or the module name starts with "SmartPC".
 */
namespace Jalmevik.Forest.Smart
{
	using System;
	using System.Windows.Forms;
	using System.ComponentModel;

	public class w_basic_smart : SmartForm
	{
		public StatusBar Bar1;
		public bool IsGetPackageTimerRunning = false;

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
            this.Bar1 = new System.Windows.Forms.StatusBar();
            this.SuspendLayout();
            // 
            // Bar1
            // 
            this.Bar1.Location = new System.Drawing.Point(0, 249);
            this.Bar1.Name = "Bar1";
            this.Bar1.Size = new System.Drawing.Size(238, 20);
            // 
            // w_basic_smart
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(238, 269);
            this.Controls.Add(this.Bar1);
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "w_basic_smart";
            this.Text = "『示例软件』 000-00000000";
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components = null;

        public w_basic_smart()
		{
			InitializeComponent();
            // The status text is built once, in the constructor, so a later change of operator is
            // not shown.
            Bar1.Text = "操作员:[" + Program.op_code + "]" + Program.op_name + "  www.retail-soft.example";
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// File.Exists with a relative path checks the current working directory, not the
			// folder of the program file.
			if(!System.IO.File.Exists("snake.exe") && !Jalmevik.NoName.ModuleFileName.StartsWith("SmartPC"))
				this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
		}
	}
}
