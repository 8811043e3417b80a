/*
 * Base form for the program's windows: it exposes program-wide state (temp path, options, both
 * database connections, shop and operator) through read-only properties, centres itself, closes on
 * Esc and offers message-box helpers. It also holds the exchange with the server. UpBillToServer
 * turns one bill's head and lines from the local data database into SQL text, sends it through the
 * HttpConnection and deletes the local rows only after the server accepts and processes them. The
 * uf_updown overloads sync the local shop database: one reads the last sync time from the config
 * database, and the full one downloads the whole database file or applies incremental changes,
 * then records the new sync time.
 */
namespace Jalmevik.Forest.Smart
{
	using System;
	using System.Data;
	using System.Drawing;
	using System.Windows.Forms;
	using System.IO;
	using System.Text;
	using System.Threading;
	using Jalmevik.Data;

    public class SmartForm: Form
    {
		public string TempPath
		{
			get{ return Program.TempPath; }
		}

		public OptionCarry Options
		{
			get{ return Program.Options; }
		}

		internal SQLDbCon sqlca
		{
			get{ return Program.sqlca; }
		}

		internal SQLDbCon sqldata
		{
			get{ return Program.sqldata; }
		}

		public string ShopCode
		{
			get{ return Program.ShopCode; }
		}

		public string op_code
		{
			get{ return Program.op_code; }
		}

		public string op_name
		{
			get{ return Program.op_name; }
		}
		 
		/// <summary>
		/// When true, OnLoad turns on KeyPreview so Esc reaches the form before its child controls,
		/// and Esc closes the form; a subclass sets it false before load to keep Esc for itself.
		/// </summary>
		protected bool EscCloseEnabled = true;

		public str_sysmsg sysmsg
		{
			get{ return Program.sysmsg; }
		}

		/// <summary>
		/// Holds the last error text; UpBillToServer sets it when the bill is missing, and derived
		/// forms set it themselves. Nothing here clears it.
		/// </summary>
		public string Errmsg= string.Empty;

		public SmartForm()
		{
			// A form shown with ShowDialog and never disposed must not be disposed by the
			// finalizer: under Mono that touches the window from the finalizer thread and ends
			// the program.
			GC.SuppressFinalize(this);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Centres on the primary screen's working area. For example, a 1024-pixel-wide area
			// and a 238-pixel form give Left = (1024 - 238) / 2 = 393. The area's own X and Y
			// offset is not added.
			Rectangle screen = Screen.PrimaryScreen.WorkingArea;
			this.Left = (screen.Width - this.Width) / 2;
			this.Top = (screen.Height - this.Height) / 2;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MinimizeBox = false;
			MaximizeBox = false;
			// KeyPreview is only ever switched on here; with EscCloseEnabled false the designer's
			// value stays.
			if(EscCloseEnabled)
				KeyPreview = true;
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			// The message boxes shown over the form are its owned forms: disposed with it, not
			// by their finalizer, which under Mono lays out this form from its own thread once
			// this form's fonts are gone.
			foreach (Form owned in OwnedForms)
				owned.Dispose();
		}

		/// <summary>
		/// Esc is taken from its key, not its character: Mono's X11 keyboard makes no character
		/// for Esc when it runs without an input method (at some starts its check of
		/// XSetLocaleModifiers fails), so the key itself goes through OnKeyPress and its
		/// character, when one follows, is dropped.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// The Handled check leaves Esc to any KeyDown handler that already took it.
			// SuppressKeyPress stops the real character from following, so OnKeyPress sees Esc
			// once.
			if (EscCloseEnabled && e.KeyCode == Keys.Escape && !e.Handled)
			{
				e.SuppressKeyPress = true;
				OnKeyPress(new KeyPressEventArgs((char)27));
			}
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);

