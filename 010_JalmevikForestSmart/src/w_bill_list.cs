/*
 * Lists the stored bills of one BillType for the shop code in the options, with item count,
 * quantity and value for each. It supports select all, uploading the checked bills, and a context
 * menu. Load builds the columns and fills rows from datachange_fath joined to datachange_chi. Each
 * row's Tag holds the bill id, which the menu and upload handlers read. Choosing 修改 hands the
 * checked id back to the caller through this form's Tag with DialogResult.Retry.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// w_bill_list 的摘要说明。
	/// </summary>
	public class w_bill_list : SmartForm
	{
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button btnQmenu;
		private System.Windows.Forms.ContextMenu QMenu;
		/// <summary>
		/// Must be set before the form loads, because Load filters the query by it.
		/// </summary>
		public	 string BillType=string.Empty;
		/// <summary>
		/// Overwritten in Load from the Main/ShopCode option.
		/// </summary>
		public   string Organ=string.Empty;
		private  System.Windows.Forms.ListView listView1;
		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		public w_bill_list()
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
		}

		/// <summary>
		/// Puts the three buttons 5 px above the bottom edge and sizes the list to fill the rest.
		/// For example, with client height 267 and button height 24, the buttons sit at y=238 and
		/// the list is 231 high.
		/// </summary>
		public virtual void  SetFormStyle()
		{
			button1.Location=new Point(button1.Location.X,this.ClientSize.Height-5-button1.Height);
			button2.Location=new Point(button2.Location.X,this.ClientSize.Height-5-button1.Height);
			btnQmenu.Location=new Point(btnQmenu.Location.X,this.ClientSize.Height-5-button1.Height);
			listView1.Height=this.ClientSize.Height-12-button1.Height;
			listView1.Width=this.ClientSize.Width-15;
			listView1.Location=new Point(2,listView1.Location.Y);
		}

		private void w_bill_list_Load(object sender, System.EventArgs e)
		{
			// The menu items are built before the form is shown, so the context menu is ready on
			// first use.
			SetMenuItem();
			this.WindowState=FormWindowState.Maximized;
			SetFormStyle();
			Organ=Options.GetString("Main","ShopCode");
			listView1.View=View.Details;

			listView1.CheckBoxes = true;   

			ColumnHeader ch = new ColumnHeader();
			ch.Text = "序号";
			ch.Width = 40;
			ch.TextAlign = HorizontalAlignment.Right;
			listView1.Columns.Add(ch);
			ch = new ColumnHeader();
			ch.Text = "单号";
			ch.Width = 120;
			listView1.Columns.Add(ch);
			ch = new ColumnHeader();
			ch.Text = "备注";
			ch.Width = 80;
			ch.TextAlign = HorizontalAlignment.Right;
			listView1.Columns.Add(ch);
			ch = new ColumnHeader();
			ch.Text = "品项";
			ch.Width = 40;
			ch.TextAlign = HorizontalAlignment.Right;
			listView1.Columns.Add(ch);
			ch = new ColumnHeader();
			ch.Text = "数量";
			ch.Width = 40;
			ch.TextAlign = HorizontalAlignment.Right;
			listView1.Columns.Add(ch);
			ch = new ColumnHeader();
			ch.Text = "金额";
			ch.Width = 50;
			ch.TextAlign = HorizontalAlignment.Right;
			listView1.Columns.Add(ch);
			listView1.FullRowSelect = true;   
			ListViewItem item = null;

			// Value uses costprice for 验收 and 药品入库 bills and sale price otherwise. For example,
			// two lines of 2 and 3 units at price 5 give amount 5 and sum_price 25. The *1.00
			// makes SQLite return reals, which the (double) casts below expect.
			string sql=string.Format(@"select
   datachange_fath.id,
    datachange_fath.billid,
count(distinct datachange_chi.code) as num,
sum(datachange_chi.amount)*1.00 as amount,
sum(datachange_chi.amount * (case when datachange_fath.command='验收' or command='药品入库' then datachange_chi.costprice else datachange_chi.price end ))*1.00 as sum_price
from datachange_fath,datachange_chi
where datachange_fath.command='{0}' and datachange_fath.organ='{1}' and datachange_chi.id=datachange_fath.id
group by datachange_fath.id,datachange_fath.billid",(BillType??string.Empty).Replace("'","''"),(Organ??string.Empty).Replace("'","''"));
			IDataReader sheet = sqldata.GetTableReader(sql);
			int i=1;
			
			while(sheet.Read()){
				item = new ListViewItem();
				// The Tag keeps the bill id for the menu, edit and upload handlers.
				item.Tag=sheet.IsDBNull(0)?string.Empty:sheet.GetString(0);
				// The first column is a 1-based running row number, not stored data.
				item.Text=i.ToString();
				// Under the 单号 header this shows the record id, and the 备注 column gets billid.
				item.SubItems.Add(sheet.GetString(0));
				item.SubItems.Add(sheet.IsDBNull(1)?string.Empty:sheet.GetString(1));
				item.SubItems.Add(sheet.IsDBNull(2)?"0":sheet[2].ToString());
				item.SubItems.Add(sheet.IsDBNull(3)?"0":((double)sheet[3]).ToString());
				item.SubItems.Add(sheet.IsDBNull(4)?"0":((double)sheet[4]).ToString());
				listView1.Items.Add(item);
				i++;
			}
			sheet.Close();
		}

		public virtual void SetMenuItem()
		{
			string	items="票据详单,删除,修改";
			MenuItem ms=null; 
			foreach(string vs in items.Split(',')){
				ms = new MenuItem();
				ms.Text = vs;
				ms.Click +=new EventHandler(QMenuItem_Click);
				QMenu.MenuItems.Add(ms);
			}
		}

		#region "右键菜单条目定义"

		public virtual void QMenuItem_Click(object sender, System.EventArgs e)
		{
			
			MenuItem m1=sender as MenuItem;
			switch(m1.Text){
				case "票据详单":
				// Opens the first selected row. If nothing is selected, it falls back to the first
				// checked row. Only one bill is shown.
				for(int i=0;i<listView1.Items.Count;i++){
					if(listView1.Items[i].Selected==true){
						w_bill_datashow f=new w_bill_datashow();
						f.BillType=BillType;
						f.BillID=listView1.Items[i].Tag.ToString();
						f.ShowDialog();
						return;
					}
				}
				for(int i=0;i<listView1.Items.Count;i++){
					if(listView1.Items[i].Checked==true){
						w_bill_datashow f=new w_bill_datashow();
						f.BillType=BillType;
						f.BillID=listView1.Items[i].Tag.ToString();
						f.ShowDialog();
						return;
					}
				}
				break;
				case "修改":
				// Every checked row overwrites Tag, so with several checked the last one is handed
				// back.
				for(int i=0;i<listView1.Items.Count;i++){
					if(listView1.Items[i].Checked==true){
						this.Tag=listView1.Items[i].Tag.ToString();
						// Setting DialogResult closes this modal form and lets the caller read Tag
						// for the bill to edit.
						this.DialogResult=DialogResult.Retry;
					}
				}
				break;

			}
		}

		#endregion

		private void button1_Click(object sender, System.EventArgs e)
		{
			Button btn = sender as Button;
			bool f=false;
			// The button's own caption holds the toggle state. 全选 checks every row and flips the
			// caption to 全否, and the next click reverses both.
			if(btn.Text=="全选"){
				f=true;
				btn.Text="全否";
			}
			else {
				f=false;
				btn.Text="全选";
			}
			foreach(ListViewItem it in listView1.Items){
				it.Checked=f;
			}
		}

		/// <summary>
		/// Uploads the checked bills as the bill header's 上传数据 does (UpBillToServer); an
		/// uploaded bill leaves the list. The done message shows when none of them failed.
		/// </summary>
		private void button2_Click(object sender, System.EventArgs e)
		{
			bool lb_done = true;
			// Walks backwards so RemoveAt does not shift rows that have not been visited yet.
			for(int i=listView1.Items.Count-1;i>=0;i--){
				if(!listView1.Items[i].Checked) continue;
				if(UpBillToServer(ref Program.zg,listView1.Items[i].Tag.ToString(),BillType)) listView1.Items.RemoveAt(i);
				else lb_done = false;
			}
			if(lb_done) MsgBox("数据上传完毕!");
		}

		private void btnQmenu_Click(object sender, System.EventArgs e)
		{
			// Opens the menu at the button's top-left corner.
			QMenu.Show(btnQmenu,new Point(0,0));
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Standard designer disposal. The container is released only on an explicit dispose.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void   InitializeComponent()
		{
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.btnQmenu = new System.Windows.Forms.Button();
			this.QMenu = new System.Windows.Forms.ContextMenu();
			this.listView1 = new System.Windows.Forms.ListView();
			this.SuspendLayout();
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(35, 230);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(72, 24);
			this.button1.TabIndex = 1;
			this.button1.Text = "全选";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(118, 229);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(72, 24);
			this.button2.TabIndex = 2;
			this.button2.Text = "上传数据";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// btnQmenu
			// 
			this.btnQmenu.Location = new System.Drawing.Point(196, 229);
			this.btnQmenu.Name = "btnQmenu";
			this.btnQmenu.Size = new System.Drawing.Size(18, 24);
			this.btnQmenu.TabIndex = 3;
			this.btnQmenu.Text = "...";
			this.btnQmenu.Click += new System.EventHandler(this.btnQmenu_Click);
			// 
			// listView1
			// 
			this.listView1.Location = new System.Drawing.Point(3, 3);
			this.listView1.Name = "listView1";
			this.listView1.Size = new System.Drawing.Size(211, 220);
			this.listView1.TabIndex = 4;
			// 
			// w_bill_list
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.ClientSize = new System.Drawing.Size(247, 267);
			this.Controls.Add(this.listView1);
			this.Controls.Add(this.btnQmenu);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.button1);
			this.Name = "w_bill_list";
			this.Text = "票据列表";
			this.Load += new System.EventHandler(this.w_bill_list_Load);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
