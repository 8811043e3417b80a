/*
 * Shows a lookup window where the user scans or types a value and presses Enter to fill two data
 * windows with matching commodities. The text is escaped and passed through GetQuickSerach to
 * GetQuickQueryString, which runs a series of existence queries and returns an SQL fragment
 * starting with " and ". Both data windows then retrieve with that fragment. iSQLConn, and SYS for
 * some inputs, are dereferenced without checks, so the caller must assign them before the form
 * loads.
 */
using System;
using System.Drawing;
using System.Data;
using System.Windows.Forms;

namespace Jalmevik.Forest.Maxpos
{
	public class w_data_query : Form
	{
		#region Instance variables
		private System.Windows.Forms.SplitContainer splitContainer1;
		private System.Windows.Forms.SplitContainer splitContainer2;
		private System.Windows.Forms.TextBox txtInput;
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// dw_1 fills the top pane with d_data_query, and dw_2 sits above the input box with
		/// d_pop_info.
		/// </summary>
		public n_local_datawindow dw_1;
		public n_local_datawindow dw_2;
		//initialize 
		public SQLDbConnection iSQLConn=null;
		/// <summary>
		/// Read only for 13-character inputs starting with "2", where sys_hjtm and hjtm_fs decide
		/// how the code is read.
		/// </summary>
		public sys_profile SYS=null;
		private System.ComponentModel.IContainer components=null;
		#endregion
		public w_data_query()
		:base()
		{
			InitializeComponent();
			// KeyPreview is set true in InitializeComponent, so this handler sees Escape even
			// while txtInput has focus.
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(w_data_query_KeyDown);
		}
		//------------ Events -----------
		private void w_data_query_Load(object sender, System.EventArgs e)
		{
			// Only dw_2's SQL is reformatted, and only once, so iSQLConn must be set before Show.
			dw_2.is_sql=iSQLConn.FormatSQLSyntax(dw_2.is_sql);
			this.ActiveControl=txtInput;
			txtInput.Focus();
		}

