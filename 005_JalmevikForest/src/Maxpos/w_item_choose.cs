/*
 * Shows rows in a grid inside a modal picker and hands the chosen row's "id" back to the caller
 * through the form's Tag, closing with DialogResult.OK. The caller sets is_sql, is_sql_where,
 * iSQLConn and iAutoRetreive before showing the form. OnLoad applies that SQL, may retrieve the
 * rows, then resizes the grid and form to fit. Enter or a double-click picks a row, Escape
 * cancels, and the 8 and 2 keys move up or down one row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
	public class w_item_choose : w_basic_pos, OpInterface
	{
		#region Instance variables
		private System.ComponentModel.IContainer components=null;
		public n_local_datawindow dw_1;
		public System.Windows.Forms.Label label1;
		public System.Windows.Forms.Label label2;
		//initialize 
		public SQLDbConnection iSQLConn=null;
		public string iAutoRetreive="NO";
		public string is_sql_where=string.Empty;
		public string as_data=string.Empty;
		public string is_sql=string.Empty;
		#endregion
		public w_item_choose()
		:base()
		{
			InitializeComponent();
			((Control)dw_1).KeyDown +=new System.Windows.Forms.KeyEventHandler(this.dw_1_KeyDown);
((Control)dw_1).DoubleClick += new System.EventHandler(this.dw_1_DoubleClick);
		}
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The SQL replaces the grid's select statement only when it is longer than 50
			// characters, so a shorter or empty is_sql keeps the grid's built-in query.
			if (is_sql.Length>50)
				{
					((Sybase.DataWindow.DataWindowControl)dw_1).Modify("DataWindow.Table.Select=\""+is_sql+"\"");
					dw_1.is_sql=is_sql;
				}
				// The match is case-sensitive, so rows are fetched here only for exactly "YES",
				// which is not the default "NO".
				switch (iAutoRetreive)
				 {
					case "YES":
						dw_1.RetrieveData(iSQLConn,is_sql_where);
					break;
				 }
			// The grid is 20 less than the data width, and the form matches the left margin on
			// both sides plus 5. For example, a width of 500 gives a grid of 480 and a form of
			// 9*2+480+5 = 503.
			int w_init=dw_1.GetDataWindowWidth();
			w_init=w_init-20;
			((Control)dw_1).Width =w_init;
			this.Width=((Control)dw_1).Location.X*2+w_init+5;
			((Control)dw_1).Focus();
		}

    public void dw_1_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch (e.KeyCode)
			 {
				case Keys.Enter:
					ue_Enter(null);
				break;
				case Keys.Escape:
					this.DialogResult=DialogResult.Cancel;
				break;
				case Keys.D8:
				case Keys.NumPad8:
          // Row numbers start at 1, so these checks stop at the first row and at RowCount.
          if (dw_1.il_CurrentRow>1) ((Sybase.DataWindow.DataWindowControl)dw_1).ScrollToRow(dw_1.il_CurrentRow-1);
            break;
        case Keys.D2:
        case Keys.NumPad2:
          if (dw_1.il_CurrentRow<((Sybase.DataWindow.DataWindowControl)dw_1).RowCount) ((Sybase.DataWindow.DataWindowControl)dw_1).ScrollToRow(dw_1.il_CurrentRow+1);
					break;
			 } 
		}

    public virtual void CreateRightMenu(object obj)
		{
		}

    public virtual void QuickFindRow(object obj)
		{
		}

    public virtual void DataWindowOnItemChanged(object obj)
		{
		}

    public virtual void SetBillidChoose()
		{
		}

    public virtual void SetNextControl(object obj)
		{
		}

    public virtual void ue_Enter(object obj)
		{
			string ls_type=string.Empty;
			string ls_value=string.Empty;
			 ls_type=((Sybase.DataWindow.DataWindowControl)dw_1).Describe("id.coltype");
			int ll_row=((Sybase.DataWindow.DataWindowControl)dw_1).CurrentRow;
			// With no current row, the method returns without setting Tag or closing, and the
			// dialog stays open.
			if (ll_row<1) return ;
			// The declared column type decides what goes in Tag: a string for char(n) columns,
			// otherwise a long.
			if (ls_type.ToLower().StartsWith("char("))
			{
				ls_value=((Sybase.DataWindow.DataWindowControl)dw_1).GetItemString(ll_row,"id");
				this.Tag=ls_value;
			}
			else
			 {
				// A numeric id is read as a double and truncated, so 12.0 becomes 12L.
				long ll_id=(long)((Sybase.DataWindow.DataWindowControl)dw_1).GetItemDouble(ll_row,"id");
				this.Tag=ll_id;
			 }
			 this.DialogResult=DialogResult.OK;
		}

		private void dw_1_DoubleClick(object sender,EventArgs e)
		{
		//按回车返回
		  ue_Enter(null);
    }
		public virtual void ue_HotKey(object obj)
		{
		}
		
    public virtual void ue_SetMenu(object objs)
		{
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
			System.ComponentModel.ComponentResourceManager resources=new System.ComponentModel.ComponentResourceManager(typeof(w_item_choose));
			this.dw_1=new n_local_datawindow();
			this.label1=new System.Windows.Forms.Label();
			this.label2=new System.Windows.Forms.Label();
			this.SuspendLayout();
			//
			//dw_1
			//
			((Sybase.DataWindow.DataWindowControl)dw_1).BorderStyle=Sybase.DataWindow.DataWindowBorderStyle.FixedSingle;
			((Sybase.DataWindow.DataWindowControl)dw_1).DataWindowObject="d_output_screen";
			((Sybase.DataWindow.DataWindowControl)dw_1).Icon=((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
			((Sybase.DataWindow.DataWindowControl)dw_1).LibraryList="tomlibrary.dll";
			dw_1.Location=new System.Drawing.Point(9,45);
			dw_1.Margin=new System.Windows.Forms.Padding(0);
			dw_1.Name="dw_1";
			dw_1.Size=new System.Drawing.Size(470, 235);
			dw_1.TabIndex=14;
			dw_1.Text="n_local_datawindow1";
			//
			//label1
			//
			this.label1.AutoSize=true;
			this.label1.Location=new System.Drawing.Point(22, 6);
			this.label1.Name="label1";
			this.label1.Size=new System.Drawing.Size(203,12);
			this.label1.TabIndex=15;
			this.label1.Text="8 --> 上移一行   2  -->下移一行  ";
			//
			//label2
			//
			this.label2.AutoSize=true;
			this.label2.Location=new System.Drawing.Point(22, 28);
			this.label2.Name="label2";
			this.label2.Size=new System.Drawing.Size(185,12);
			this.label2.TabIndex=16;
			this.label2.Text="Enter-->确定     Esc   -->取消";
			//
			//w_item_choose
			//
			this.AutoScaleDimensions=new System.Drawing.SizeF(6f, 12f);
			this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize=new System.Drawing.Size(488,289);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(dw_1);
			this.FormBorderStyle=System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.KeyPreview=true;
			this.MaximizeBox=false;
			this.Name="w_item_choose";
			this.ShowInTaskbar=false;
			this.StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text="项目选择";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