			// Closes on character 27, whether it came from a real key press or from the event
			// built in OnKeyDown.
			if(EscCloseEnabled && e.KeyChar == (char)27)
			{
				Close();
				e.Handled = true;
			}
		}

		/// <summary>
		/// Each MsgBox overload uses Program.Title as the caption and the first button as the
		/// default; this one shows OK with the Asterisk icon.
		/// </summary>
		public static DialogResult MsgBox(string message)
		{
			return MessageBox.Show(message, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
		}
		
		public static DialogResult MsgBox(string message, MessageBoxIcon icon)
		{
			return MessageBox.Show(message, Program.Title, MessageBoxButtons.OK, icon, MessageBoxDefaultButton.Button1);
		}

		public static DialogResult MsgBox(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return MessageBox.Show(message, Program.Title, buttons, icon, MessageBoxDefaultButton.Button1);
		}

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, and turns
        /// null into an empty string; for example a'b becomes a''b.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        /// <summary>
        /// zg1 is passed by ref but is not reassigned here. The result is true only when the upload
        /// and the server-side processing both succeed and the local copies are deleted.
        /// </summary>
        public bool UpBillToServer(ref HttpConnection zg1,string as_billid,string as_billType)
        {
            string ls_sql = string.Empty, ls_update = string.Empty;
            IDataReader rs = null;
            string ls_error = string.Empty;
            bool lb_return = false;
            ls_error = string.Empty;
            ls_sql = string.Format("select id,COMMAND,billid,organ,depart,export,import,client,operator,parm,remark from datachange_fath \r\n                where id='{0}' and command='{1}';", SqlText(as_billid), SqlText(as_billType));
            rs = sqldata.GetReader(ls_sql);
            // The head row becomes INSERT text; an empty result is treated as "no such bill", and
            // the method returns before any line is read.
            ls_update = sqldata.DataReaderToInsertSQL(rs, "datachange_fath");
            rs.Close();
            if (ls_update == string.Empty)
            {
                Errmsg = "票据不存在!";
                return false;
            }
            // The head office keys each line by kd (unique): the bill, the receipt or 0000, the line.
            ls_sql = string.Format("select id,code,barcode,uncode,amount,costprice,price,acceptid,makedate,expiredate,moditime,remark,nd as line_no,id||','||ifnull(nullif(acceptid,''),'0000')||','||nd as kd from datachange_chi where id='{0}'", SqlText(as_billid));
            rs = sqldata.GetReader(ls_sql);
            ls_update += sqldata.DataReaderToInsertSQL(rs, "datachange_chi");
            rs.Close();
            // The delete statements go in front, so sending the same bill again replaces the
            // server's earlier copy instead of adding a second one.
            ls_update = string.Format("delete from datachange_fath where id='{0}';\ndelete from datachange_chi where id='{0}';\n", SqlText(as_billid)) + ls_update;
            try
            {
                // The local rows are removed only after both calls return true; on a false result
                // the bill stays local and false is returned with Errmsg untouched.
                if (zg1.UpdataToServer(ls_update))
                {
                    if (zg1.DataExchangeProcess(as_billid))
                    {
                        ls_sql = string.Format("delete from datachange_fath where id='{0}';delete from datachange_chi where id='{0}';",SqlText(as_billid));
                        sqldata.ExecuteTransaction(ls_sql);
                        lb_return = true;
                    }
                }
            }
            catch (Exception ze)
            {
                // A failed upload is reported in a message box and returns false; the local rows
                // are kept.
                MessageBox.Show("数据上传失败:" + ze.Message);
                return false;
            }
            return lb_return;
        }

		public bool uf_updown(ref HttpConnection zg1)
		{
            // Uses the program's current corp department and shop.
            return uf_updown(ref zg1,Program.CorpDepart,Program.CurrentShop);
		}

        public bool uf_updown(ref HttpConnection zg1,string corpid,string shop)
        {
            string ls_sql = string.Empty;
            // 1990-01-01 is used as the last sync time when the config database has no row for
            // this shop.
            DateTime ldt_lastdate = new DateTime(1990, 1, 1);
            IDataReader rs = null;
            // The query reads Program.CorpDepart and Program.CurrentShop, not the corpid and shop
            // arguments.
            rs = Program.sqlconfig.GetReader("select lastdate from snakeserver where corpid='{0}' and code='{1}'",Program.CorpDepart,Program.CurrentShop);
            if (rs.Read())
            {
                ls_sql = rs.IsDBNull(0) ? "2000-01-01" : rs.GetString(0);
                // The value is cut to 19 characters, the length of "yyyy-MM-dd HH:mm:ss", which
                // drops any fractional seconds. A NULL or unparsable value falls back to
                // 2000-01-01.
                if (ls_sql.Length > 19)
                    ls_sql = ls_sql.Substring(0, 19);
                if (!base_function.IsDateTime(ls_sql))
                    ls_sql = "2000-01-01";
                ldt_lastdate = DateTime.Parse(ls_sql);
            }
            rs.Close();
            ls_sql = ldt_lastdate.ToString("yyyy-MM-dd HH:mm:ss");
            return uf_updown(ref zg1, corpid, shop, ls_sql);
        }

        /// <summary>
        /// ls_flag "ALL" selects a full download of the shop database file; an empty flag selects
        /// incremental changes since as_lastdate. Shown failures return false after a message box,
        /// and exceptions propagate to the caller.
        /// </summary>
        public bool uf_updown(ref HttpConnection zg1,string corpid,string shop,string as_lastdate)
        {
            Thread.Sleep(200);
            string ls_flag = string.Empty;
            string ls_sql = string.Empty;
            string ls_sql2 = string.Empty;
            string ls_sql3 = string.Empty;
            string ls_moditime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // The temp file name comes from the current tick count, placed in the application's
            // temp folder.
            string ls_tempfile = Jalmevik.NoName.ApplicationPath + "\\temp\\" + System.DateTime.Now.Ticks.ToString() + ".tmp";
            // A full download is forced when the local database file is missing, or when no
            // connection exists yet; in that case the connection is created for Program.DBFile.
            if (Program.sqlca != null)
            {
                if (!File.Exists(Program.sqlca.DBFile))
                    ls_flag = "ALL";
            }
            else
            {
                Program.sqlca = new SQLDbCon();
                sqlca.DBFile = Program.DBFile;
                ls_flag = "ALL";
            }
            zgFile lfile_info = base_function.GetFileInfo(Program.sqlca.DBFile);
            // The database folder is created when it is missing; if it still does not exist, the
            // method reports this and returns false.
            if (!Directory.Exists(lfile_info.path))
                Directory.CreateDirectory(lfile_info.path);

            if (!Directory.Exists(lfile_info.path))
            {
                MessageBox.Show("目录创建失败！");
                return false;
            }
            if (Program.sqlca == null)
                ls_flag = "ALL";
            if (File.Exists(ls_tempfile))
                File.Delete(ls_tempfile);
            if (!base_function.IsDateTime(as_lastdate))
				as_lastdate = "2000-01-01";

            try
            {
                // The loop body normally runs once. It runs a second time only when the
                // incremental file is too large and the flag switches to a full download through
                // continue.
                while (true)
                {
                    if (File.Exists(ls_tempfile))
                        File.Delete(ls_tempfile);
                    if (ls_flag == "ALL")
                    {
                        // In full mode, the time recorded as the new sync point is the server's
                        // SmartGenerateDate setting. When that is not a valid date, the server
                        // file's modification time is used, with dots turned into dashes.
                        ls_moditime = zg1.ServerProFileString("", "Main", "SmartGenerateDate", "2000-01-01").Replace("\r\n", "").Replace("\n", "");
                        if (ls_moditime.Length > 19)
                            ls_moditime = ls_moditime.Substring(0, 19);
                        if (!base_function.IsDateTime(ls_moditime))
                            ls_moditime = zg1.GetServerFileInfo("data", Program.CurrentShop + ".sdb", "moditime").Replace(".", "-");
                        if (zg1.GetFile("data", Program.CurrentShop + ".sdb", ls_tempfile))
                        {
                            if (!File.Exists(ls_tempfile))
                            {
                                MessageBox.Show("文件下载失败!");
                                return false;
                            }
                            // The open connection is closed so the file can be deleted; a file
                            // that survives the delete is taken as in use, and the method stops.
                            if (Program.sqlca != null)
                            {
                                try
                                {
                                    Program.sqlca.Close();
                                }
                                catch { }
                            }
                            if (File.Exists(Program.sqlca.DBFile))
                                File.Delete(Program.sqlca.DBFile);
                            if (File.Exists(Program.sqlca.DBFile))
                            {
                                MessageBox.Show("文件正在使用中！");
                                return false;
                            }
                            // The downloaded file is moved into place, and the connection is
                            // reopened on it.
                            File.Move(ls_tempfile, Program.sqlca.DBFile);
                            if (!File.Exists(Program.sqlca.DBFile))
                            {
                                MessageBox.Show("初始化失败，请联系系统管理员！");
                                return false;
                            }
                            Program.sqlca.Open();
                        }
                        else
                        {
                            MessageBox.Show("文件下载失败!");
                            return false;
                        }
                    }
                    else
                    {
                        // The server clock is read before the changes are fetched, so the recorded
                        // sync point is no later than any change that was fetched.
                        ls_moditime = zg1.GetSQLResult("select nowdate()").Replace(".", "-");
                        zg1.GetSmartDataChange(shop, as_lastdate, ls_tempfile);
                        // A change file over 100000 bytes is not applied; the flag switches to a
                        // full download instead. For example, a 250000-byte file sets "ALL" and
                        // loops.
                        if (File.Exists(ls_tempfile) && base_function.GetFileLength(ls_tempfile)>100000)
                        {
                            ls_flag = "ALL";
                            continue;
                        }
                        // A change file of 10 bytes or less is treated as empty and skipped.
                        if (File.Exists(ls_tempfile) && base_function.GetFileLength(ls_tempfile) > 10)
                            Program.sqlca.ExecuteSQLFile(ls_tempfile);
                        // Sales totals since the last sync, for this shop's departments, are
                        // computed by the server and written into the local sellinfo table as
                        // delete-and-insert statements keyed by code. An empty statement text is
                        // skipped.
                        ls_sql = string.Format(@"select code,sum(amount) as amount from xxywl 
							where type='SELL_AMOU' and busdate>='{0}' 
								and exists(select 1 from shop_depart where shop_depart.branch_id='{1}' and shop_depart.code=xxywl.depart) group by code", as_lastdate, SqlText(Program.CurrentShop));
                        ls_sql2 = zg1.SQLToDeleteAndInsertIntoTable(ls_sql, "SQLITE", "sellinfo", "code");
                        if (ls_sql2 != string.Empty)
                            Program.sqlca.ExecuteTransaction(ls_sql2);
                    }
                    break;
                }
                // These statements run after both paths. The snakeserver row is inserted only when
                // the shop table has this shop and no row exists yet; lastdate is then set to the
                // new sync time.
                ls_sql3 = @"insert into snakeserver(corpid,code,serverhost,serverport) select '{0}','{1}','{2}',{3} from shop where corpid='{0}' and code='{1}'
								and not exists(select 1 from snakeserver where corpid='{0}' and code='{1}');";
                ls_sql = string.Format(ls_sql3,SqlText(Program.CorpDepart),SqlText(Program.CurrentShop),SqlText(zg1.Host),zg1.Port.ToString());
                Program.sqlconfig.ExecuteTransaction(ls_sql);
                Program.sqlconfig.ExecuteTransaction("update SNAKESERVER set lastdate='{2}' where corpid='{0}' and code='{1}'",
                    Program.CorpDepart, Program.CurrentShop,ls_moditime);
            }
            catch (Exception zl)
            {
                throw (zl);
            }
            finally
            {
                try
                {
                    // The temp file is removed on success and on failure; any error while deleting
                    // it is ignored.
                    if (File.Exists(ls_tempfile))
                        File.Delete(ls_tempfile);
                }
                catch{}
            }
            return true;
        }
    }
}
