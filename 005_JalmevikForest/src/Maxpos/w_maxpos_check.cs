/*
 * Builds a random stock-check sheet and returns the counted amounts. OnLoad binds dw_1 to a
 * DataWindow object from a library and fills it with up to ten random commodities from one SQL
 * query, leaving the user to type amounts. Save commits the pending edit and passes a list of code
 * and amount entries back through Tag with OK; Cancel returns Cancel. The caller must set sqlca
 * before the form loads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Sybase.DataWindow;
using g;
using Jalmevik;
using Jalmevik.Data;
using System.Runtime.Remoting;
using Jalmevik.Forest.Shared;

namespace Jalmevik.Forest.Maxpos
{
	public class w_maxpos_check : Form
	{
		public n_local_datawindow dw_1;
		private Panel panel1;
		private Button cmbExit;
		private Button cmbSave;
		public SQLDbConnection sqlca = null;
		public string is_condition = string.Empty;
		public string card_face = string.Empty;
		private IContainer components = null;
		
		public w_maxpos_check()
		{
			this.InitializeComponent();
			
			this.cmbExit.Click += new global::System.EventHandler(this.cmbExit_Click);
			this.cmbSave.Click += new global::System.EventHandler(this.cmbSave_Click);
		}
		
		protected override void OnLoad(EventArgs e)
		{
			string sql = string.Empty;string result = string.Empty;
			base.OnLoad(e);
			dw_1.LibraryList = "tomlibrary.dll";
			dw_1.DataWindowObject = "dw_bill_check_chi";
			dw_1.is_FirstColumn = "code";
			dw_1.is_LastColumn = "code";
			// Takes items of the two listed natures that were sold in the last 30 days, ten at
			// random per load. BARCODE prefers the most recently sold barcode that still exists in
			// comm_barcode, and otherwise falls back to the item's most recently modified barcode.
			// The constant columns fill the remaining import fields.
			sql = @"SELECT  
		0 as ND ,
		'' as CORPID,
		'' as ID ,
           commodity.CODE ,
           COMMODITY.NAME ,
           COMMODITY.SPEC ,
           COMMODITY.UNIT ,
           0 as AMOUNT ,
           commodity.COSTPRICE ,
           commodity.PRICE ,
           null as VALIDATE ,
           COMMODITY.NATURE ,
           0 as CONVERSION ,
           '' as REMARK ,
           ifnull((select salesitems.barcode from salesitems_bak salesitems where salesitems.code=commodity.code
			  		and exists(select 1 from comm_barcode where comm_barcode.code=salesitems.code and comm_barcode.barcode=salesitems.barcode) order by salesitems.selldate desc limit 1),
					  (select b1.barcode from comm_barcode b1 where b1.code=commodity.code order by moditime desc limit 1)) as BARCODE ,
           17 as TAX ,
           0 as cost_statu ,
			  0 as STOCK_AMOU,
			  0 as keepday,
				null as makedate,
		uuid() as kd,
		0 as TICK
        FROM COMMODITY
        where commodity.code in (select code from salesitems_bak where selldate>=date_add(now(),interval -30 day))
        		and commodity.nature in ('单品','散货')
      order by rand() LIMIT 10";
			result = this.sqlca.GetSQLResult(sql);
			// Only a result longer than five characters is imported; anything shorter leaves the
			// sheet empty.
			if (result.Length > 5)
			{
				dw_1.SetRedrawOff();
				dw_1.ImportString(result, FileSaveAsType.Text);
				dw_1.SetRedrawOn();
			}
		}
		
		private void cmbExit_Click(object sender, EventArgs e)
		{
			this.DialogResult = global::System.Windows.Forms.DialogResult.Cancel;
		}
		
		private void cmbSave_Click(object sender, EventArgs e)
		{
			string code = string.Empty;string barcode = string.Empty;
			double amount = 0;List<xdic> li = new List<xdic>();
			// AcceptText pushes the value still being edited into the buffer. If it fails, the
			// dialog stays open and nothing is returned.
			if (!dw_1.AcceptText())
				return;
			for (int i = 1; i <= dw_1.RowCount; i++)
			{
				code = dw_1.IsItemNull(i, "code") ? string.Empty : dw_1.GetItemString(i, "code");
				// A blank amount counts as 0, so an untouched row is still returned with amount 0.
				amount = dw_1.IsItemNull(i, "amount") ? 0 : dw_1.GetItemDouble(i, "amount");
				barcode = dw_1.IsItemNull(i, "barcode") ? string.Empty : dw_1.GetItemString(i, "barcode");
				// Rows without a code are left out of the list.
				if (code == string.Empty)
				{
					continue;
				}
				xdic nd = new xdic();
				nd["code"] = code;
				nd["amount"] = amount;
				li.Add(nd);
			}
			// The caller receives a List<xdic>; each entry holds the code as a string and the
			// amount as a double.
			this.Tag = li;
			this.DialogResult = global::System.Windows.Forms.DialogResult.OK;
		}
		
		protected override void Dispose(bool disposing)
		{
			
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new global::System.ComponentModel.ComponentResourceManager(typeof(w_maxpos_check));
			this.panel1 = new global::System.Windows.Forms.Panel();
			this.cmbExit = new global::System.Windows.Forms.Button();
			this.cmbSave = new global::System.Windows.Forms.Button();
			this.dw_1 = new Jalmevik.Forest.n_local_datawindow();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.cmbExit);
			this.panel1.Controls.Add(this.cmbSave);
			this.panel1.Location = new System.Drawing.Point(181, 291);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(200, 37);
			this.panel1.TabIndex = 1;
			// 
			// cmbExit
			// 
			this.cmbExit.Location = new System.Drawing.Point(98, 7);
			this.cmbExit.Name = "cmbExit";
			this.cmbExit.Size = new System.Drawing.Size(65, 23);
			this.cmbExit.TabIndex = 1;
			this.cmbExit.Text = "(&C)取消";
			this.cmbExit.UseVisualStyleBackColor = true;
			// 
			// cmbSave
			// 
			this.cmbSave.Location = new System.Drawing.Point(23, 7);
			this.cmbSave.Name = "cmbSave";
			this.cmbSave.Size = new System.Drawing.Size(60, 23);
			this.cmbSave.TabIndex = 0;
			this.cmbSave.Text = "(&S)保存";
			this.cmbSave.UseVisualStyleBackColor = true;
			// 
			// dw_1
			// 
			this.dw_1.DataWindowObject = "";
			this.dw_1.Icon = ((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
			this.dw_1.LibraryList = "";
			this.dw_1.Location = new System.Drawing.Point(2, 3);
			this.dw_1.Name = "dw_1";
			this.dw_1.ScrollBars = Sybase.DataWindow.DataWindowScrollBars.Both;
			this.dw_1.Size = new System.Drawing.Size(572, 282);
			this.dw_1.TabIndex = 0;
			this.dw_1.Text = "n_local_datawindow1";
			// 
			// w_maxpos_check
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(576, 330);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.dw_1);
			this.FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "w_maxpos_check";
			this.ShowInTaskbar = false;
			this.StartPosition = global::System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "商品随机抽盘";
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
