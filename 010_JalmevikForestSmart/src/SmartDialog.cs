using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Base of the small dialogs (login, server, store, input boxes): rows of a title and a box,
	/// stacked from the top, then 确定/取消. 确定 closes with OK when ue_ok agrees.
	/// </summary>
	public class SmartDialog : SmartForm
	{
		public Button btnOK;
		public Button btnCancel;
		private int il_top = 12;

		public SmartDialog()
		{
			this.btnOK = new Button();
			this.btnCancel = new Button();
			this.btnOK.Size = new Size(72, 26);
			this.btnOK.Text = "确定";
			this.btnOK.Click += new EventHandler(this.btnOK_Click);
			this.btnCancel.Size = new Size(72, 26);
			this.btnCancel.Text = "取消";
			this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
			this.AutoScaleDimensions = new SizeF(96F, 96F);
			this.AutoScaleMode = AutoScaleMode.Dpi;
			this.ClientSize = new Size(238, 135);
			this.AcceptButton = this.btnOK;
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
		}

		/// <summary>
		/// A titled text box in the next row.
		/// </summary>
		protected TextBox AddTextBox(string title, string text)
		{
			Label label = new Label();
			label.Location = new Point(3, il_top + 3);
			label.Size = new Size(66, 20);
			label.Text = title;
			label.TextAlign = ContentAlignment.TopRight;
			TextBox box = new TextBox();
			box.Location = new Point(75, il_top);
			box.Size = new Size(150, 23);
			box.Text = text;
			box.TabIndex = this.Controls.Count;
			this.Controls.Add(label);
			this.Controls.Add(box);
			il_top += 35;
			return box;
		}

		/// <summary>
		/// A list the width of the dialog in the next rows; a double click is 确定.
		/// </summary>
		protected ListBox AddListBox(int height)
		{
			ListBox list = new ListBox();
			list.Location = new Point(6, il_top);
			list.Size = new Size(226, height);
			list.TabIndex = this.Controls.Count;
			list.DoubleClick += new EventHandler(this.btnOK_Click);
			this.Controls.Add(list);
			il_top += height + 6;
			return list;
		}

		protected override void OnLoad(EventArgs e)
		{
			this.btnOK.Location = new Point(40, il_top + 4);
			this.btnCancel.Location = new Point(125, il_top + 4);
			this.btnOK.TabIndex = this.Controls.Count;
			this.btnCancel.TabIndex = this.Controls.Count + 1;
			this.ClientSize = new Size(238, il_top + 40);
			base.OnLoad(e);
		}

		/// <summary>
		/// Checks the input and sets Tag; false keeps the dialog open.
		/// </summary>
		protected virtual bool ue_ok()
		{
			return true;
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			if (ue_ok())
				this.DialogResult = DialogResult.OK;
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.DialogResult = DialogResult.Cancel;
		}
	}
}