		private void w_data_query_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (e.KeyValue==(int)Keys.Escape) Close();
		}
		private void txtInput_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
			if (e.KeyCode!=Keys.Enter) return;
			// Quotes and backslashes are doubled so the text can sit inside the quoted SQL
			// literals built later, e.g. O'Neil becomes O''Neil.
			string ls_input=txtInput.Text.Replace("\\","\\\\").Replace("'","''");
			// The window name is empty, so the default case always searches commodities.
			string ls_where=GetQuickSerach(iSQLConn,"",ls_input);
			// An empty fragment comes back only for empty input; a failed search still retrieves,
			// using " and 1<>1", which empties both windows.
			if (ls_where!=string.Empty) {
				dw_1.RetrieveData(iSQLConn,ls_where);
				dw_2.RetrieveData(iSQLConn,ls_where);
			}
			txtInput.Text=string.Empty;
		}

		public string GetQuickSerach(SQLDbConnection sqlconn,string window_name,string QuickSearch)
			{
				// The placeholder is turned back into a semicolon before any lookup.
				QuickSearch=QuickSearch.Replace("xxxxxxxx",";");
				switch (window_name)
				{
					case "w_datum_batch_client":
						return GetQuickQueryString(sqlconn,"batch_client",QuickSearch);
					case "w_datum_provider":
						return GetQuickQueryString(sqlconn,"provider",QuickSearch);
					default:
						return GetQuickQueryString(sqlconn,"commodity",QuickSearch);
				}
			}

		/// <summary>
		/// Tries lookups in a fixed order, and the first one that finds a row decides the fragment.
		/// The order is exact code, exact barcode, scale barcode, short PLU, uncode, provider code,
		/// barcode prefix, code prefix, barcode substring, spell and name. Every commodity fragment
		/// refers to commodity columns, so the data windows' SQL must include that table.
		/// </summary>
		public string GetQuickQueryString(SQLDbConnection sqlconn,string as_item,string as_data)
			{
				string ls_sql=string.Empty;
				IDataReader iReader=null;
				bool lb_rtn=false;
				string as_findstring=string.Empty;
				string plu_string=string.Empty;
				if (as_data==string.Empty) return as_findstring;
				switch (as_item)
					{
						case "commodity":
							string[] ls_split=new string[]{"<splitstring>"};
							// An optional corp id may come before "<splitstring>", e.g.
							// "C01<splitstring>123" gives corpid C01 and code 123. Parts after the
							// second are ignored, and a blank first part adds no corp filter.
							string[] ls_values=as_data.Split(ls_split,StringSplitOptions.None);
							string ls_corpid=string.Empty;
							if (ls_values.Length>1)
							{
								if(ls_values[0].Trim()!=string.Empty)
								  ls_corpid=" and corpid='"+ls_values[0]+"' ";
								as_data=ls_values[1];
							}
							ls_sql=string.Format("select code from commodity where code='{0}' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							// Only whether a row exists matters, and the reader is closed before
							// the next lookup.
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and commodity.code='{0}' {1} "
										,as_data,ls_corpid);

							//商品条码优先,
							ls_sql=string.Format("select code from comm_barcode where barcode='{0}' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and exists(select 1 from comm_barcode \r\n\t\t\t\t\twhere comm_barcode.barcode='{0}' {1} and comm_barcode.code=commodity.code) "
										,as_data,ls_corpid);

							//海鲜条码

							if ((as_data.Length==13)&&(as_data.StartsWith("2")))
								if (SYS.sys_hjtm=="YES")
									{
									// This branch queries through iSQLConn, not sqlconn, and adds
									// no corp filter.
									if (SYS.hjtm_fs=="商品编号")
										{
											// For "2123456789012" this takes "123456" and matches
											// codes with any one leading character followed by it.
											plu_string=as_data.Substring(1,6);
											if (iSQLConn.Exists(string.Format("select 1 from commodity where code like '_{0}%'",plu_string)))
											{
												return string.Format(" and commodity.code like '_{0}%' ",plu_string);
											}
										}
											else if (SYS.hjtm_fs=="PLU")
										{
											// For "2123456789012" this takes "23456". Because plu
											// is compared unquoted, && runs Exists only for
											// numeric text.
											plu_string=as_data.Substring(2,5);
											ls_sql=string.Format("select code from sh_tld where plu={0}",plu_string);
											if (base_function.IsNumber(plu_string) && iSQLConn.Exists(ls_sql))
											{
												ls_sql=" and commodity.code in ("+ls_sql+") ";
												return ls_sql;
											}
										}
									}


							// Numeric inputs of up to five characters are tried as PLU numbers,
							// e.g. "42" matches sh_tld rows with plu=42.
							if (as_data.Length<=5)
								if (base_function.IsNumber(as_data))
									{
										ls_sql=string.Format("select code from sh_tld where plu={0}",as_data);
										if (iSQLConn.Exists(ls_sql))
										{
											ls_sql=" and commodity.code in ("+ls_sql+") ";
											return ls_sql;
										}
									}
		
							//产地查询输入
							ls_sql=string.Format("select code from comm_uncode where uncode='{0}' {1}",as_data,ls_corpid);
							// The uncode lookup runs only when that table exists, and otherwise
							// the search falls through.
							if(sqlconn.ExistsTable("comm_uncode"))
							{
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and exists(select 1 from comm_uncode \r\n\t\t\t\t\twhere comm_uncode.uncode='{0}' {1} and comm_uncode.code=commodity.code) "
										,as_data,ls_corpid);
							}

							//供应商编码查询
							ls_sql=string.Format("select code from provider where code='{0}' {1}",as_data,ls_corpid);
							// A matching provider code selects every commodity that has a
							// provider_price row for that provider.
							if(sqlconn.ExistsTable("provider"))
							{
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and exists(select 1 from provider_price \r\n\t\t\t\t\t\twhere provider_price.provider='{0}' {1} and provider_price.code=commodity.code) "
										,as_data,ls_corpid);
							}
							//商品条码优先,
							ls_sql=string.Format("select code from comm_barcode where barcode like '{0}%' {1}",as_data,ls_corpid);
							// From here the matches loosen, moving to prefix matches and then
							// substring matches.
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and exists(select 1 from comm_barcode \r\n\t\t\t\t\twhere comm_barcode.barcode like '{0}%' {1} and comm_barcode.code=commodity.code) "
										,as_data,ls_corpid);
							//商品编码优先
							ls_sql=string.Format("select code from commodity where code like '{0}%' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and commodity.code like'{0}%' {1}"
										,as_data,ls_corpid);

							//商品条码相同
							ls_sql=string.Format("select code from comm_barcode where barcode like '%{0}%' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and exists(select 1 from comm_barcode \r\n\t\t\t\t\twhere comm_barcode.barcode like '%{0}%' {1} and comm_barcode.code=commodity.code) "
										,as_data,ls_corpid);
							//商品拼音模糊查询
							ls_sql=string.Format("select code from commodity where spell like '%{0}%' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and commodity.spell like '%{0}%' {1} "
										,as_data,ls_corpid);
							//商品名称模糊查询
							ls_sql=string.Format("select code from commodity where name like '%{0}%' {1}",as_data,ls_corpid);
							iReader=sqlconn.GetReader(ls_sql);
							lb_rtn=iReader.Read();
							iReader.Close();
							if (lb_rtn)
									return 
										string.Format(" and commodity.name like '%{0}%' {1} "
										,as_data,ls_corpid);
							// Leaving the switch returns " and 1<>1".
							break; //商品End ;
						// Both non-commodity cases filter nothing, and txtInput_KeyDown never
						// selects them.
						case "provider": 
							return " and 1=1";
						//end case provider;
						case "batch_client":
								return " and 1=1";
							// end case batch_client;
					}
				// This always-false condition makes retrieval return no rows when nothing matched.
				return " and 1<>1";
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
	/// <summary>
	/// Builds a horizontal split with dw_1 on top and a nested split below, holding dw_2 over the
	/// label and input box. It also sets KeyPreview and wires the Load and txtInput KeyDown
	/// handlers.
	/// </summary>
	private void InitializeComponent()
	{ 
		System.ComponentModel.ComponentResourceManager resources=new System.ComponentModel.ComponentResourceManager(typeof(w_data_query));
		this.splitContainer1=new System.Windows.Forms.SplitContainer();
		this.splitContainer2=new System.Windows.Forms.SplitContainer();
		this.label1=new System.Windows.Forms.Label();
		this.txtInput=new System.Windows.Forms.TextBox();
		this.dw_1=new Jalmevik.Forest.n_local_datawindow();
		this.dw_2=new Jalmevik.Forest.n_local_datawindow();
		this.splitContainer1.Panel1.SuspendLayout();
		this.splitContainer1.Panel2.SuspendLayout();
		this.splitContainer1.SuspendLayout();
		this.splitContainer2.Panel1.SuspendLayout();
		this.splitContainer2.Panel2.SuspendLayout();
		this.splitContainer2.SuspendLayout();
		this.SuspendLayout();
		// 
		// splitContainer1
		// 
		this.splitContainer1.Dock=System.Windows.Forms.DockStyle.Fill;
		this.splitContainer1.Location=new System.Drawing.Point(0,0);
		this.splitContainer1.Name="splitContainer1";
		this.splitContainer1.Orientation=System.Windows.Forms.Orientation.Horizontal;
        // 
        // splitContainer1.Panel1
        // 
		this.splitContainer1.Panel1.Controls.Add(this.dw_1);
        // 
        // splitContainer1.Panel2
        // 
		this.splitContainer1.Panel2.Controls.Add(this.splitContainer2);
		this.splitContainer1.Size=new System.Drawing.Size(653,384);
		this.splitContainer1.SplitterDistance=189;
		this.splitContainer1.TabIndex=0;
		// 
		// splitContainer2
		// 
		this.splitContainer2.Dock=System.Windows.Forms.DockStyle.Fill;
		this.splitContainer2.Location=new System.Drawing.Point(0,0);
		this.splitContainer2.Name="splitContainer2";
		this.splitContainer2.Orientation=System.Windows.Forms.Orientation.Horizontal;
        // 
        // splitContainer2.Panel1
        // 
		this.splitContainer2.Panel1.Controls.Add(this.dw_2);
        // 
        // splitContainer2.Panel2
        // 
		this.splitContainer2.Panel2.Controls.Add(this.label1);
		this.splitContainer2.Panel2.Controls.Add(this.txtInput);
		this.splitContainer2.Size=new System.Drawing.Size(653,191);
		this.splitContainer2.SplitterDistance=162;
		this.splitContainer2.TabIndex=0;
		// 
		// label1
		// 
		this.label1.AutoSize=true;
		this.label1.Font=new System.Drawing.Font("宋体",12,System.Drawing.FontStyle.Regular,System.Drawing.GraphicsUnit.Point,((byte)(134)));
		this.label1.Location=new System.Drawing.Point(3,4);
		this.label1.Name="label1";
		this.label1.Size=new System.Drawing.Size(96,16);
		this.label1.TabIndex=1;
		this.label1.Text="扫描或输入:";
		// 
		// txtInput
		// 
		this.txtInput.Location=new System.Drawing.Point(104,2);
		this.txtInput.Name="txtInput";
		this.txtInput.Size=new System.Drawing.Size(357,21);
		this.txtInput.TabIndex=0;
		this.txtInput.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtInput_KeyDown);
		// 
		// dw_1
		// 
		this.dw_1.DataWindowObject="d_data_query";
		this.dw_1.Dock=System.Windows.Forms.DockStyle.Fill;
		this.dw_1.Icon=((System.Drawing.Icon)(resources.GetObject("dw_1.Icon")));
		this.dw_1.LibraryList="tomlibrary.dll";
		this.dw_1.Location=new System.Drawing.Point(0,0);
		this.dw_1.Name="dw_1";
		this.dw_1.Size=new System.Drawing.Size(653,189);
		this.dw_1.TabIndex=0;
		this.dw_1.Text="n_local_datawindow1";
		// 
		// dw_2
		// 
		this.dw_2.DataWindowObject="d_pop_info";
		this.dw_2.Dock=System.Windows.Forms.DockStyle.Fill;
		this.dw_2.Icon=((System.Drawing.Icon)(resources.GetObject("dw_2.Icon")));
		this.dw_2.LibraryList="tomlibrary.dll";
		this.dw_2.Location=new System.Drawing.Point(0,0);
		this.dw_2.Name="dw_2";
		this.dw_2.Size=new System.Drawing.Size(653,162);
		this.dw_2.TabIndex=0;
		this.dw_2.Text="n_local_datawindow1";
		// 
		// w_data_query
		// 
		this.AutoScaleDimensions=new System.Drawing.SizeF(6f,12f);
		this.AutoScaleMode=System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize=new System.Drawing.Size(653,384);
		this.Controls.Add(this.splitContainer1);
		this.KeyPreview=true;
		this.Name="w_data_query";
		this.ShowInTaskbar=false;
		this.StartPosition=System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text="w_data_query";
		this.Load += new System.EventHandler(this.w_data_query_Load);
		this.splitContainer1.Panel1.ResumeLayout(false);
		this.splitContainer1.Panel2.ResumeLayout(false);
		this.splitContainer1.ResumeLayout(false);
		this.splitContainer2.Panel1.ResumeLayout(false);
		this.splitContainer2.Panel2.ResumeLayout(false);
		this.splitContainer2.Panel2.PerformLayout();
		this.splitContainer2.ResumeLayout(false);
		this.ResumeLayout(false);
	}
	}
}
