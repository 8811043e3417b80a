/*
 * Main menu window. It lays out up to 18 function buttons from configuration and opens the
 * matching modal bill form for the pressed button's text. Load starts a background thread and then
 * shows the login dialog. That thread creates or extends the local tables, then every three
 * minutes syncs server time, settings and data. The thread and the 更新 button share
 * IsDownloadTimerRunning so they do not download at the same time. Closing the window aborts the
 * thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Data;
using Jalmevik.Data;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// w_smart_main 
	/// </summary>
	public partial class w_smart_main : w_basic_smart
	{
		//底部菜单操作按钮
		Button[] buttons;
		/// <summary>
		/// Default button captions, used when the SmartFunction option is empty. Also the list of
		/// functions whose RemoveItem and FontConfig settings are fetched from the server.
		/// </summary>
		public	string FunList="盘点,验收,订货,批发,配送,查询,退货,抄表,价签,销售,建档申请,商品调价";
		/// <summary>
		/// Plain flag set by both the UI thread and the background loop to keep downloads from
		/// overlapping.
		/// </summary>
		public bool IsDownloadTimerRunning=false;
		
		/// <summary>
		/// Background sync thread started in Load and aborted on closing.
		/// </summary>
		public Thread thread=null;
		public Thread thConnection = null;


		public w_smart_main()
		{
			InitializeComponent();
		}
		private void w_smart_main_Load(object sender, System.EventArgs e)
		{
			// The comparison ignores case, so any module name beginning with smartpc keeps the
			// normal window size.
			if(!Jalmevik.NoName.ModuleFileName.ToLower().StartsWith ("smartpc"))
			  WindowState=FormWindowState.Maximized;
			this.Hide();
			CreateSmartControl();
			this.Visible=false;
			LoadSystemConfig();
			// Started before login, so table creation and syncing run while the login dialog is
			// open. IsBackground keeps it from holding the process open.
			thread = new Thread (new ThreadStart (GetUpdateWrapper));
			thread.IsBackground=true;
			thread.Start();
			LoginForm lg= new LoginForm();
			DialogResult dr=lg.ShowDialog();
			if (dr!=DialogResult.OK)
			{
				// On a modal form this closes the menu, ending the session.
				this.DialogResult=DialogResult.Cancel;
				return;
			}
			// ShowDialog shows the window once Load returns: showing it here, while it is being
			// shown, nests the whole session in Load and blocks the next Hide under Mono.
			this.Bar1.Text="操作员:["+Program.op_code+"]"+Program.op_name+"  www.shopsoft.example";
		}

		public void CreateSmartControl(){
			// Three columns: each button is a third of the width minus 8. At width 248 that gives
			// 74, so button 4 (row 1, column 1) sits at (83, 44).
			int width=this.ClientSize.Width/3-8;
			string	qcmd=Options.GetString("Main","SmartFunction");
			if(qcmd==string.Empty)
				qcmd = FunList;
			string[] props = qcmd.Split(',');
			buttons = new  Button[18];
			for(int i=0;i<buttons.Length;i++){
				buttons[i]=new  Button();
				buttons[i].Location=new Point(6+i%3*(width+3),4+i/3*40);
				buttons[i].Name="cmb"+i;
				buttons[i].Size=new Size(width,38);
				buttons[i].TabIndex=0;
				// Configured entries beyond the button count are ignored. Missing ones leave blank
				// buttons, which match no case when clicked.
				buttons[i].Text= i>=props.Length?string.Empty:props[i];
				buttons[i].Click +=new System.EventHandler(button_click);
				this.Controls.Add(buttons[i]);
			}
			// The last three slots are fixed and replace any configured captions at indexes 15 to
			// 17.
			buttons[15].Text="更新";
			buttons[16].Text="设置";
			buttons[17].Text="关于";

		}
		/// <summary>
		/// Dispatches on the button's caption. Each bill form gets the caption as its Tag, so one
		/// class such as w_bill_check can serve several functions. The menu is hidden while the
		/// modal form runs and shown again after the switch. 关于 and blank buttons only re-show it.
		/// </summary>
		private void button_click(object sender,System.EventArgs e){
			Button btn = sender as Button;
			w_basic_smart f=null;
			switch (btn.Text){
						case "销售":
							Hide();
							f=new w_bill_sale();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "查询":
							Hide();
							f=new QueryForm();
							f.Tag="查询";
							f.ShowDialog();
							break;
						case "存货统计":
							Hide();
							f= new w_repo_stock();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "在线查询":
							Hide();
							f=new w_repo_online();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "药品入库":
							Hide();
							f=new w_bill_medicine_ys();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "预收货":
						case "验收":
							Hide();
							f=new w_bill_accept();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "退货":
							Hide();
							f=new w_bill_reced();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "批发":
							Hide();
							f=new w_bill_batchsale();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "配送":
							Hide();
							f=new w_bill_move();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "在线补货":
						case "在线要货":
						case "订货":
							Hide();
							f=new w_bill_fath();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "库存修正":
						case "抄表":
						case "价签":
						case "盘点":
						case "商品调价":
							Hide();
							f=new w_bill_check();
							f.Tag=btn.Text;
							f.ShowDialog();
							break;
						case "订单":
							Hide();
							f=new w_bill_order();
							f.Tag=btn.Text;
							f.ShowDialog();
				break;
			case "更新":
				// Refuses to start while the background loop is downloading, using the same flag
				// that loop checks.
				if(IsDownloadTimerRunning){
					MsgBox("后台进程正更新资料!");
					return;
				}
				IsDownloadTimerRunning=true;
				Hide();
				w_datadown wn = new w_datadown();
				wn.ShowDialog();
				Show();
				IsDownloadTimerRunning=false;

				// A failure message appears only when Errmsg is set. A non-OK result without an
				// error message shows nothing.
				if(wn.Errmsg!=string.Empty||wn.DialogResult!=DialogResult.OK){
					if(wn.Errmsg!=string.Empty)
						MsgBox("更新失败:"+wn.Errmsg);
				}else{
					MsgBox("数据更新成功");
				}
				break;
						case "设置":
				Hide();
				OptionsForm f1 = new OptionsForm();
				f1.ShowDialog();
				Show();
				break;
			}
			Show();
		}

		/// <summary>
		/// Copies server settings into Program.sysmsg and the Main options section. For each
		/// function in FunList it fetches RemoveItem and FontConfig. An empty reply leaves the
		/// local value as it was. Options are saved once at the end.
		/// </summary>
		public void uf_GetSystemConfig(ref HttpConnection zg1){
			Program.sysmsg.accept_check=zg1.GetServiceProperty("CtrlAccept");
			Program.sysmsg.ShowCostprice=zg1.GetServiceProperty("ShowCostprice");
			Program.Options.SetString("Main","ShowCostprice",Program.sysmsg.ShowCostprice);
			Program.Options.SetString("Main","CtrlAccept",Program.sysmsg.accept_check);
			Program.Options.SetString("Main","ChooseType",zg1.GetServiceProperty("ChooseType"));
			Program.Options.SetString("Main","SmartShared",zg1.GetServiceProperty("SmartShared"));
			Program.Options.SetString("Main","ControlProviderPrice",zg1.GetServiceProperty("ControlProviderPrice"));
			string	ServerItems=FunList;
			string rt=string.Empty;
			foreach(string v1 in ServerItems.Split(',')){
				if(v1==string.Empty)continue;
				rt = zg1.ServerProFileString("","RemoveItem",v1,"");
				if(rt!=string.Empty) Program.Options.SetString("RemoveItem",v1,rt);
				rt = zg1.ServerProFileString("","FontConfig",v1,"");
				if(rt!=string.Empty) Program.Options.SetString("FontConfig",v1,rt);
			}
			Program.Options.Save();
		}

		/// <summary>
		/// Background thread body. It opens the sqldata handle if needed and creates missing tables
		/// in sqlca and sqldata. It adds columns that older databases lack. Then it loops forever:
		/// connect, set the local clock from the server, refresh settings and run uf_updown unless
		/// a download is already running. Every exception is swallowed, so a failed pass just waits
		/// for the next one.
		/// </summary>
		public void GetUpdateWrapper(){

			string sql=string.Empty;
			if(Program.sqldata==null){
				Program.sqldata = new SQLDbCon();
				sqldata.DBFile=Program.DataFile;
				sqldata.Open();
			}
			sql="CREATE TABLE SELLINFO(CODE VARCHAR(30) NULL,AMOUNT NUMERIC(12,4) DEFAULT 0 NULL);\r\nCREATE INDEX SELLINFO_CODE ON SELLINFO(CODE);";
			if(!sqlca.ExistsObject("SELLINFO")) sqlca.Execute(sql);
			
			sql = @"CREATE TABLE SH_TLD 
(
    PLU      int           NOT NULL,
    CODE     varchar(16)   NOT NULL,
    zh       int           DEFAULT 0 NULL,
    pz       int           DEFAULT 0 NULL,
    cfwb     int           DEFAULT 0 NULL,
    taxno    int           DEFAULT 0 NULL,
    bzq      int           DEFAULT 0 NULL,
    tjq      int           DEFAULT 0 NULL,
    gdzl     numeric(12,4) DEFAULT 0 NULL,
    jjfs     int           DEFAULT 0 NOT NULL,
    gjbz     int           DEFAULT 0 NOT NULL,
    dzbz     int           DEFAULT 0 NOT NULL
);
CREATE INDEX SH_TLD_PLU ON SH_TLD(PLU);
CREATE INDEX SH_TLD_CODE ON SH_TLD(CODE);";
			if(!sqlca.ExistsObject("SH_TLD")) sqlca.Execute(sql);
			sql = @"CREATE TABLE DATACHANGE_FATH
(
	ID TEXT PRIMARY KEY,
	COMMAND varchar(30) null,
	BILLID varchar(30) null,
	ORGAN varchar(30) null,
	DEPART varchar(30) null,
	EXPORT varchar(30) null,
	IMPORT varchar(30) null,
	CLIENT varchar(30) null,
	PARM varchar(30) null,
    REMARK VARCHAR(50) NULL,
	OPERATOR  varchar(30) null,
	RECDATE DATETIME NULL
);
CREATE INDEX DATACHANGE_FATH_ID ON DATACHANGE_FATH(ID);
CREATE INDEX DATACHANGE_FATH_COMMAND ON DATACHANGE_FATH(COMMAND);
CREATE INDEX DATACHANGE_FATH_ORGAN ON DATACHANGE_FATH(ORGAN);
CREATE INDEX DATACHANGE_FATH_BILLID ON DATACHANGE_FATH(BILLID);";
			if(!sqldata.ExistsObject("DATACHANGE_FATH","table") )  sqldata.Execute(sql);
			// The rename also renames the indexes, for example DATACHANGE_FATH_ID to
			// DATACHANGE_FATH_BAK_ID, so the backup table's index names do not clash.
			sql = sql.Replace("DATACHANGE_FATH","DATACHANGE_FATH_BAK");
			if(!sqldata.ExistsObject("DATACHANGE_FATH_BAK","table") )  sqldata.Execute(sql);
			sql="CREATE TABLE DATACHANGE_CHI\r\n" +
				"(\r\n" +
				"\tND INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,\r\n" +
				"\tID TEXT,\r\n" +
				"\tCODE NTEXT NULL,\r\n" +
				"\tBARCODE VARCHAR(30) NULL,\r\n" +
				"\tUNCODE VARCHAR(30) NULL,\r\n" +
				"\tAMOUNT NUMERIC(12,4) NULL,\r\n" +
				"\tCOSTPRICE NUMERIC(12,4) NULL,\r\n" +
				"\tPRICE NUMERIC(12,4) NULL,\r\n" +
				"    MAKEDATE DATETIME NULL,\r\n"+
				"\tEXPIREDATE DATETIME NULL,\r\n" +
				"\tMODITIME DATETIME NULL,\r\n" +
				"\tACCEPTID VARCHAR(30) NULL,\r\n" +
				"    REMARK VARCHAR(50) NULL\t\r\n" +
				");\r\n"+
				"CREATE INDEX DATACHANGE_CHI_ID ON DATACHANGE_CHI(ID);\r\n" +
				"CREATE INDEX DATACHANGE_CHI_CODE ON DATACHANGE_CHI(CODE);\r\n" +
				"CREATE INDEX DATACHANGE_CHI_BARCODE ON DATACHANGE_CHI(BARCODE);\r\n" +
				"CREATE INDEX DATACHANGE_CHI_ND ON DATACHANGE_CHI(ND);";
			if(!sqldata.ExistsObject("DATACHANGE_CHI","table")) {
				sqldata.Execute(sql);
			}
			sql = sql.Replace("DATACHANGE_CHI","DATACHANGE_CHI_BAK");
			if(!sqldata.ExistsObject("DATACHANGE_CHI_BAK","table")) {
				sqldata.Execute(sql);
			}
			// Schema upgrades for existing files. Each column is added only when absent, so
			// repeated runs are harmless.
			if(!sqlca.TBColumnExists("COMMODITY","CONVERSION")) sqlca.Execute("alter table COMMODITY ADD CONVERSION decimal(12,4) NULL");
			if(!sqlca.TBColumnExists("pf_batch_client","manager")) sqlca.Execute("alter table pf_batch_client ADD manager varchar(20) NULL");
			if(!sqldata.TBColumnExists("datachange_fath","remark")) sqldata.Execute("alter table datachange_fath ADD REMARK VARCHAR(50) NULL");
			if(!sqldata.TBColumnExists("datachange_fath_bak","remark")) sqldata.Execute("alter table datachange_fath_bak ADD REMARK VARCHAR(50) NULL");
			if(!sqldata.TBColumnExists("datachange_chi","remark")) sqldata.Execute("alter table datachange_chi ADD REMARK VARCHAR(50) NULL");
			if(!sqldata.TBColumnExists("datachange_chi_bak","remark")) sqldata.Execute("alter table datachange_chi_bak ADD REMARK VARCHAR(50) NULL");
			if(!sqldata.TBColumnExists("datachange_chi","makedate")) sqldata.Execute("alter table datachange_chi ADD MAKEDATE DATETIME NULL");
			if(!sqldata.TBColumnExists("datachange_chi_bak","makedate")) sqldata.Execute("alter table datachange_chi_bak ADD MAKEDATE DATETIME NULL");

			// A separate connection to the same server and port as Program.zg, for use by this
			// thread alone.
			HttpConnection zgm = new HttpConnection();
			zgm.ServerName=Program.zg.ServerName;
			zgm.ServerPort=Program.zg.ServerPort;
			zgm.IsBackground=true;

			while(true){
				try{
					if(zgm.Connect()){
						string vDateTime=zgm.GetDateTimeFromServer();
						vDateTime=vDateTime.Replace("\r\n","").Replace("\n","");
						// The clock is set only when the server returns a parsable date and time
						// once line breaks are removed.
						if(vDateTime!=string.Empty&&base_function.IsDateTime(vDateTime)) base_function.SetDateTime(vDateTime);
                        uf_GetSystemConfig(ref zgm);
                       

                        if (!IsDownloadTimerRunning)
                        {
                            IsDownloadTimerRunning = true;
                            try
                            {
                                uf_updown(ref zgm);
                            }
                            catch
                            {
                            }
                            // Cleared after uf_updown even when it throws, because the catch above
                            // swallows the error.
                            IsDownloadTimerRunning = false;
                        }
					}
				}catch{

				}
				// 180000 ms, so one pass every three minutes.
				Thread.Sleep(180000);
			}
             
		}
		private void ConnectWrapper(){
			while(true){
				try{
					// Creates the shared online connection only when FunList names an online
					// function, copying Host and Port from Program.zg. Rechecked every 60 seconds.
					if(FunList.IndexOf("在线查询")>=0||FunList.IndexOf("在线补货")>=0||FunList.IndexOf("在线要货")>=0){
						if(Program.onlineConn==null){
							Program.onlineConn=new HttpConnection();
							Program.onlineConn.Host=Program.zg.Host;
							Program.onlineConn.Port=Program.zg.Port;
						}
					}
				}catch{
				}
				Thread.Sleep(60000);
			}
		}

		public void LoadSystemConfig(){
			// Defaults used until the server sends values: acceptance control off, cost price
			// shown.
			Program.sysmsg.accept_check=Program.Options.GetString("Main","CtrlAccept","NO");
			Program.sysmsg.ShowCostprice=Program.Options.GetString("Main","ShowCostprice","YES");
		}




		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// The base handler runs first. The threads are then aborted with errors ignored, and
			// the references cleared so the Closed handler skips them.
			base.OnClosing (e);
			try{
				if (thread!=null)
				{
					thread.Abort();
					thread=null;
				}
			}catch{
			}
			try{
				if (thConnection!=null)
				{
					thConnection.Abort();
					thConnection=null;
				}
			}catch{
			}

		}

		private void w_smart_main_Closed(object sender, System.EventArgs e)
		{

			try{
				if (thConnection!=null) thConnection.Abort();
			}catch{
			}
			try{
				if (thread!=null) thread.Abort();
			}catch{
			}
		}
		private void w_smart_main_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e)
		{
			int i=0;
			// Keys 1 to 9 press buttons 0 to 8. For example, '3' gives index 2. Other keys,
			// including 0, do nothing.
			if(e.KeyChar>='1'&&e.KeyChar<='9'){
				i = e.KeyChar-'1';
				Button b1 = buttons[i];
				button_click(b1,null);
			}
		}

        public bool uf_updown_backup(ref HttpConnection zg1)
        {
            bool rt = false;
            // Uses the same flag as the background loop and the 更新 button to avoid running beside
            // them.
            if (IsDownloadTimerRunning) { Errmsg = "其它进程正在更新!"; return false; }
            IsDownloadTimerRunning = true;
            try
            {
            string filter = string.Empty;
            string organ = Program.Options.GetString("Main", "ShopCode");//当前单位
            // Server time is taken at the start and stored as the new last-update mark afterwards.
            // If it cannot be parsed, local time is used.
            string nowdate = zg1.GetSQLResult("select nowdate()").Replace("\r\n", "").Replace("\n", "");//同步服务器时间
            //上次更新文件位置
            string Fname = Jalmevik.NoName.ApplicationPath + "\\temp\\smarttemp.tmp";
            string errmsg = string.Empty;
            if (!base_function.IsDateTime(nowdate)) nowdate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Last update time for this shop, falling back to 2000-01-01 when unset or invalid, so
            // the first run asks for everything.
            filter = Program.Options.GetString("DataConfig", organ, "2000-01-01");
            if (File.Exists(Fname)) File.Delete(Fname);

            if (!base_function.IsDateTime(filter)) filter = "2000-01-01";


            // Downloads the changes since filter as an SQL script into Fname.
            zg1.GetSmartDataChange(organ, filter, Fname);

            try
            {
                // When the change script is larger than this size, the shop's whole database file
                // is fetched instead. It replaces the local sqlca file between Close and Open, and
                // the filter moves to that file's modification time.
                if (base_function.GetFileLength(Fname) > 6000000000000)
                {
                    string tmpdbf = Fname + "bxc";
                    File.Delete(tmpdbf);
                    nowdate = Program.zg.GetServerFileInfo("data", organ + ".sdb", "moditime");
                    if (Program.zg.GetFile("data", organ + ".sdb", tmpdbf))
                    {
                        //此文件正在使用
                        try
                        {
                            Program.sqlca.Close();
                        }
                        catch { }
                        File.Delete(Program.sqlca.DBFile);
                        File.Move(tmpdbf, Program.sqlca.DBFile);
                        Program.sqlca.Open();
                        filter = nowdate;
                        Program.Options.SetString("DataConfig", organ, nowdate);
                        File.Delete(Fname);
                    }

                }
                // Applies the downloaded script to the local database.
                Program.sqlca.ExecuteSQLFile(Fname);
                File.Delete(Fname);
                Program.Options.SetString("DataConfig", organ, nowdate);//设置最后一次更新时间
                Program.Options.Save();
            }
            catch (Exception ex)
            {
                Errmsg = ex.Message;
                rt = false;
            }
            }
            finally
            {
                // Always clears the flag, even after an error, so later downloads are not blocked.
                IsDownloadTimerRunning = false;
            }
            return rt;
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
        private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// w_smart_main
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(248, 283);
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "w_smart_main";
			this.Text = "『示例软件』 000-00000000";
			this.Closed += new System.EventHandler(this.w_smart_main_Closed);
			this.Load += new System.EventHandler(this.w_smart_main_Load);
			this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.w_smart_main_KeyPress);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
