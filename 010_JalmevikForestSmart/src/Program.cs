/*
 * Starts a single-instance Windows Forms client and keeps the settings and connections it shares
 * with the rest of the program in static fields. Main runs an auto-update check and loads
 * Smart.ini through OptionCarry. It then calls InitConfig, ServerChoose and InitDatabase in that
 * order, because each reads what the previous one stored: the server address, Corpid and
 * CorpDepart, the open sqlconfig database and the chosen shop. A background thread checks for
 * update packages every five minutes while the main window runs. Startup failures and the end of
 * the main-window loop jump to the END label, which stops that thread, closes the connections and
 * deletes the temp folder.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using Jalmevik;
using Jalmevik.Data;
using Jalmevik.IO;

namespace Jalmevik.Forest.Smart
{
internal static class Program
{
    public static string Title = "盘点机";

    public static string MainPath = string.Empty;

    //程序运行时的数据目录
    public static string DataPath = null;
    public static string TempPath = null;

    //服务器IP
    public static string ServerHost = string.Empty;

    //服务器端口
    public static int ServicePort = 7296;

    //操作者编码
    public static string op_code = string.Empty;

    //操作者名称
    public static string op_name = string.Empty;
    //机构
    public static string Organ = string.Empty;
    //店铺
    public static string ShopCode = string.Empty;

    public static string iniFile = string.Empty;

    //服务器链接
    public static HttpConnection zg = new HttpConnection();
    public static HttpConnection onlineConn = null; //专用于在线升级的连接类

    //系统消息数据结构
    public static str_sysmsg sysmsg = new str_sysmsg();

    //主门店方式数据库连接
    public static SQLDbCon sqlca = null;
    public static SQLDbCon sqldata = null;
    /// <summary>
    /// sqlconfig is opened on DBConfig.sdb by InitConfig and queried by ServerChoose for the
    /// SNAKESERVER row, so it must be open before ServerChoose runs. sqlca is pointed at the chosen
    /// shop's database by InitDatabase.
    /// </summary>
    public static SQLDbCon sqlconfig = null;

    //公司ID
    public static string Corpid = string.Empty;
    public static string CorpDepart = string.Empty;
    public static bool IsUpdatePackageTimerRunning = false;
    public static string TmpFile = string.Empty;
    /// <summary>
    /// Read by ServerChoose: only when it is not "YES" does the first call keep the shop from the
    /// ini or a SelectStoreForm; otherwise w_server_info picks both the department and the shop.
    /// InitConfig defaults and normalizes it to "YES".
    /// </summary>
    public static string SmartShared = "NO";
    public static string DepartCode = string.Empty;
    public static string IniSec = string.Empty;
    public static string ChooseType = "ALL";
    public static string ControlProviderPrice = "NO";
    public static string CurrentShop = string.Empty;
    public static string DBFile = string.Empty;
    public static string DataFile = string.Empty;
    public static string DBConfig = string.Empty;

    /// <summary>
    /// Loaded from Smart.ini in Main; each group of SetString calls is followed by Save so choices
    /// persist to the next start.
    /// </summary>
    public static OptionCarry Options;
    /// <summary>
    /// 应用程序的主入口点。
    /// </summary>
    [MTAThread]
    static void Main()
    {
        // Installed first so that a failure anywhere in startup is still saved through
        // g.xerr.save_exception.
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        // When the lock is not obtained, Main returns before any connection or temp folder exists,
        // so it skips the END cleanup.
        XLocker locker = new XLocker();
        if (!locker.@lock)
        {
            return;
        }
        HttpConnection.ApplicationKey = "<APPLICATION_KEY>";
        string dbFile = string.Empty;
        Thread thUpdatePackage = null;
        string fileType = string.Empty;

        // InitConfig treats a missing Smart.ini as a first run and asks for a server.
        iniFile = NoName.ApplicationPath + "\\Smart.ini";

        if (!base_function.AutoUpdate())
        {
            goto END;
        }

        // The temp folder is deleted with all its contents at the END label.
        if (!Directory.Exists(NoName.ApplicationPath + "\\temp"))
        {
            Directory.CreateDirectory(NoName.ApplicationPath + "\\temp");
        }

        MainPath = NoName.ApplicationPath;

        // Holds DBConfig.sdb and one folder per CorpDepart with each shop's database.
        dbFile = MainPath + "\\DBFile";
        if (!Directory.Exists(dbFile))
        {
            Directory.CreateDirectory(dbFile);
        }
        try
        {            
            Options = new OptionCarry(iniFile);
                        
            // Seeds the shared connection from the ini so InitConfig can connect if it has to
            // download configuration; the port falls back to "7296".
            zg.ServerName = Options.GetString("Main", "Server");
            zg.ServerPort = Options.GetString("Main", "Port", "7296");

            if (!InitConfig()) goto END;
            
            if (!ServerChoose("")) goto END;

            if (!InitDatabase()) goto END;
        }
        catch (Exception x)
        {
            // The stack trace goes to err.log and only the message is shown, then cleanup runs
            // through END.
            base_function.ue_writeFile(NoName.ApplicationPath + "\\err.log", x.StackTrace);
            MessageBox.Show("应用程序错误：" + x.Message);
            goto END;
        }
        w_smart_main frm_smart = null;
        try
        {
            // One synchronous check runs before the thread starts; the thread's loop never ends by
            // itself, and IsBackground keeps it from holding the process open.
            base_function.GetUpdatePackage();

            thUpdatePackage = new Thread(new ThreadStart(GetUpdatePackage));

            //定时检查是否有新的升级程序包
            thUpdatePackage.IsBackground = true;
            thUpdatePackage.Start();

            StartApplication();

            // Retry from the main window runs the store choice and opens that store's database
            // again, then reopens the main window; any other result ends the loop.
            for (;;)
            {
                frm_smart = new w_smart_main();
                if (frm_smart.ShowDialog() == DialogResult.Retry) //RETRY为特殊的标记，表示要重新连接门店
                {
                    if (!ServerChoose("Choose")) goto END;
                    if (!InitDatabase()) goto END;
                    continue;
                }

                break;
            }
        }
        catch (Exception x)
        {
            MessageBox.Show(x.Message);
        }
        finally
        {
            if (frm_smart != null)
            {
                try
                {
                    if (frm_smart.thConnection != null)
                    {
                        // Worker threads kept by the main form are aborted so they do not outlive
                        // the window; any error while aborting is ignored.
                        frm_smart.thConnection.Abort();
                        frm_smart.thConnection = null;
                    }
                    if (frm_smart.thread != null)
                    {
                        frm_smart.thread.Abort();
                        frm_smart.thread = null;
                    }
                }
                catch { }
            }
        }


    // Shared exit point for failed startup steps and for the end of the main-window loop; errors
    // during cleanup are swallowed so Application.Exit is still reached.
    END:

        try
        {

            if (thUpdatePackage != null)
            {
                thUpdatePackage.Abort();
                thUpdatePackage = null;
            }


            zg.Close();

            sqldata.Close();
            sqlca.Close();
            sqlconfig.Close();
        }
        catch { }

        try
        {
            //删除临时文件夹
            Directory.Delete(NoName.ApplicationPath + "\\temp", true);
        }
        catch { }

        Application.Exit();
    }
    /// <summary>
    /// ExceptionObject is cast with as, so a non-Exception object reaches save_exception as null.
    /// </summary>
    static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        g.xerr.save_exception(e.ExceptionObject as Exception);
    }

    //检查是否有新的程序包
    public static void GetUpdatePackage()
    {
        // The server address is read once when the thread starts, so later changes saved by
        // ServerChoose are not seen here. With no server set, the method returns and no polling
        // happens; a non-numeric port keeps 7296.
        string server_name = string.Empty;
        string server_port = string.Empty;
        int port = 7296;
        server_name = Options.GetString("Main", "Server");
        server_port = Options.GetString("Main", "Port", "7296");
        if (server_name == string.Empty) return;
        if (base_function.IsNumber(server_port)) port = int.Parse(server_port);
        HttpConnection hc = new HttpConnection();
        while (true)
        {
            // True only while a check is in progress; connection and download failures are ignored
            // and retried on the next pass.
            Program.IsUpdatePackageTimerRunning = true;
            try
            {
                if (!hc.Connect(server_name, port)) throw new WarningException("服务器连接失败!");
                hc.GetUpdatePackage();
            }
            catch
            {

            }
            Program.IsUpdatePackageTimerRunning = false;
            // 300000 ms is five minutes between checks.
            Thread.Sleep(300000);
        }
    }
    private static string SqlText(string value)
    {
        // Doubles single quotes so a value can sit inside a '...' SQL literal; for example a'b
        // becomes a''b. Null stays null.
        return value == null ? null : value.Replace("'", "''");
    }
    /// <summary>
    /// Chooses the department and shop, saves them to the ini, then finds the shop's server in
    /// SNAKESERVER and connects the shared connection to it. as_type is "" at startup and "Choose"
    /// after Retry from the main window. It returns false when a dialog is cancelled, the picked
    /// text is malformed, or storing the server fails.
    /// </summary>
    private static bool ServerChoose(string as_type)
    {
        string sql = string.Empty;
        DialogResult dr = DialogResult.Cancel;
        System.Data.IDataReader reader = null;
        string server_name = string.Empty;
        int server_port = 7296;
        string server_port_string = string.Empty;
        
        CorpDepart = Options.GetString("Main", "CorpDepart");
        CurrentShop = Options.GetString("Main", "ShopCode");
        
        ShopCode = CurrentShop;//接收单可能会用到
        // On the first call, without shared mode, a shop already in the ini is used without
        // asking, and the server defaults to the current connection's host and port.
        if (SmartShared != "YES" && as_type == string.Empty)
        {
            if (CurrentShop == string.Empty)
            {
                SelectStoreForm frm = new SelectStoreForm();
                dr = frm.ShowDialog();
                if (dr != DialogResult.OK) return false;
                CurrentShop = frm.Tag.ToString();
                ShopCode = frm.Tag.ToString();//接收单可能会用到
            }
            server_name = zg.Host;
            server_port = zg.Port;
        }
        else
        {
            //机构修改
            w_server_info frm_server = new w_server_info();
            frm_server.CurrentCorp = CorpDepart;
            frm_server.CurrentShop = CurrentShop;
            dr = frm_server.ShowDialog();
            if (dr != DialogResult.OK) return false;
            string ss = frm_server.Tag.ToString();
            if (ss == string.Empty) return false;
            // The dialog's Tag holds "department>shop"; dashes are removed from the department.
            // For example, "01-02>S001" gives CorpDepart "0102" and shop "S001". Any text that
            // does not split into exactly two parts fails.
            string[] arr = ss.Split('>');
            if (arr.Length != 2) return false;
            CorpDepart = arr[0].Replace("-", "");
            CurrentShop = arr[1];
            ShopCode = arr[1];//接收单可能会用到
        }
        Options.SetString("Main", "CorpDepart", CorpDepart);
        Options.SetString("Main", "ShopCode", CurrentShop);
        Options.Save();

        // Values pass through SqlText because they are formatted into quoted literals.
        sql = string.Format("select serverhost,serverport from SNAKESERVER where corpid='{0}' and code='{1}'", SqlText(CorpDepart), SqlText(CurrentShop));
        reader = sqlconfig.GetReader(sql);
        if (reader.Read())
        {
            server_name = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
            // A NULL port falls back to 7296.
            server_port = reader.IsDBNull(1) ? 7296 : reader.GetInt32(1);
        }
        reader.Close();
        // A missing host or a port below 1000 counts as unset. The user picks a server, and its
        // host and port are taken from the shared connection after the form closes. This branch
        // does not call Connect itself.
        if (server_name == string.Empty || server_port < 1000)
        {
            MessageBox.Show("未正确设置服务器的信息!");
            FindServerForm frm = new FindServerForm();
            dr = frm.ShowDialog();
            if (dr != DialogResult.OK) return false;
            server_name = zg.Host;
            server_port = zg.Port;
            sql = @"delete from SNAKESERVER where corpid='{0}' and code='{1}';
				insert into SNAKESERVER(corpid,code,serverhost,serverport) values('{0}','{1}','{2}',{3});";
            sql = string.Format(sql, SqlText(CorpDepart), SqlText(CurrentShop), SqlText(zg.Host), zg.Port.ToString());
            // The insert adds a SNAKESERVER row only when the SHOP table lists this department and
            // shop and no row exists yet; the update then writes the host and port. Both
            // statements run in one transaction, and a failure is shown and returns false.
            sql = @"insert into SNAKESERVER(corpid,code)
select '{0}','{1}' from shop where corpid='{0}' and code='{1}' 
	and not exists(select 1 from SNAKESERVER where corpid='{0}' and code='{1}');
update SNAKESERVER set serverhost='{2}',serverport={3} where corpid='{0}' and code='{1}';";
            sql = string.Format(sql, SqlText(CorpDepart), SqlText(CurrentShop), SqlText(zg.Host), zg.Port.ToString());
            try
            {
                sqlconfig.ExecuteTransaction(sql);
            }
            catch (Exception x)
            {
                MessageBox.Show(x.Message);
                return false;
            }
        }
        else
        {

            // The connection is closed only when the address changed, so a connection to the same
            // server is left as it is before Connect.
            if (zg.ServerName != server_name || zg.ServerPort != server_port.ToString()) zg.Close();

            zg.ServerName = server_name;
            zg.ServerPort = server_port.ToString();
            zg.Connect();
        }
        // The server that was used is written back so the next start and InitConfig read it.
        Options.SetString("Main", "Server", server_name);
        Options.SetString("Main", "Port", server_port.ToString());
        Options.Save();
        return true;
    }
    /// <summary>
    /// Loops until DBConfig.sdb has at least one SHOP row. On the first pass, existing ids and
    /// config skip the download. An empty SHOP table sets iSch to 1 and forces a second pass that
    /// connects, refreshes the ids and runs the server's SHOPSQL. If SHOP is still empty, iSch
    /// becomes 2 and the method fails. Cancelling the server dialog jumps to END and returns false.
    /// </summary>
    private static bool InitConfig()
    {
        string sql = string.Empty;
        string dbconfig = NoName.ApplicationPath + "\\DBFile\\DBConfig.sdb";
        string server = string.Empty;
        string Host = string.Empty;
        string Port = "7296";
        int p = 0;
        string sql_sch = string.Empty;
        bool bDownload = true;
        int iSch = 0;
        bool bAskServer = false;
        while (true)
        {
            if (bAskServer || !File.Exists(iniFile)) 
            {
                bAskServer = false;
                FindServerForm frm = new FindServerForm();
                DialogResult ru = frm.ShowDialog();
                if (ru != DialogResult.OK) goto END;
                server = frm.Tag.ToString();
                // "srv,7296" gives host "srv" and port "7296". Text with no comma, or with a comma
                // at position 0, is taken whole as the host, and the port keeps its previous
                // value.
                p = server.IndexOf(",");
                // "host,port"; text without a comma is the host alone.
                if (p > 0)
                {
                    Host = server.Substring(0, p);
                    Port = server.Substring(p + 1);
                }
                else
                {
                    Host = server;
                }
                if (Host == string.Empty || Port == string.Empty || !base_function.IsNumber(Port))
                {
                    MessageBox.Show("未能正确配置服务器信息！");
                    return false;
                }
                Options.SetString("Main", "Server", Host);
                Options.SetString("Main", "Port", Port);
                Options.Save();
            }
            Corpid = Options.GetString("Main", "Corpid");            
            CorpDepart = Options.GetString("Main", "CorpDepart");
            Organ = Options.GetString("Main", "Organ");
            CurrentShop = Options.GetString("Main", "ShopCode");
            ShopCode = CurrentShop;
            SmartShared = Options.GetString("Main", "SmartShared", "YES");
            ChooseType = Options.GetString("Main", "ChooseType", "ALL");
            ControlProviderPrice = Options.GetString("Main", "ControlProviderPrice", "NO");
            if (!File.Exists(dbconfig) || !bDownload || Corpid == string.Empty || CorpDepart == string.Empty)
            {
                Host = Options.GetString("Main", "Server");
                Port = Options.GetString("Main", "Port", "7296");
                // No server is stored, so the next pass shows the server dialog again.
                if (Host == string.Empty)
                {
                    bAskServer = true;
                    continue;
                }

                if (!base_function.IsNumber(Port)) Port = "7296";
                zg.ServerName = Host;
                zg.ServerPort = Port;
                if (!zg.Connect())
                {
                    MessageBox.Show("服务器" + Host + ":" + Port + "连接失败!");
                    return false;
                }
                Corpid = zg.GetServiceProperty("Corpid");
                CorpDepart = zg.GetServiceProperty("DepartCode");
                // Anything other than YES or NO becomes YES, matching the ini default.
                SmartShared = zg.GetServiceProperty("SmartShared").ToUpper();
                if (SmartShared != "YES" && SmartShared != "NO") SmartShared = "YES";
                ChooseType = zg.GetServiceProperty("ChooseType").ToUpper();
                if (Corpid == string.Empty)
                {
                    MessageBox.Show("服务器配置Corpid配置错误!");
                    return false;
                }
                Options.SetString("Main", "Corpid", Corpid);
                Options.SetString("Main", "CorpDepart", CorpDepart);
                Options.SetString("Main", "SmartShared", SmartShared);
                Options.SetString("Main", "ChooseType", ChooseType);
                Options.Save();
                // SHOPSQL from the server is run against DBConfig.sdb below to fill the shop
                // tables.
                sql_sch = zg.GetServiceProperty("SHOPSQL");
            }
            

            // The same object is reused across passes and re-pointed at DBConfig.sdb before each
            // Open.
            if (sqlconfig == null) sqlconfig = new SQLDbCon();
            sqlconfig.DBFile = dbconfig;
            sqlconfig.Open();
            sql = @"CREATE TABLE SHOP
(
		CORPID VARCHAR(30) NULL,
		ORGAN_GROUP VARCHAR(30) NULL,
		CODE VARCHAR(20) NOT NULL,
		NAME VARCHAR(50) NULL,
		NATURE INT NULL,
		SERVERIP VARCHAR(30) NULL,
		SERVERHOST INT 
);
CREATE INDEX SHOP_CORPID ON SHOP(CORPID);
CREATE INDEX SHOP_ORGAN_GROUP ON SHOP(ORGAN_GROUP);
CREATE INDEX SHOP_CODE ON SHOP(CODE); 
";
            // Tables are created only when missing, so existing rows survive restarts.
            if (!sqlconfig.ExistsObject("shop", "table")) sqlconfig.Execute(sql);
            sql = @"CREATE TABLE SNAKESERVER
(
		CORPID VARCHAR(30) NULL,
		CODE VARCHAR(30) NULL,
		SERVERHOST varchar(30) null,
		SERVERPORT INT NULL,
		LASTDATE DATETIME NULL
);
CREATE INDEX SNAKESERVER_CODE ON SNAKESERVER(CODE);
";
            if (!sqlconfig.ExistsObject("snakeserver", "table")) sqlconfig.Execute(sql);
            if (sql_sch != string.Empty) sqlconfig.ExecuteTransaction(sql_sch);
            
            if (!sqlconfig.Exists("select 1 from shop"))
            {                
                iSch++;
                bDownload = false;
                if (iSch > 1)
                {
                    MessageBox.Show("门店信息下载失败!");
                    return false;
                }
            }
            else
            {
                break;
            }
        }
        if (sql_sch != string.Empty)
        {
            sqlconfig.ExecuteTransaction(sql_sch);
        }
        return true;
    // Reached only when the server dialog is cancelled.
    END:
        return false;
    }
    /// <summary>
    /// Builds the shop database path DBFile\&lt;CorpDepart&gt;\&lt;shop&gt;.sdb. When that file is
    /// missing, a full download through w_datadown is required and cancelling it fails. An existing
    /// file is opened directly. Both department and shop must be set first, and DataFile's path is
    /// only computed here.
    /// </summary>
    private static bool InitDatabase()
    {
        string fileType = string.Empty;
        if (CorpDepart == string.Empty || CurrentShop == string.Empty)
        {
            MessageBox.Show("未正确配置服务器信息");
            return false;
        }

        DBFile = NoName.ApplicationPath + "\\DBFile\\" + CorpDepart + "\\" + CurrentShop + ".sdb";
        DataFile = NoName.ApplicationPath + "\\DBFile\\" + CorpDepart + "\\SmartData.sdb";

        if (!File.Exists(DBFile))
        {
            fileType = "ALL";
        }

        if (sqlca == null) sqlca = new SQLDbCon();
        sqlca.DBFile = DBFile;
        if (fileType == "ALL")
        {
            w_datadown frm = new w_datadown();
            frm.DownloadType = "ALL";
            if (frm.ShowDialog()!=DialogResult.OK)return false;
        }
        else
        {
            sqlca.Open();
        }
        return true;
    }
    private static void StartApplication()
    {
    }
}
}
