/*
 * Starts the cash-register application. Main runs a fixed start-up sequence, then loops between a
 * login window and a sales window until the user quits. Start-up checks xlocker and the
 * auto-updater, unpacks a delivered DLL archive, loads the ini options and starts an hourly
 * update-package timer. It then builds the database connection sqlca, can push the taskbar behind
 * other windows, and shows the splash. Per-terminal rows in the posetup table, keyed by the local
 * computer name, then choose the main window, open and probe a weighing scale, and copy the server
 * address and port into the ini. The public static fields hold this process-wide state.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.AccessControl;
using System.Runtime.Remoting;

using Jalmevik.Forest.Maxpos;
using Jalmevik;
using g;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos
{
	/// <summary>
	/// Static holder of the start-up sequence, the process-wide settings and the Win32 calls used
	/// to hide and restore the taskbar.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// FindWindow returns 0 when no window matches the class and title.
		/// </summary>
		[DllImport("user32.dll",EntryPoint="FindWindow")]
		internal static extern int FindWindow(string classname, string windowname);
		[DllImport("user32.dll",EntryPoint="ShowWindow")]
		internal static extern int ShowWindow(int hwnd, int nshow);
		[DllImport("user32.dll",EntryPoint="SetWindowPos")]
		internal static extern int SetWindowPos(int hwnd,int hwndinsertafter,int x, int y, int cx, int cy, int flags);
		[DllImport("user32.dll")]
		internal static extern void mouse_event(uint flags, int dx, int dy, int data, int extra);
		/// <summary>
		/// These are the Win32 mouse_event flags for pressing (0x2) and releasing (0x4) the left
		/// button.
		/// </summary>
		internal enum MouseEventFlag : uint { LeftDown = 2, LeftUp = 4 }

		/// <summary>
		/// These paths are relative, so they resolve under the application folder only after Main
		/// sets the current directory.
		/// </summary>
		public static string DbFile = "DataBase\\TmData.db";
		public static string BakFile = "DataBase\\TmBack.db";
		public static string CorpID = string.Empty;
		public static string Organ = string.Empty;
		public static string lastdate = string.Empty;
		public static string User = string.Empty;

		public static OptionCarry Options;
		public static SQLDbConnection sqlca = null;
		public static w_linedisplay w_display = null;
		public static bool IsTouchApplication = false;

		///电子称或角色升级标识范例:"000001|20150107000"
		public static string ls_UpdatePackage = null;
		/// <summary>
		/// Stays null unless posetup enables a scale and gives both a scale type and a usable port.
		/// </summary>
		public static n_device_scale n_scale = null;

		/// <summary>
		/// 应用程序的主入口点
		/// </summary>
		[STAThread]
		static void Main()
		{
			//应用程序初始化
			F.Init("收银系统");
			//应用程序编码初始化
			Jalmevik.FWS.fencodings.init(null);
			HttpConnection.ApplicationKey = "<APPLICATION_KEY>";
			//VIP模块设备编码校验--唯一收费认证
			Maxvip.VipDevice.Value = "<VIP_DEVICE_CODE>";
			//设置应用程序路径为工作目录
			System.Environment.CurrentDirectory = NoName.ApplicationPath;

			ObjectHandle objHandle = null;
			string ss_assname = string.Empty;
			string ss_winname = "w_login";
			string ls_localpcname = string.Empty;
			string lspos_computer_type = string.Empty;
			string sql = string.Empty;
			string ls_port = string.Empty;
			string ls_scale_type = string.Empty;
			bool Service = false;

			// When xlocker's lock reports false, Main returns before any other setup runs.
			if (new xlocker().@lock == false)
				return;
			//读取公共ini文件
			string assinfiile = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			//1.自动程序升级、成功升级后重刷新主程序
			if (base_function.AutoUpdate() == false)
				return;
			//解压DLL文件
			string zipdll = string.Empty;
			// If an HtmlObject.dll archive is present, old *.tmp files are removed and the archive
			// is unzipped into the application folder. The archive is then deleted, so the
			// unpacking runs once for each archive delivered.
			zipdll = NoName.ApplicationPath + "\\HtmlObject.dll";
			if (System.IO.File.Exists(zipdll))
			{
				base_function.DeleteFile(NoName.ApplicationPath,"*.tmp");
				Zip.Decompress(zipdll, NoName.ApplicationPath + "\\");
				System.IO.File.Delete(zipdll);
			}
			//2.创建ini情报文件
			Options = new OptionCarry(assinfiile);
			// The timer fires GetUpdatePackage at once and then every 3,600,000 ms, which is one
			// hour, on a pool thread. It has to start after Options is created, because the
			// callback reads the server settings from it.
			System.Threading.Timer timer = new System.Threading.Timer(GetUpdatePackage, null, 0, 3600000);
			//3.判断系统数据库存放目录(DataBase)不存在则新建
			if (System.IO.Directory.Exists("DataBase") == false)
				System.IO.Directory.CreateDirectory("DataBase");
			//4.创建本机的系统数据连接sqlca
			sqlca = new SQLDbConnection();
			// The server, database, user and password come from the xcfg configuration and fall
			// back to the defaults given here when a key is absent.
			sqlca.DBMS = "MariaDB";
			sqlca.ConnectionType = "OLEDB";
			sqlca.ServerIP = global::g.xcfg.Default.GetString("mysql.host", "localhost");
			sqlca.Database = global::g.xcfg.Default.GetString("mysql.database", "maxpos");
			sqlca.ServerName = "127.0.0.1";
			sqlca.Logid = global::g.xcfg.Default.GetString("mysql.uid", "root");
			sqlca.LogPass = global::g.xcfg.Default.GetString("mysql.pwd", "<DB_PASSWORD>");
			//5.判断是否全屏操作
			int handle = 0;
			// Full-screen is the default ("1"). Service records it for each main window the loop
			// creates later.
			if (Options.GetString("Main", "fullscreen", "1") == "1")
			{
				Service = true;
				// The taskbar is a Windows window (user32): elsewhere there is none to hide.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				{
					handle = FindWindow("Shell_TrayWnd", "");//去除任务栏
					// -2 is HWND_NOTOPMOST and flags 3 is SWP_NOSIZE|SWP_NOMOVE, so the taskbar
					// only loses its always-on-top position and is not moved or resized.
					SetWindowPos(handle, -2, 0, 0, 0, 0, 3);
				}
			}
			System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.OK;
			//6.客显
			//7.开机自检
			w_splash f_splash = new w_splash();
			// Any splash result other than OK ends the program before login.
			result = f_splash.ShowDialog(); ;
			if (result != System.Windows.Forms.DialogResult.OK)
			{
				return;
			}
			//8.双击应用程序
			w_login ws = null;
			//9.是否为触摸屏登录主窗口w_maxpos_touch
			//10.主窗体销售界面
			ls_localpcname = base_function.GetLocalComputerName();
			// The ini chooses the main window, and a posetup computer_type of "触屏收银机" overrides it
			// with the touch window.
			ss_assname = Options.GetString("Main", "MainWindow", "w_maxpos_main");
			sql = string.Format("select value from posetup where posid='{0}' and item='computer_type'", SqlText(ls_localpcname));
			lspos_computer_type = sqlca.GetString(sql);
			if (lspos_computer_type == "触屏收银机")
				ss_assname = "w_maxpos_touch";
			//
			sql = string.Format("select value from posetup where posid='{0}' and item='UseWeigthScale'", SqlText(ls_localpcname));
			// ToUpper makes the check case-insensitive, so "yes" and "Yes" also enable the scale.
			lspos_computer_type = sqlca.GetString(sql).ToUpper();
			if (lspos_computer_type == "YES")
			{
				sql = string.Format("select value from posetup where posid='{0}' and item='scale_type'", SqlText(ls_localpcname));
				ls_scale_type = sqlca.GetString(sql).ToUpper();
				sql = string.Format("select value from posetup where posid='{0}' and item='scale_port'", SqlText(ls_localpcname));
				ls_port = sqlca.GetString(sql).ToUpper();
				// An empty type or port, or a port spelled "NUL" or "NULL", leaves n_scale null.
				// The probe thread below then exits on its first check.
				if (ls_scale_type != string.Empty && ls_port != string.Empty && ls_port != "NUL" && ls_port != "NULL")
				{
					n_scale = n_device_scale.GetDevice(ls_scale_type, ls_port);
					n_scale.Config();
					n_scale.Open(ls_port);
				}
				//相关设备初始化
				AutoResetEvent signal = new AutoResetEvent(false);
				// The probe reads the weight up to 5 times, 300 ms apart, and stops at the first
				// non-negative reading. After the first failed read it reopens the port once. It
				// runs as a background thread so it cannot keep the process alive.
				Thread thread = new Thread(delegate()
				{
					Thread.CurrentThread.IsBackground = true;
					int i = 0;
					double ls_cur_weigth = -1;
					while (i < 5)
					{
						if (signal == null || n_scale == null)
						{
							break;
						}

						ls_cur_weigth = n_scale.GetWeight();
						if (ls_cur_weigth >= 0)
						{
							break;
						}
						if (i == 0) {
							n_scale.Open(ls_port);
						}
						Thread.Sleep(300);
						++i;
					}
					if (signal != null)
					{
						signal.Set();
					}
				});
				thread.Start();
				// Start-up waits at most 10 seconds for the probe. signal is a captured variable,
				// so setting it to null lets a probe that is still running stop at its next check.
				signal.WaitOne(10000);
				signal.Close();
				signal = null;
			}
			//服务器网络设置
			sql = string.Format("select value from posetup where posid='{0}' and item='SERVER_NAME'", SqlText(ls_localpcname));
			lspos_computer_type = sqlca.GetString(sql);
			// The ini Server value is rewritten, and the file saved, only when posetup holds a
			// valid IP address that differs from the stored one.
			if (base_function.IsIpAddress(lspos_computer_type))
			{
				ls_port = Options.GetString("ServerConfig", "Server");
				if (lspos_computer_type != ls_port)
				{
					Options.SetString("ServerConfig", "Server", lspos_computer_type);
					Options.Save();
				}
			}
			sql = string.Format("select value from posetup where posid='{0}' and item='SERVER_PORT'", SqlText(ls_localpcname));
			lspos_computer_type = sqlca.GetString(sql);
			// The same applies to the port, which is copied only when it is numeric and differs
			// from the ini value.
			if (base_function.IsNumber(lspos_computer_type))
			{
				ls_port = Options.GetString("ServerConfig", "Port");
				if (lspos_computer_type != ls_port)
				{
					Options.SetString("ServerConfig", "Port", lspos_computer_type);
					Options.Save();
				}
			}
			//进入主循环
			try
			{
				// Each pass shows a login window and then the main window. A main window that
				// closes with Retry returns to login, for example to switch users. A cancelled
				// login, or any other result from the main window, leaves the loop.
				while(true)
				{
					// Any window name other than the touch window is normalised to w_maxpos_main.
					// Choosing the touch window also sets IsTouchApplication.
					switch (ss_assname)
					{
						case "w_maxpos_touch":
							IsTouchApplication = true;
							break;
						default:
							ss_assname = "w_maxpos_main";
							break;
					}
					
					if (ss_assname == "w_maxpos_touch")
						ss_winname = "w_login_touch";
					// With a null assembly name, Activator.CreateInstance looks the type up in the
					// executing assembly. The result is an ObjectHandle, so the window must be
					// unwrapped, and the touch login has to be castable to w_login.
					objHandle = System.Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos." + ss_winname);
					ws = (w_login)objHandle.Unwrap();	//登录
					if (ws.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					{ 
						break;
					}
					// The login window passes the user back through its Tag, which therefore has
					// to be set before it returns OK.
					User = ws.Tag.ToString(); 
					objHandle = System.Activator.CreateInstance(null, "Jalmevik.Forest.Maxpos." + ss_assname);
					w_winpos_main wm = (w_winpos_main)objHandle.Unwrap();
					wm.FullScreen = Service;
					result = wm.ShowDialog();
					if (result != System.Windows.Forms.DialogResult.Retry)
					{
						break;
					}

					//隐藏客显
					if (w_display != null)
					{
						w_display.Hide();
					}
				}
			}
			finally
			{
				// The finally block runs even if a window throws, and it releases the browser
				// component of the last login window created.
				if (ws != null)
				{
					ws.WebBrowserUninitialize();
				}
			}
			// -1 is HWND_TOPMOST, which puts the taskbar back in front when the application exits.
			if ((Options.GetString("Main", "fullscreen", "1") == "1" || ss_assname == "w_maxpos_touch") && Environment.OSVersion.Platform == PlatformID.Win32NT)//还原任务栏
			{
				//如果是全屏，则应用程序结束后重启窗口任务条
				SetWindowPos(handle, -1, 0, 0, 0, 0, 3);
			}
			timer.Dispose();
		}
		/// <summary>
		/// Timer callback that connects to the configured server and asks it for an update package.
		/// </summary>
		private static void GetUpdatePackage(object state)
		{
			// The port is taken from Port, then from ServerPort, then defaults to "7296".
			string serverIP = Options.GetString("ServerConfig", "Server");
			// The port is kept under Port (the splash writes it there), ServerPort in older files.
			string serverPort = Options.GetString("ServerConfig", "Port", Options.GetString("ServerConfig", "ServerPort", "7296"));
			//相关设备初始化
			HttpConnection zg = new HttpConnection();
			zg.ServerName = serverIP;
			zg.ServerPort = serverPort;
			// Every failure is swallowed, including a failed Connect. An exception escaping a
			// thread-pool timer callback would end the process, and the next hourly tick simply
			// tries again.
			try
			{
				//连接失败退出
				if (!zg.Connect())
					throw new WarningException("服务器连接失败");
				zg.GetUpdatePackage();
			}
			catch
			{
			}
			finally
			{
				zg.Close();
			}
		}
		//SQL文本转义
		internal static string SqlText(string value)
		{
			if (value == null) return string.Empty;
			return value.Replace("\\", "\\\\").Replace("'", "''");
		}
	}
}
