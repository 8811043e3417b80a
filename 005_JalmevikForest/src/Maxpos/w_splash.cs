/*
 * A splash dialog that prepares a point-of-sale terminal before login and closes itself when the
 * work is done. On load it starts a worker thread, DownloadData. The worker waits for the local
 * database and upgrades its schema. It then resolves the server host and port and the terminal's
 * corp and organ identity, and creates any missing tables. A second, background thread purges old
 * sales, unpacks print styles, syncs the clock and applies data changed since the last download. A
 * 250 ms timer animates the label and watches IsCompleted to close the dialog with OK, while every
 * failure path sets Cancel.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using Jalmevik;
using Jalmevik.Data;
using Jalmevik.FWS;

namespace Jalmevik.Forest.Maxpos
{
	public class w_splash : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar1;
		public System.Windows.Forms.Label st_info;
		public bool IsCompleted = false;
		public string Errmsg = string.Empty;
		public SQLDbConnection sqlca = null;
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Takes the shared Program.sqlca before the worker starts, because the worker reads
		/// this.sqlca. The timer runs on the UI thread and is the only place that turns IsCompleted
		/// into DialogResult.OK.
		/// </summary>
		private void w_splash_Load(object sender, System.EventArgs e)
		{
			this.sqlca = Program.sqlca;

			Thread dwThread = new Thread(new ThreadStart(DownloadData));
			dwThread.Start();

			//定时刷新
			timer.Interval = 250;
			timer.Tick += new EventHandler(TimerHandler);
			timer.Enabled = true;
		}

		/// <summary>
		/// Keeps only paths that resolve under the base folder. The trailing separator stops a
		/// sibling such as "app2" from matching the root "app". For example, an entry "..\x.dll"
		/// resolves outside the root and returns false. An empty base folder means the current
		/// directory.
		/// </summary>
		private static bool IsInsideFolder(string baseDir, string entryName)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string full = Path.GetFullPath(Path.Combine(root, entryName));
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Doubles backslashes and single quotes so the value can sit inside a quoted SQL literal,
		/// for example a'b becomes a''b. Null is returned unchanged.
		/// </summary>
		private static string SqlText(string value)
		{
			return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
		}

		/// <summary>
		/// Runs on the worker thread started in w_splash_Load. Every early return sets DialogResult
		/// to Cancel, and only a full pass reaches IsCompleted = true.
		/// </summary>
		public void DownloadData()
		{
			// Gives the local database service a 3-second head start before the first open
			// attempt.
			Thread.Sleep(3000);

			HttpConnection zg1 = null;
			string ls_sql=string.Empty, ls_ServerHost;
			string ls_nowdate,ls_lastdate,ls_Corpid = string.Empty,ls_organ;
			ExData_Function ex_Func;

			string ls_MAC = base_function.GetMac(base_function.GetLocalIPAddress());
			string ls_posid = base_function.GetLocalComputerName();

			int li_num = 0;
			bool lb_download = false;
            string ls_ServerPort;

			#region "检查数据库服务是否启动成功"
			// Each failed open sleeps 2 s and counts one. The 31st failure (li_num > 30) gives up,
			// after roughly 62 s of retries.
			while (true)
			{
				try
				{
					Program.sqlca.Open();
				}
				catch
				{
					Thread.Sleep(2000);
					li_num++;
					if (li_num > 30)
					{
						MessageBox.Show(this, "无法启动数据库服务，请检查配置！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
						this.DialogResult = DialogResult.Cancel;
						return;
					}
					continue;
				}
				break;
			}
			#endregion
			// Rejects computer names longer than 10 characters, except the 12-character
			// "workstation1". The name is used as posid in the SQL lookups below.
			if (ls_posid.Length > 10&&ls_posid!="workstation1")
			{
				MessageBox.Show(this, "计算机名太长!");
				this.DialogResult = DialogResult.Cancel;
				return;
			}

			#region "升级主数据库 sql"
			List<string> table_name_list = new List<string>();
			table_name_list.Add("sell_waste_day");
			table_name_list.Add("sell_waste_bak");
			table_name_list.Add("account_integral");
			table_name_list.Add("account_integral_bak");

			table_name_list.Add("pop_info");
			table_name_list.Add("d_datadel");
            ExData_Function.UpgradeDatabase(Program.sqlca, table_name_list);
			#endregion

			//pos机编号		
			ls_sql= string.Format("select corpid,serverid from poslist where mac='{0}'",SqlText(ls_MAC));
			ls_organ = string.Empty;
			ls_lastdate = string.Empty;
			ls_nowdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			IDataReader myreader = null;
			ls_ServerHost = string.Empty;
			ls_ServerPort = string.Empty;

            // The per-terminal settings table wins over the options file. The host is the first
            // non-empty ServerName or SERVER_NAME value, and the port is the largest ServerPort
            // value.
            if (sqlca.ExistsObject("posetup","U"))
            {
                ls_sql = string.Format("select value from posetup where posid='{0}' and (item='ServerName' or item='SERVER_NAME') and ifnull(value,'')<>'' limit 1", SqlText(ls_posid));
                ls_ServerHost = sqlca.GetString(ls_sql);
                ls_sql = string.Format("select max(value) from posetup where posid='{0}' and item='ServerPort'", SqlText(ls_posid));
                ls_ServerPort = sqlca.GetString(ls_sql);
            }

			// The fallback reads option "Server" first and then "ServerHost". A host found
			// anywhere is written back to option "Server" below.
			if (ls_ServerHost==string.Empty)
				ls_ServerHost = Program.Options.GetString("ServerConfig", "Server", Program.Options.GetString("ServerConfig", "ServerHost", ""));
			if (ls_ServerHost==string.Empty)
			{
				MessageBox.Show(this, "未正确配置服务器信息,程序不能运行1!");
				this.DialogResult = DialogResult.Cancel;
				return;
			}
			if (ls_ServerHost == string.Empty)
			{
				ls_ServerHost = Program.Options.GetString("ServerConfig", "Server");
			}
			else
			{
				Program.Options.SetString("ServerConfig", "Server", ls_ServerHost);
				Program.Options.Save();
			}
            // A port read from the database is remapped from 7096 to 7296 and saved. Otherwise the
            // port comes from option "Port" or, failing that, "ServerPort". It must be numeric to
            // continue.
            if (ls_ServerPort==string.Empty)
            {
                ls_ServerPort = Program.Options.GetString("ServerConfig", "Port", Program.Options.GetString("ServerConfig", "ServerPort"));
			}
			else
			{
                if (ls_ServerPort=="7096") ls_ServerPort = "7296";
                Program.Options.SetString("ServerConfig", "Port", ls_ServerPort);
				Program.Options.Save();
			}
            if (!base_function.IsNumber(ls_ServerPort) || ls_ServerPort == string.Empty)
			{
				MessageBox.Show(this, "系统配置错误!");
				this.DialogResult = DialogResult.Cancel;
				return;
			}

			ex_Func = new ExData_Function("MAXPOS");

			//连接方式
			try 
			{
				//上传数据(由于本地没有商品信息的原因:不要作上传)
                ex_Func.CorpID = ls_Corpid;

				// A missing or empty commodity table forces a full download: the start date is set
				// to 2000-01-01 and the server connection is made right away.
				if (!sqlca.ExistsObject("commodity","table")) 
				{
					ls_lastdate="2000-01-01";
					lb_download = true;
				}
				else
				{
					if (!sqlca.Exists("select 1 from commodity"))
					{						
						ls_lastdate="2000-01-01";
						lb_download = true;
					}
				}
				//更新
				if (sqlca.ExistsTable("poslist"))
				{
					ls_sql = string.Format("select corpid,serverid from poslist where posid='{0}'", SqlText(ls_posid));
					myreader = sqlca.GetTableReader(ls_sql);
					if (myreader.Read()) 
					{
						ls_Corpid = myreader.IsDBNull(0)?string.Empty:myreader.GetString(0);
						ls_organ = myreader.IsDBNull(1)?string.Empty:myreader.GetString(1);
						Program.Options.SetString("Main", "Corpid", ls_Corpid);
						Program.Options.SetString("Main", "Organ", ls_organ);
						Program.Options.Save();
					}
					else
					{
						ls_lastdate="2000-01-01";
						lb_download = true;
					}
					myreader.Close();
				}

				// On a full download, corp and organ are taken from the server profile, replacing
				// any local values. zg1 stays open and is reused by the backup thread.
				if (lb_download) 
				{
					if (zg1 == null) zg1 = new HttpConnection();
					zg1.ConnectionType = "HTTP";
					zg1.ServerName = ls_ServerHost;
                    zg1.ServerPort = ls_ServerPort;
					zg1.IsBackground = true;
					zg1.Database = "puma";

					if (!zg1.Connect())
					{
						MessageBox.Show(this, zg1.ErrorMessage, "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
						this.DialogResult = DialogResult.Cancel;
						return;
					}

					ls_Corpid = zg1.ServerProFileString("", "Main", "CorpID", "");
					ls_organ = zg1.ServerProFileString("", "Main", "Organ", "");
				}

                #region 早期数据库的升级处理(1.模块升级上下载数据用)
                // Creates each MAXPOS table that does not exist yet. It then runs each upgrade
                // CreateSQL for which sqlca.Exists on the table name returns false.
                List <string> oldTables = ex_Func.DBTableList("MAXPOS");
                foreach (string oldTable in oldTables)
                {
                    if (!sqlca.ExistsObject(oldTable, "table"))
					{
                        ls_sql = ex_Func.TBCreateSQL(oldTable);
						sqlca.Execute(ls_sql);
					}
				}

                List<DbTable> lst_table_sql = ex_Func.DBUpgradeSQL();
                foreach (DbTable sqltable in lst_table_sql)
                {
                    if (!sqlca.Exists(sqltable.name)) sqlca.Execute(sqltable.CreateSQL);
                }
				#endregion

				// Corp and organ are required before any data is exchanged, because both key the
				// server queries in the backup thread.
				if (ls_Corpid==string.Empty||ls_organ==string.Empty) 
				{
					MessageBox.Show(this, "系统配置有误!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
					this.DialogResult = DialogResult.Cancel;
					return;
				}

                #region "备份数据"
                // The thread opens its own connection, copied from Program.sqlca's settings, so it
                // never shares the worker's connection. Any exception is logged through
                // save_exception and swallowed, so it never cancels the splash.
                Thread bakdata_thread = new Thread(delegate()
                {
                    SQLDbConnection backupsqlca = new SQLDbConnection();
                    backupsqlca.DBMS = "MariaDB";
                    backupsqlca.ConnectionType = "OLEDB";
                    backupsqlca.ServerIP = Program.sqlca.ServerIP;
                    backupsqlca.Database = Program.sqlca.Database;
                    backupsqlca.ServerName = Program.sqlca.ServerName;
                    backupsqlca.Logid = Program.sqlca.Logid;
                    backupsqlca.LogPass = Program.sqlca.LogPass;
                    try
                    {
                        backupsqlca.Open();

                        #region "清除老数据"
                        //清除老ID销售数据
                        ls_sql = "select max(id) from sales";
                        // Deletes sales and sales_bak rows only when both conditions hold. Their
                        // id is more than 1000 below the current maximum, and they were sold
                        // before the first day of the month three months back. For example, with
                        // max id 5000, only ids below 4000 qualify.
                        int li_sales_id = backupsqlca.GetInt32(ls_sql);
                        if (li_sales_id > 0)
                        {
                            ls_sql = string.Format("delete from sales where sales.id<{0} - 1000 and sales.selldate<date_format(date_add(date_format(now(),'%Y-%m-%d'),interval - 3 month),'%Y-%m-01');\r\ndelete from sales_bak where sales_bak.id<{0} - 1000 and sales_bak.selldate<date_format(date_add(date_format(now(),'%Y-%m-%d'),interval - 3 month),'%Y-%m-01');", li_sales_id);
                            backupsqlca.Execute(ls_sql);
                        }
                        #endregion

                        // When no full download was forced, the server connection is first made
                        // here.
                        if (zg1 == null)
                        {
                            zg1 = new HttpConnection();
                            zg1.ConnectionType = "HTTP";
                            zg1.ServerName = ls_ServerHost;
                            zg1.ServerPort = ls_ServerPort;
                            zg1.IsBackground = true;
                            zg1.Database = "puma";
                            if (!zg1.Connect()) throw new Jalmevik.WarningException(zg1.ErrorMessage);
                        }
                        if (!zg1.IsConnected) throw new Jalmevik.WarningException("服务器连接失败!");  
                        // If the server supplies the PrnStyle package and PrnStyle.dll is present,
                        // the file is opened as a zip archive in the system default encoding. Its
                        // in-folder entries are extracted over the application folder.
                        if (zg1.GetPackageFolder("PrnStyle"))
                        {
                            if (File.Exists(NoName.ApplicationPath + @"\" + "PrnStyle.dll"))
                            {
                                Ionic.Zip.ZipFile z = new Ionic.Zip.ZipFile(NoName.ApplicationPath + @"\" + "PrnStyle.dll", System.Text.Encoding.Default);
                                foreach (Ionic.Zip.ZipEntry entry in z)
                                {
                                    if (!IsInsideFolder(NoName.ApplicationPath, entry.FileName)) continue;
                                    entry.Extract(NoName.ApplicationPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                                }
                                z.Dispose();
                            }
                        }

                        // Server time, with newlines stripped, becomes the end of the download
                        // window and also sets the local clock.
                        ls_nowdate = zg1.GetSQLResult("select date_format(now(),'%Y-%m-%d %H:%i:%s')");
                        ls_nowdate = ls_nowdate.Replace("\r\n", "").Replace("\n", "");
                        if (ls_nowdate != string.Empty && base_function.IsDateTime(ls_nowdate)) base_function.SetDateTime(ls_nowdate);
                        // Without a forced full download, the window starts at this terminal's
                        // lastdate on the server. An empty result means the server has no such
                        // terminal, and an unparsable value falls back to 2000-01-01.
                        if (ls_lastdate == string.Empty)
                        {
                            //只取下载日期
                            ls_sql = string.Format("select ifnull(lastdate,'2000-01-01') from poslist where corpid='{0}' and serverid='{1}' and posid='{2}'", SqlText(ls_Corpid), SqlText(ls_organ), SqlText(ls_posid));
                            ls_lastdate = zg1.GetSQLResult(ls_sql);
                            ls_lastdate = ls_lastdate.Replace("\r\n", "").Replace("\n", "");

                            if (ls_lastdate == string.Empty) throw new Jalmevik.WarningException("无效的收银机号!");
                            if (!base_function.IsDateTime(ls_lastdate)) ls_lastdate = "2000-01-01";
                        }
                        ls_sql = ex_Func.DownloadDataSQL(zg1, ls_Corpid, ls_organ, ls_posid, "%", ls_lastdate, ls_nowdate);

                        // The generated SQL is written to temp\DataSQL.sql before it runs,
                        // replacing any earlier copy.
                        if (!Directory.Exists("temp")) Directory.CreateDirectory("temp");
                        string ls_filepath = NoName.ApplicationPath + "\\temp\\DataSQL.sql";
                        if (File.Exists(ls_filepath)) File.Delete(ls_filepath);
                        base_function.ue_WriteFile(ls_filepath, ls_sql);

                        if (ls_sql!=string.Empty) backupsqlca.ExecuteTransaction(ls_sql);

                        // Deletions recorded since lastdate are applied after the download, in
                        // their own transaction, and only when there are any.
                        StringBuilder sb_datadel=ExData_Function.d_datadel(backupsqlca,ls_lastdate); 
                        if (sb_datadel.Length >0) backupsqlca.ExecuteTransaction(sb_datadel.ToString());

                        // Moving the server's lastdate to the server time read above makes the
                        // next run download only later changes.
                        ls_sql = string.Format("update poslist set lastdate='{2}' where corpid='{0}' and posid='{1}';",SqlText(ls_Corpid),SqlText(ls_posid),SqlText(ls_nowdate));
                        if (!zg1.ExecuteSQLTransaction(ls_sql)) throw new Exception(zg1.ErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        global::g.xerr.save_exception(ex);
                    }
                    finally
                    {
                        try
                        {
                            // Both connections are closed even after a failure. Errors while
                            // closing are ignored.
                            zg1.Close();
                            backupsqlca.Close();
                        }
                        catch { }
                    }
                });
                // As a background thread it does not keep the process alive after the main form
                // exits.
                bakdata_thread.IsBackground = true;
                bakdata_thread.Start();

				//如果是第一次登陆就等备份数据完后在执行
                if (lb_download)
                {
                    bakdata_thread.Join();
                }
                #endregion

				// Trimmed values are published to Program for the rest of the application, then
				// checked again for emptiness.
				Program.CorpID = ls_Corpid.Trim();
				Program.Organ = ls_organ.Trim();
				if (Program.CorpID == string.Empty || Program.Organ == string.Empty) 
				{
					MessageBox.Show(this, "未正确配置的收银机信息,不允许登录2!", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
					this.DialogResult = DialogResult.Cancel;
					return;
				}
			}
			catch(Exception e)
			{
				// This runs on the download thread: the label, the message and the close go to the form's own thread.
				this.Invoke((MethodInvoker)delegate
				{
					st_info.Text = e.Message;
					MessageBox.Show(this, e.Message);
					this.DialogResult = DialogResult.Cancel;
				});
				return;
			}
			finally 
			{			
			}
            // This is reached only when no step returned or threw. The timer sees the flag within
            // 250 ms and closes the dialog with OK.
            IsCompleted = true;
		}
		public void CreateBackupTable()
		{
			List<string> tables = new List<string>();
			tables.Add("SALES");
			tables.Add("SALES_BAK");
			tables.Add("SALESITEMS");
			tables.Add("SALESITEMS_BAK");
			tables.Add("SALESTENDER");
			tables.Add("SALESTENDER_BAK");
			tables.Add("ACCOUNT_CARD_BAK");
			
			tables.Add("ACCOUNT_INTEGRAL_BAK");
			tables.Add("SELL_WASTE_DAY");
			tables.Add("SELL_WASTE_BAK");
		}
		/// <summary>
		/// Removes rows sold more than 60 days before today from five backup tables in a single
		/// transaction, comparing against a yyyy-MM-dd string. A failure is ignored and the
		/// connection is still closed.
		/// </summary>
		public void ClearBackupData()
		{			
			SQLDbConnection backupsqlca = new SQLDbConnection();
			backupsqlca.Open();
			string sqlstr=string.Empty;
			sqlstr+=string.Format("delete from sales_bak where selldate<'{0}';\r\ndelete from salesitems_bak where selldate<'{0}';\r\ndelete from salestender_bak where selldate<'{0}';\r\ndelete from sell_waste_day where selldate<'{0}';\r\ndelete from sell_waste_bak where selldate<'{0}';",DateTime.Today.AddDays(-60D).ToString("yyyy-MM-dd"));
			try
			{
				backupsqlca.ExecuteTransaction(sqlstr);
			}
			catch
			{
			}
			backupsqlca.Close();
		}
        
        /// <summary>
        /// The label starts with six dots, so the first tick clears them. Each later tick adds one
        /// dot, cycling through seven states every 1.75 s.
        /// </summary>
        private void TimerHandler(Object sender, System.EventArgs e)
        {
            //退出的条件是界面已初始化及时间已设置
            if (IsCompleted)
            {
                this.timer.Stop();
                this.DialogResult = DialogResult.OK;
            }
            if (st_info.Text == "系统正在下载数据，请稍候······") st_info.Text = "系统正在下载数据，请稍候";
            else st_info.Text += "·";
        }

		#region "界面自动生成的部分"
		public w_splash()
		{
			InitializeComponent();
		}
		
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
		    if( disposing )
		    {
		        if (components != null) 
		        {
		            components.Dispose();
		        }
		        // The timer is created in a field initializer rather than added to components, so
		        // it has to be disposed here.
		        this.timer.Dispose();
		    }
		    base.Dispose( disposing );
		}

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.st_info = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.progressBar1.Location = new System.Drawing.Point(0, 122);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(316, 16);
            this.progressBar1.TabIndex = 0;
            this.progressBar1.Visible = false;
            // 
            // st_info
            // 
            this.st_info.Font = new System.Drawing.Font("宋体", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.st_info.ForeColor = System.Drawing.SystemColors.ButtonHighlight;
            this.st_info.Location = new System.Drawing.Point(6, 96);
            this.st_info.Name = "st_info";
            this.st_info.Size = new System.Drawing.Size(306, 18);
            this.st_info.TabIndex = 0;
            this.st_info.Text = "系统正在下载数据，请稍候······";
            // 
            // w_splash
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlText;
            this.ClientSize = new System.Drawing.Size(316, 138);
            this.ControlBox = false;
            this.Controls.Add(this.st_info);
            this.Controls.Add(this.progressBar1);
            this.ForeColor = System.Drawing.Color.White;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "w_splash";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据下载";
            this.Load += new System.EventHandler(this.w_splash_Load);
            this.ResumeLayout(false);
        }
		#endregion
		#endregion
	}
}
