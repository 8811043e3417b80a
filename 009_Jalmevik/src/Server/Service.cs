/*
 * Runs a service host for a ForestServer. InitService loads INI and database settings, retries
 * every second until a database named puma opens, builds the list of corps to serve, and then
 * hands periodic jobs to MassTimer. Most jobs take a per-corp g.xdic that earlier jobs fill in, so
 * the branch, secret and system_config values set by ReadServiceConfigTimerWrapper feed the
 * smart-data, price-tag, token and update jobs. Static state (sys_config, __sys_token, the shared
 * sqlcnn connection, LastReadTime) is shared by all timer threads, and YES/NO strings stop
 * overlapping runs. Many steps branch on the module file name, chiefly puma and tiger, and
 * watchdog jobs restart the database, sibling services or this service itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Net;
using System.Text;
using System.Data;
using System.ServiceProcess;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Jalmevik;
using Jalmevik.Mass;
using Jalmevik.Forest;
using G = g;
using X = Jalmevik.xsec;

namespace Server
{
	/// <summary>
	/// Service host whose timer callbacks all run against the per-corp dictionaries that
	/// ReadServiceList places in MassTimer.HandleCorps; the static fields at the end are shared
	/// across every callback and thread.
	/// </summary>
	internal class Service : UnimassService<ForestServer<Token>>
	{
		#region 定制连接参数
		protected override int ListenPort 
		{ 
			get
			{
				return Options.GetInt32("Main","ListenPort",7296);
			}
			
		}
		#endregion

		#region 实例
		/// <summary>
		/// Process entry point: sets the VIP device value before anything else runs, then gives a
		/// new Service instance to Massrock.Start, which drives InitService and the service
		/// lifetime.
		/// </summary>
		private static void Main()
		{
			Maxvip.VipDevice.Value = "<vip-device-id>";
				
			// Run
			Massrock.Start(new Service(), 7396);
		}
		#endregion

		#region 服务信息
		/// <summary>
		/// DBMSProcessTimerWrapper lowercases ServiceName to choose which sibling services it
		/// watches, so this value selects that list.
		/// </summary>
		public Service() { this.ServiceName = "Puma"; }
		#endregion
		
		#region 服务控制
		/// <summary>
		/// Order matters here: the application key must be set before base.InitService, sys_config
		/// must be filled before the database loop and ReadServiceList read it, and ReadServiceList
		/// must fill MassTimer.HandleCorps before the per-corp timers start.
		/// </summary>
		protected override void InitService()
		{
			String ls_id;
			String table_code = String.Empty;
			String message=String.Empty;
			
			
			// Key
			BaseConnection.ApplicationKey = "<application-key>";
			
			
			// Init service
			base.InitService();
			
			
			// Fills sys_config from the INI file and, when reachable, the newest poslist row; it
			// creates _sqlcnn if it is still null, so the connection loop below starts from a
			// configured object.
			InitSystemConfig();
			
			#region 启动定时器
			// The database watchdog starts before the blocking connection loop, so a stopped
			// MariaDB service can be started by the watchdog while the loop keeps retrying; the
			// debug.disableservicecheck setting turns this off.
			if (!g.xcfg.Default.GetBoolean("debug.disableservicecheck",false))
			{
				MassTimer.StartTimer(DBMSProcessTimerWrapper,79,20);
			}
			#endregion

			// The service reports itself unauthorized until a full ReadServiceConfigTimerWrapper
			// pass sets IsAuthorizated back to true at its end, or the puma branch of
			// ReadSystemMessageTimerWrapper finds a matching sys_token row.
			IsAuthorizated = false;
			Errmsg = "数据库服务器未连接！";
			
			#region 连接数据库
			// Counts failed attempts only for the log text; the first failure logs attempt 0, the
			// third logs attempt 2.
			Int32 li_i =0;
			// Loops with no limit: InitService does not return until a connection opens on a
			// database whose name, lowercased, is puma.
			while(true)
			{
				try
				{
					g.xlog.write("开始连接数据库.....");
					// A connection that was nulled by a failed attempt, or that has no DBMS set,
					// is replaced with a fresh SQLDbConnection, so each retry starts from a newly
					// configured object.
					if(_sqlcnn == null || _sqlcnn.DBMS==null || _sqlcnn.DBMS==String.Empty) _sqlcnn= new SQLDbConnection();
					_sqlcnn.Open();
					// A successful open on the wrong database is treated like a connection
					// failure: the exception falls into the catch below and the loop retries after
					// one second.
					if(_sqlcnn.Database.ToLower() !="puma") throw new ServerWarningException("服务器"+_sqlcnn.Database+"配置错误!");
				}
				catch (Exception e)
				{
					// Dropping the connection makes the check above build a new one on the next
					// pass instead of reusing a half-open object.
					_sqlcnn= null;
					try
					{
					g.xlog.write("第"+li_i.ToString()+"次连接数据库失败......");
					}catch{}
					li_i++;
					Console.WriteLine(e.Message);
					Thread.Sleep(1000);
					continue;
				}
				break;
			}
			g.xlog.write("数据库连接成功！");
			#endregion
			
			Errmsg = "数据库服务器未连接！";
			// Read service list
			try
			{
			// A failure here is only printed; the timers below still start, and
			// MassTimer.HandleCorps keeps whatever value it already had.
			ReadServiceList();
			}catch(Exception e ){Console.WriteLine(e.Message + "\r\n" + e.StackTrace);}
			
			#region 启动定时器
			// Per-corp jobs: the configuration reader runs first in this list, and later jobs such
			// as GenerateSmartDataTimerWrapper return early until it has put sys_config into their
			// cfg.
			MassTimer.StartTimer(this.ReadServiceConfigTimerWrapper,300,0);
			MassTimer.StartTimer(this.ReadSystemMessageTimerWrapper,1200,3);
			MassTimer.StartTimer(this.GenerateSmartDataTimerWrapper,300);
			MassTimer.StartTimer(RegisterServiceInfo,600,5);
			MassTimer.StartTimer(GetDBUpdateScript,600,5);
			MassTimer.StartTimer(GetUpdatePackage,1200,5);
			MassTimer.StartTimer(SendCommodityPriceTag,300,20);
			// MemoryClean and DBMSProcessTimerWrapper carry MassTimer(TraverseCorp=false), unlike
			// the other jobs started here.
			MassTimer.StartTimer(MemoryClean,120,3);
			#endregion
			
				
			// Waiting service started
			Thread.Sleep(200);

		}

		/// <summary>
		/// Win32 SetThreadExecutionState; MemoryClean uses it so the machine and display are kept
		/// from going idle while the service runs.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState")]
		static extern uint SetThreadExecutionState(ExecutionFlag flags);
		[FlagsAttribute]
		enum ExecutionFlag : uint
		{
			/// <summary>
			/// ES_SYSTEM_REQUIRED, ES_DISPLAY_REQUIRED and ES_CONTINUOUS; with the continuous flag
			/// the request stays in force until changed, instead of only resetting the idle timer
			/// once.
			/// </summary>
			System = 0x00000001,
			Display = 0x00000002,
			Continus = 0x80000000,
		}
		/// <summary>
		/// The wake request is sent only on Windows NT platforms; the forced full garbage
		/// collection runs on every platform.
		/// </summary>
		[MassTimer(TraverseCorp=false)]
		static void MemoryClean(g.xdic cfg)
		{
			if(Environment.OSVersion.Platform == PlatformID.Win32NT) SetThreadExecutionState(ExecutionFlag.System | ExecutionFlag.Display  | ExecutionFlag.Continus);
			GC.Collect();
		}
		/// <summary>
		/// Only delegates to the base class; no timers or connections are torn down here.
		/// </summary>
		protected override void ExitService()
		{

			// Stop service
			base.ExitService();
		}
		
		/// <summary>
		/// Builds the static sys_config: MAC, corpid, organ and MisType come from section Main of
		/// the INI file, then the newest 'Puma' poslist row with the normal-state status, if any,
		/// overrides corpid and organ. Any database error is saved and the INI values stand.
		/// </summary>
		public virtual void InitSystemConfig()
		{
			if(_sqlcnn == null) _sqlcnn = new SQLDbConnection();
			sys_config["Mac"] = base_function.GetMac();
			sys_config["corpid"] = Options.GetString("Main","CorpID");
			sys_config["organ"] = Options.GetString("Main","Organ");
			MisType = sys_config["MisType"] = Options.GetString("Main","MisType");
			// Path of this module's own INI file; GenerateSmartDataTimerWrapper falls back to it
			// when a per-organ INI file is missing.
			sys_config["iniFile"] = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			// Works on a clone so the shared connection is neither opened nor disposed here; the
			// using block disposes only the clone.
			using(SQLDbConnection conn = sqlcnn.Clone() as SQLDbConnection)
			{
				try
				{
					conn.Open();
					// order by moditime desc limit 1 picks the most recently modified row when
					// several exist.
					String ls_sql = "select * from poslist where type='Puma' and statu='正常' order by moditime desc limit 1";
					List<g.xdic> dics = conn.GetSQLJSon(ls_sql);
					g.xdic dic = dics.FirstOrDefault();
					if(dic != null)
					{
						// corpid and organ are overwritten only when a row exists, so an empty
						// poslist leaves the INI values in place.
						sys_config["corpid"] = dic.GetString("corpid");
						sys_config["organ"] = dic.GetString("posid");
					}
				}
				catch(Exception e)
				{
					g.xerr.save_exception(e);
				}
			}
		}
		#endregion

		#region __ServiceList
		/// <summary>
		/// Exposes the corp list that ReadServiceList assigns to MassTimer.HandleCorps.
		/// </summary>
		public static IEnumerable<g.xdic> __ServiceList
		{get{return MassTimer.HandleCorps;}}
		/// <summary>
		/// Lazily loads data\UpgradeInfo.json on first read, creating the data folder if needed.
		/// Keys are lowercased and only values that are JSON arrays are kept, each converted to a
		/// list of g.xdic. A missing file, or a parse or cast error, leaves the dictionary empty or
		/// partly filled, since errors are swallowed. No lock guards the first load.
		/// </summary>
		public static ConcurrentDictionary<string,List<g.xdic>> UpgradeInfo
		{
			get
			{
				if(__UpgradeInfo == null)
				{
					String ls_file = NoName.ApplicationPath + "\\data\\";
					if(!Directory.Exists(ls_file)) Directory.CreateDirectory(ls_file);
					ls_file += "UpgradeInfo.json";
					__UpgradeInfo = __UpgradeInfo  ?? new ConcurrentDictionary<string, List<g.xdic>>();
					if(File.Exists(ls_file))
					{
						try
						{
							String ls_result = File.ReadAllText(ls_file);
							G.xdic dic = G.xjson.to_object(ls_result) as G.xdic;
							foreach(var item in dic)
							{
								if(item.Value != null && item.Value is Object[])
								{
									// Example: a key "Tiger" with an array of two objects is
									// stored under "tiger" as a two-element list; a key whose
									// value is a string is skipped.
									__UpgradeInfo[item.Key.ToLower()] = (item.Value as Object[]).Cast<g.xdic>().ToList();
								}
							}
						}catch{}
					}
				}
				return __UpgradeInfo;
			}
			// Assigning null makes the next read load the file again.
			set
			{
				__UpgradeInfo = value;
			}
		}
		#endregion
		
		#region 服务任务
		#region 读取服务配置信息
		/// <summary>
		/// Refreshes one corp's cfg: chooses a connection by module name, reads branch and secret,
		/// may copy system_config from the ServerConfig source, rebuilds cfg's sys_config map and
		/// organ details, then starts or restarts the Tuno server when a secret is known. Only a
		/// run that reaches the end sets IsAuthorizated; an uncaught exception, or the early return
		/// for modules with no os_name, skips it.
		/// </summary>
		protected void ReadServiceConfigTimerWrapper(g.xdic cfg)
		{
			String ls_sql = String.Empty;
			String ls_mess = String.Empty;
			String ls_mess2 = String.Empty;
			String ls_temp;
			String ls_temp2;
			String ls_os;
			IForestConnection sqlcnn = null;
			String ls_category = "Main";
			String ls_code = String.Empty;
			String ls_result = String.Empty;
			String ls_appsecrect = String.Empty;
			String ls_branch_id = String.Empty;
			String ls_appsecrect2 = String.Empty;
			Boolean lb_skip = false;
			
			String ls_msh = String.Empty;
			g.xdic rs = null;
			String ls_config_file = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
			
			switch(NoName.ModuleFileName.ToLower())
			{
				case "puma":
					try
					{
						// Puma first tries a clone of the shared connection; if that cannot open,
						// it falls back to a connection described by the ServerConfig section of
						// this module's INI file.
						sqlcnn = Service.sqlcnn.Clone() as SQLDbConnection;
						sqlcnn.Open();
					}catch
					{
						sqlcnn = BaseConnection.GetConnection("", "ServerConfig");
						sqlcnn.Open(ls_config_file,"ServerConfig");
					}
					
					
					break;
				case "tiger":
					sqlcnn = Service.sqlcnn.Clone() as SQLDbConnection;
					// Tiger keeps one database per corp named db plus corpid, for example corpid
					// 500001 reads db500001; its MS row gives the branch, which is copied to all
					// three organ keys.
					sqlcnn.Database="db"+cfg.GetString("corpid");
					sqlcnn.Open();
					ls_sql = "select message from system_config where code='MS'";
					ls_branch_id = sqlcnn.GetString(ls_sql);
					cfg["branch_id"]= ls_branch_id;
					cfg["organ_code"]= ls_branch_id;
					cfg["organ"]= ls_branch_id;
					break;
				default:
					// Other modules take the organ from sys_config and then skip every database
					// step below (lb_skip), reading only a stored secret.
					cfg["organ"] = sys_config["organ"];
					cfg["branch_id"] = sys_config["organ"];
					cfg["organ_code"] = sys_config["organ"];
					try
					{
						// Reads the list that WriteAppSecrect stores under the same two keys and
						// picks the entry whose corpid and organ match this cfg; organ is compared
						// with branch_id, which was set to sys_config's organ just above. Any
						// failure leaves AppSecrect unset.
						ls_result = X.getstore("AppSecrectList","jalmevik");
						Object[] sys_token = G.xjson.to_object(ls_result) as Object[];
						Object s1 = sys_token.FirstOrDefault(row=>(row as g.xdic).GetString("corpid")==cfg.GetString("corpid") 
						                                         && (row as g.xdic).GetString("organ")==cfg.GetString("branch_id"));
						if(s1!=null) cfg["AppSecrect"] = (s1 as g.xdic).GetString("AppSecrect");
					}catch{}
					lb_skip = true;
					break;
			}
			
			if(!lb_skip)
			{
			if(NoName.ModuleFileName.ToLower() == "puma")
			{
				ls_sql = "select message from system_config where code='MS'";
				// If the MS row cannot be read, branch_id and organ_code become empty strings,
				// while organ always comes from sys_config.
				try{ls_branch_id = sqlcnn.GetString(ls_sql);}catch{}
				cfg["branch_id"]= ls_branch_id;
				cfg["organ_code"]= ls_branch_id;
				cfg["organ"] = sys_config["organ"];
			}
			
			
			
			
			// The database secret fills cfg only when cfg has none yet; ls_result keeps the raw
			// value because the refresh test below checks whether it was empty.
			ls_sql = "select message from system_config where code='AppSecrect'";
			try
			{
				ls_result = sqlcnn.GetString(ls_sql);
				if(cfg.GetString("AppSecrect") == String.Empty && ls_result != String.Empty) cfg["AppSecrect"] = ls_result;
			}catch{}
			
			
			g.xdicstring cfg_config = cfg["sys_config"] as g.xdicstring;
			cfg_config = cfg_config ?? new g.xdicstring();
			// A copy from the ServerConfig source runs when the database held no secret, when cfg
			// has fewer than 8 keys, or, for puma, when the last copy is more than 20 minutes old.
			// Example: LastReadTime 10:00 and now 10:25 gives a cutoff of 10:05, which is later,
			// so the copy runs.
			if(ls_result == String.Empty || (cfg==null || cfg.Keys.Count<8) ||
			   (NoName.ModuleFileName.ToLower() == "puma"
			    && LastReadTime < DateTime.Now.AddMinutes(-20)
			   )
			  )
			{
				// Puma copies from the connection named by the INI ServerConfig section; other
				// modules use a clone pointed at cfg's Database value.
				IForestConnection sqlcnn3 = null;
				switch(NoName.ModuleFileName.ToLower())
				{
					case "puma":
						sqlcnn3 = BaseConnection.GetConnection("", "ServerConfig");
						break;
					default:
						sqlcnn3 = Service.sqlcnn.Clone() as SQLDbConnection;
						sqlcnn3.Database=cfg.GetString("Database");
						break;
				}
				
				
				// The copy runs on a background thread and the caller waits at most 20 seconds, so
				// a hung remote source cannot hold this timer longer; a late thread still runs to
				// completion on its own.
				AutoResetEvent signal1 = new AutoResetEvent(false);
				new Thread(()=>{
				          	Thread.CurrentThread.IsBackground = true;
							try
							{
								using(sqlcnn3)
								{
								sqlcnn3.Open();
								// Version_DB is left out so the remote row cannot overwrite the
								// local schema version that GetDBUpdateScript maintains.
								ls_sql = "select * from system_config where code not in ('Version_DB')";
								List<g.xdic> dics = sqlcnn3.GetSQLJSon(ls_sql);
								if(dics!=null)
								{
									// The existence check and table creation run on the local
									// connection of the enclosing method, not on the remote
									// source.
									ls_sql = "select 1 from information_schema.TABLES sysobjects where table_schema='Puma' and table_name='system_config'";
									if(!sqlcnn.Exists(ls_sql))
									{
										// The unique index on (CORPID, CODE) is what lets the
										// replace statement below overwrite an existing code
										// instead of adding a duplicate row.
										ls_sql= "CREATE TABLE SYSTEM_CONFIG\t\t\r\n"
											+"(\r\n"
											+"	ND INT AUTO_INCREMENT PRIMARY KEY,\r\n"
											+"	CORPID VARCHAR(16) NOT NULL,\r\n"
											+"	CODE    VARCHAR(30) NOT NULL,\r\n"
											+"	STATUS  INT NULL,\r\n"
											+"	MESSAGE VARCHAR(500) NULL,\r\n"
											+"	AUTOMATISM_LEN  INT NULL,\r\n"
											+"	TABLE_NAME  VARCHAR(30) NULL,\r\n"
											+"	TABLE_COLUMN    VARCHAR(30) NULL,\r\n"
											+"	TITLE   VARCHAR(20) NULL,\r\n"
											+"	STATE VARCHAR(10) NOT NULL DEFAULT '正常',\r\n"
											+"	TYPE    VARCHAR(10) NULL\r\n"
											+");\r\n"
											+"CREATE UNIQUE INDEX PK_SYSTEM_CONFIG ON SYSTEM_CONFIG(CORPID,CODE);";
										sqlcnn.Execute(ls_sql);
										
									}
									
									// Only puma writes the copied rows locally; LastReadTime moves
									// forward only after the transaction succeeds, so a failed
									// copy is retried on the next run.
									if(NoName.ModuleFileName.ToLower() == "puma")
									{
										ls_sql = ForestJson.to_sql(dics ,"system_config"
						                               ,"replace"
						                               ,""
						                               ,""
						                               ,";"
						                               ,0);
										sqlcnn.ExecuteTransaction(ls_sql);
										LastReadTime = DateTime.Now;
									}
									
								}
								}
							}
							catch(Exception ex)
							{
								g.xerr.save_exception(ex);
							}
							finally
							{
								// The waiting side closes the event and sets the variable to null
								// after its timeout; this lambda captures the same variable, so a
								// late finish sees null and skips Set, and the try covers the gap
								// between Close and the null assignment.
								if(signal1 != null)
								{
									try { signal1.Set(); }catch{}
								}
								
							}
				
				
				}).Start();
				signal1.WaitOne(20000);
				signal1.Close();
				signal1 = null;
			}
			
			// Reads all rows from the local system_config of the connection chosen above; an
			// exception here escapes the method, so the Tuno step and IsAuthorizated below do not
			// run.
			ls_sql = "select * from system_config";
			
			List<g.xdic> sys_configs = sqlcnn.GetSQLJSon(ls_sql);
			foreach(g.xdic dic in sys_configs)
			{
				if(dic.GetString("code").ToUpper()=="VIP_SYSTEM")
				{
					// VIP_SYSTEM is matched in any case; a status of "0" gives NO and any other
					// status, including empty, gives YES.
					cfg["VIP_SYSTEM"] = dic.GetString("status")=="0"?"NO":"YES";
				}
				// Each code becomes a key in cfg's sys_config map with its message as value; if a
				// code appears twice the later row wins.
				cfg_config[dic.GetString("code")] = dic.GetString("message");
			}
			ls_appsecrect = sys_configs.FirstOrDefault(row=>row.GetString("code").ToLower()=="appsecrect")?.GetString("message");
			ls_appsecrect2 = sys_configs.FirstOrDefault(row=>row.GetString("code").ToLower()=="ms")?.GetString("message");
			// A non-empty MS message overrides branch_id, and organ_code follows the same value;
			// an empty message keeps the branch_id set earlier.
			cfg["branch_id"]= ls_appsecrect2==string.Empty?cfg["branch_id"]:ls_appsecrect2;
			cfg["organ_code"]= ls_appsecrect2==string.Empty?cfg["branch_id"]:ls_appsecrect2;
			cfg["system_config"] = sys_configs;
			// A secret already in cfg is kept; otherwise the secret read from system_config is
			// used.
			cfg["AppSecrect"]=cfg.GetString("AppSecrect")==String.Empty?ls_appsecrect:cfg["AppSecrect"];
			cfg["database"] = sqlcnn.Database;
			
			// Copies every column of the organ's sys_organ row (name, centerid) into cfg, and the
			// name also into the sys_config map under its Chinese key.
			ls_sql = string.Format("select name,centerid from sys_organ where code='{0}'",cfg.GetString("organ"));
			try
			{
				sys_configs = sqlcnn.GetSQLJSon(ls_sql);
				if(sys_configs!=null && sys_configs.Count>0)
				{
					foreach(var item in sys_configs.First())
					{
						cfg[item.Key]=item.Value;
						switch(item.Key.ToLower())
						{
							case "name":
								cfg_config["超市名称"] = item.Value.ToString();
								break;
						}
					}
				}
				// ServerList is a comma-joined list of the organ itself and every active organ
				// whose branch_id points at it, excluding nature 4, for example "1001,1002,1003";
				// a comma in it makes GenerateSmartDataTimerWrapper build one file per organ.
				ls_sql = string.Format("select group_concat(code) from sys_organ where (code='{0}' or branch_id='{0}') and state='正常' and nature not in (4)",cfg.GetString("organ_code"));
				cfg_config["ServerList"]=sqlcnn.GetString(ls_sql);
			}catch{}
			
			cfg["sys_config"] = cfg_config;
			// These four keys are copied to the static sys_config, where static code such as the
			// SQLite generator reads RemoveItem; with several corps the last run to pass here
			// wins.
			foreach(String key in new String[]{"eShopType","DebitType","MoreServer","RemoveItem"})
				if(cfg_config.ContainsKey(key)) sys_config[key] = cfg_config[key];
			}
			
			
			if(cfg.GetString("AppSecrect") != String.Empty)
			{
				Velvovio.Logging.Logger.Default.LogLevel = Velvovio.Logging.LogLevel.Info;
				
				String os_name;
				// Maps the module to the name sent to Tuno: snake runs as puma, the four listed
				// modules get an empty name and leave the method at the return below, and any
				// other module uses its own lowercased name.
				switch(NoName.ModuleFileName.ToLower())
				{
					case "snake":
						os_name = "puma"; break;
					case "backup":
					case "bankmis":
					case "lion":
					case "eagle":
						os_name = String.Empty; break;
					default:
						os_name = NoName.ModuleFileName.ToLower(); break;
				}
				
				ls_result = cfg.GetString("AppSecrect");
				
				// This return happens before IsAuthorizated is set, so for those modules
				// authorization comes only from elsewhere.
				if(os_name == String.Empty) return;
				Tuno.TunoServer tuno = cfg["tuno"] as Tuno.TunoServer;
				try
				{
					bool bo_isstart = false;
					// Tuno counts as running when the default Tuno port shows up among
					// connections: on non-Windows systems any active TCP connection whose remote
					// port is that port, and on Windows a netstat -ano line that has ":port" and
					// this process's id.
					if(Environment.OSVersion.Platform != PlatformID.Win32NT)
						bo_isstart = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(x=>x.RemoteEndPoint.Port==Tuno.TunoSocket.default_tuno_port);
					else
					using(Process myProcess = new Process())
					{
						myProcess.StartInfo.FileName = "netstat.exe";
						myProcess.StartInfo.Arguments = "-ano"; 
						myProcess.StartInfo.CreateNoWindow = true;
						myProcess.StartInfo.UseShellExecute = false; 
						myProcess.StartInfo.RedirectStandardOutput = true;
	
						myProcess.Start();
						String[] lines = myProcess.StandardOutput.ReadToEnd().Split('\n');
						int pid = Process.GetCurrentProcess().Id;
						bo_isstart = lines.FirstOrDefault(x=>x.Contains(":"+Tuno.TunoSocket.default_tuno_port) && x.Contains(pid.ToString())) !=null;
					}

					// A new server is built only when none is stored or none is detected and the
					// organ is numeric; corpid and organ are parsed as integers, so a non-numeric
					// corpid throws into the catch below and leaves tuno unset.
					if((tuno == null || !bo_isstart) && cfg.GetString("organ").IsNumber())
					{
						tuno?.Stop();
						tuno = null;
						tuno = new Tuno.TunoServer(int.Parse(cfg.GetString("corpid")),int.Parse(cfg.GetString("organ")),os_name,ls_result);
						tuno.Start();
						cfg["tuno"] = tuno;
					}
					
				}catch(Exception e)
				{
				tuno = null;
				
					Console.WriteLine("tuno server starts failed: " + e.Message);
					g.xerr.save_exception(e,true);	
				}
			}
				
			// Reached after a complete pass, whether or not the Tuno server started.
			Jalmevik.Forest.UnimassService<ForestServer<Token>>.IsAuthorizated = true;
		}
		#endregion

		/// <summary>
		/// Applies pending database update packages: reads the current Version_DB, asks VendorApi
		/// which updates exist, downloads and runs each newer "updateNNNN" package in the order
		/// returned, and records each version in system_config. Non-puma modules then report the
		/// last applied version back to VendorApi from the finally block.
		/// </summary>
		protected void GetDBUpdateScript(g.xdic cfg)
		{
			String ls_mess2 =String.Empty;
			String ls_mess;
			String ls_version=string.Empty;
			String ls_version2 = String.Empty;
			String ls_app = NoName.ModuleFileName.Replace(".exe","").ToLower();
			String ls_appname;
			String ls_file;
			String ls_sql = String.Empty;
			String ls_update= String.Empty;
			String ls_result = String.Empty;
			String ls_url = String.Empty;
			String ls_sourcefile=string.Empty;
			String ls_data_path=string.Empty;
			String ls_organ=String.Empty;
			String ls_lastdate = String.Empty;
			String ls_version_db;
			String CorpID = cfg.GetString("corpid");
			
			// A fresh connection with default settings, opened outside the try, so an open failure
			// leaves the method straight to the timer.
			SQLDbConnection sqlcnn = new SQLDbConnection();
			sqlcnn.Open();
			
			
			try
			{
				// These early returns still pass through the finally block, which reports nothing
				// because ls_version2 is still empty.
				if(!sqlcnn.IsConnected) return ;
				if(!CorpID.IsNumber()) return ;
				
#region 版本
				// Puma updates its own puma database; every other module updates the corp database
				// db plus corpid.
				sqlcnn.Database=ls_app=="puma"?"puma":"db"+CorpID;
				
				if(ls_app=="puma")
				{
					if(!sqlcnn.ExistsTable("system_config"))
					{
						ls_sql = "CREATE TABLE SYSTEM_CONFIG\t\t\r\n"
							+"(\r\n"
							+"	ND INT AUTO_INCREMENT PRIMARY KEY,\r\n"
							+"	CORPID VARCHAR(16) NOT NULL,\r\n"
							+"	CODE    VARCHAR(20) NOT NULL,\r\n"
							+"	STATUS  INT NULL,\r\n"
							+"	MESSAGE VARCHAR(100) NULL,\r\n"
							+"	AUTOMATISM_LEN  INT NULL,\r\n"
							+"	TABLE_NAME  VARCHAR(30) NULL,\r\n"
							+"	TABLE_COLUMN    VARCHAR(30) NULL,\r\n"
							+"	TITLE   VARCHAR(20) NULL,\r\n"
							+"	STATE VARCHAR(10) NOT NULL DEFAULT '正常',\r\n"
							+"	TYPE    VARCHAR(10) NULL\r\n"
							+");\r\n"
							+"CREATE UNIQUE INDEX PK_SYSTEM_CONFIG ON SYSTEM_CONFIG(CORPID,CODE);";
						sqlcnn.Execute(ls_sql);
					}
					
					ls_sql = "select message from system_config where code='Version_DB'";
					ls_version_db = sqlcnn.GetString(ls_sql);
					
					// A missing or non-numeric version is treated as "0000", so every package the
					// server lists is applied.
					if(ls_version_db == String.Empty) ls_version_db = "0000";
					if(!ls_version_db.IsNumber()) ls_version_db = "0000";
				}
				else
				{
					ls_sql = "select message from system_config where code='MS'";
					ls_organ = sqlcnn.GetString(ls_sql);
					ls_sql = "select message from system_config where code='Version_DB'";
					ls_version_db = sqlcnn.GetString(ls_sql);
					
					if(ls_version_db == String.Empty ) ls_version_db = "0000";
					if(!ls_version_db.IsNumber()) ls_version_db = "0000";
				}
				
#endregion
				
				ls_version = ls_version_db;
				ls_file = NoName.ApplicationFullPath;
				zgFile fi= base_function.GetFileInfo(ls_file);
				ls_data_path = NoName.ApplicationPath+"\\temp\\update\\";
				ls_sourcefile =NoName.ApplicationPath+"\\temp\\script\\";
				ls_lastdate = fi.moditime.ToString("yyyy-MM-dd HH:mm:ss");

				ls_lastdate = "2000-01-01 00:00:00";
				
				ls_url = ServerInfo.VendorApi + "/v4_1/lion/GetDBUpdateScript";
				
				g.xdic dic = new g.xdic();
				dic["version"] = ls_version;
				// Only the current version is sent; an empty or null reply means nothing to do.
				ls_result = n_httpobject.GetWebMethodResult(ls_url,"POST",null,G.xjson.to_string(dic));
				if(ls_result == null || ls_result == String.Empty) return ;
				if(!Directory.Exists(ls_sourcefile)) Directory.CreateDirectory(ls_sourcefile);
				dic = G.xjson.to_object(ls_result) as g.xdic;
				String[] arr_database = dic.GetString("data").Split(';');
				
				foreach(String item3 in arr_database)
				{
					
					if(item3 == string.Empty) continue;
					if(!item3.StartsWith("update")) continue;
					// Versions are compared as strings, which matches numeric order only while
					// both have the same width; with version "0010", update0009 and update0010 are
					// skipped and update0011 is applied.
					if(String.Compare(item3.Replace("update",""),ls_version)<=0) continue;
					
					ls_file = item3 + ".suf";
					ls_data_path = NoName.ApplicationPath+"\\temp\\"+ls_file;
					// An older download with the same name is removed so the package file comes
					// from this download.
					if(File.Exists(ls_data_path)) File.Delete(ls_data_path);
					
					ls_url = ServerInfo.VendorApi + "/sqlupdate/"+item3+".suf";
					Console.WriteLine(ls_url);
					
					
					bool li_ret = n_httpobject.DownloadFile(ls_url,ls_data_path);
					// Puma runs only the sqlupdate part of a package against puma; other modules
					// run every listed object category against the current database.
					if(ls_app == "puma")
						ls_result = sqlcnn.ExecuteZipPackage(ls_data_path,ref ls_sourcefile,"<zip-password>","sqlupdate",string.Empty,"puma");
					else
						ls_result = sqlcnn.ExecuteZipPackage(ls_data_path,ref ls_sourcefile,"<zip-password>","table,view,sqlupdate,func,proc,report,trigger",string.Empty,"");
					// A non-empty result is an error text; throwing stops the remaining packages,
					// and the finally block still reports the last version that did succeed.
					if(ls_result !=string.Empty) throw new Exception(ls_result);
					
					
					
					// On the first package only, a Version_DB row with "0000" is created when the
					// database has a commodity table and no such row yet, so the update statement
					// that follows has a row to change.
					if(ls_update == String.Empty)
					ls_update += string.Format("insert into system_config(corpid,code,status,message)\r\n\t\t\t\t\t\t\t\tselect '{0}','Version_DB',1,'0000' from information_schema.TABLES sysobjects \r\n"
										+"\t\t\t\t\t\t\t\t\twhere table_schema like (case when database() = 'information_schema' then '%' else database() end)\r\n"
										+"\t\t\t\t\t\t\t\t\tand table_name='commodity'\r\n"
										+"\t\t\t\t\t\t\t\t\tand not exists(select 1 from system_config where code='Version_DB');",CorpID);
					// ls_update is never cleared, so each later transaction repeats the earlier
					// statements before its own; the final update leaves the newest version in
					// place.
					ls_update += string.Format("update system_config set message='{0}' where code='Version_DB';",item3.Replace("update",""));

					
					if(ls_update !=string.Empty) sqlcnn.ExecuteTransaction(ls_update);
					ls_version2 = item3.Replace("update","");
					// Puma never reports its version, because an empty ls_version2 skips the
					// report below.
					if(ls_app == "puma") ls_version2 = string.Empty;
					
					// The extraction folder is emptied and removed after each package, so the next
					// package starts from an empty folder.
					if(Directory.Exists(ls_sourcefile) && ls_sourcefile != string.Empty)
					{
						base_function.DeleteFile(ls_sourcefile,"*.*");
						base_function.DeleteDirectory(ls_sourcefile);
					}
				}
			}catch(Exception ex)
			{
				Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
				// The error is printed and then passed on to the timer after the finally block has
				// cleaned up and reported.
				throw ;
			}finally
			{
				if(Directory.Exists(ls_sourcefile) && ls_sourcefile != string.Empty)
				{
					base_function.DeleteFile(ls_sourcefile,"*.*");
					base_function.DeleteDirectory(ls_sourcefile);
				}
#region 上报更新
				try
				{
					// Reports the corp, the organ read from the MS row, and the last version
					// applied in this run.
					if(ls_version2 != String.Empty)
					{
						
						g.xdic map = new g.xdic();
						map["corpid"] = CorpID;
						map["version"] = ls_version2;
						map["organ"] = ls_organ;
						ls_url = ServerInfo.VendorApi + "/v4_1/Service/UpdateScriptVersion";
						ls_result = n_httpobject.GetWebMethodResult(ls_url,"POST",null,G.xjson.to_string(map));
					}

				}catch{}
#endregion
				
				
			}
			
		}
		#endregion

		#region 同步VIP信息
		/// <summary>
		/// Hands VIP data from this corp's database to a remote card server. A store whose organ
		/// has a centerid uses the ZBSERVER address unless VIP_SYSTEM with status 1 is set; a store
		/// without one needs VIP_SYSTEM with status 0 and an active RemoteCardServer row, whose
		/// TABLE_COLUMN, or the prinelix.ini file, gives the server.
		/// </summary>
		public static void VipInfoTrafficWrapper(g.xdic cfg)
		{
			String ls_main = String.Empty;
			SQLDbConnection sqlcnn = Service.sqlcnn.Clone() as SQLDbConnection;
			String ls_sql = String.Empty;
			String ls_corpid = String.Empty;
			String ls_organ = String.Empty;
			String ls_centerid = String.Empty;
			String ls_status = String.Empty;
			
			String vip_table = String.Empty;
			String vip_column = String.Empty;
			String vip_server = String.Empty;
			String vip_port = "7295";
			String vip_corpid = String.Empty;
			
			StringBuilder builder = new StringBuilder();
			
			ls_corpid = cfg.GetString("corpid");
			ls_organ = cfg.GetString("organ");
			// No organ means no store to sync, so nothing is opened beyond the clone.
			if(ls_organ == String.Empty) return;
			sqlcnn.Database = "db"+ls_corpid;
			sqlcnn.Open();
			
			ls_sql = string.Format("select centerid from sys_organ where code='{0}'",ls_organ);
			ls_centerid = sqlcnn.GetString(ls_sql);
			if(ls_centerid != string.Empty)
			{
				ls_sql = "select 1 from system_config where code='VIP_SYSTEM' and status=1";
				ls_status = sqlcnn.GetString(ls_sql);
				// Any VIP_SYSTEM row with status 1 stops the sync for a store that has a centerid.
				if(ls_status != string.Empty) return ;
				ls_sql = "select message from system_config where code='ZBSERVER'";
				vip_server = sqlcnn.GetString(ls_sql);
			}
			else
			{
				ls_sql = "select 1 from system_config where code='VIP_SYSTEM' and status=0";
				ls_status = sqlcnn.GetString(ls_sql);
				if(ls_status == string.Empty) return ;
				
				ls_sql = "select TABLE_NAME,TABLE_COLUMN from system_config where code='RemoteCardServer' and status=1 and message='YES'";
				g.xdic dic = sqlcnn.GetSQLJSon(ls_sql).FirstOrDefault();
				if(dic == null) return ;
				vip_table = dic.GetString("table_name");
				vip_server = dic.GetString("table_column");
				ls_main = NoName.ApplicationPath+"\\prinelix.ini";
				// The INI file is read only when the row left the server empty; its port, default
				// 7295, is used below.
				if(vip_server == string.Empty && File.Exists(ls_main))
				{
					OptionCarry cfg2 = new OptionCarry(ls_main);
					vip_server = cfg2.GetString("RemoteCardServer","Server");
					vip_port = cfg2.GetString("RemoteCardServer","Port","7295");
				}
			}
			// A server value with no port gets one appended, so host becomes host:7295 when no
			// other port was configured.
			if(vip_server.IndexOf(":")<0) vip_server = vip_server + ":" + vip_port;
			using(BaseConnection conn = BaseConnection.GetConnection(""))
			{
			conn.Open(vip_server);
			// The remote corp id comes from unpointx.system_config on the VIP server; the session
			// then switches to that corp's db database, and an empty value aborts with an
			// exception.
			ls_sql = "select message from unpointx.system_config where code='corpid'";
			vip_corpid = conn.GetString(ls_sql);
			if(vip_corpid == string.Empty) throw new Exception("VipInfoTraffic系统配置错误!");
			conn.Database = "db"+vip_corpid;
			switch(vip_table)
			{
				case "正禾软件":
					break;
			}
			Jalmevik.OnlinePay.n_onlinepay_prinelix interface1 = new Jalmevik.OnlinePay.n_onlinepay_prinelix();
			// The interface is set up from the system_config row list that
			// ReadServiceConfigTimerWrapper stored in cfg, then copies between the local and
			// remote connections.
			interface1.Init(cfg["system_config"] as List<g.xdic>);
			interface1.VipInfoTraffic(sqlcnn,conn);
			}
		}
		#endregion

		#region SmartData 生成器 定时运行
		/// <summary>
		/// Decides which INI files, one per organ, to build SQLite data for, and runs the static
		/// generator for each in turn. It needs cfg's sys_config map from
		/// ReadServiceConfigTimerWrapper and returns at once until that exists. The sys_config flag
		/// SmartDataWrapperRunning, shared by all corps, keeps a second run from starting while one
		/// is active.
		/// </summary>
		protected void GenerateSmartDataTimerWrapper(g.xdic cfg)
		{
			String ls_return = String.Empty;
			String iniFile = NoName.ApplicationPath
				+ "\\"+NoName.ModuleFileName+".ini";
			List<String> ls_tt = new List<String>();
			String ls_Lastdate = String.Empty;
			String cur_time=String.Empty;
			String ls_file=String.Empty;
			String ls_dbfile=String.Empty;
			String ls_organ = String.Empty;
			String ls_corpid = String.Empty;
			g.xdicstring cfg_config = new g.xdicstring();
			cfg_config = cfg["sys_config"] as g.xdicstring;
			if(cfg_config == null) return ;
			// Several organs are served when MoreServer is YES or ServerList has a comma; each
			// code of two or more characters maps to ini\code.ini with line breaks removed, for
			// example "1001,1002" gives ini\1001.ini and ini\1002.ini.
			if(cfg_config["MoreServer"] == "YES" || cfg_config["ServerList"].IndexOf(",") >= 0)
			{
				String[] server_list = cfg_config["ServerList"].Split(',');
				foreach(String organ in server_list)
				{
					if(organ.Length<2) continue;
					iniFile = NoName.ApplicationPath
						+ "\\ini\\"+ organ.Replace("\r\n","").Replace("\n","").Replace("\r","") +".ini";
					ls_tt.Add(iniFile);
				}
			}
			else
			{
			ls_tt.Add(iniFile);
			}
			ls_Lastdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			// The busy check comes after the file list is built; the flag is set inside the try
			// and cleared in finally, so an exception cannot leave it stuck at YES.
			if(sys_config["SmartDataWrapperRunning"]=="YES") return;
			try
			{
				sys_config["SmartDataWrapperRunning"]="YES";
				foreach(String ls_item1 in ls_tt)
				{
					G.xdic map = new G.xdic();
					
					IForestConnection conn2 =null;
					
					iniFile = ls_item1;
					String fileName = "";
					OptionCarry cfg2 =null;
					// An existing per-organ file supplies its own Main organ value; when the file
					// is missing, the module INI is used instead, but only if the missing file's
					// name is numeric, which then becomes the organ, so ini\1002.ini being absent
					// still yields organ 1002.
					if(File.Exists(iniFile) )
					{
						cfg2 = new OptionCarry(iniFile);
						map["organ"]=cfg2.GetString("Main","organ");
					}
					else
					{
						cfg2 = new OptionCarry(sys_config["iniFile"]);
						fileName = base_function.GetFileInfo(iniFile).Name;
						if(!base_function.IsNumber(fileName)) {continue;}
						iniFile = sys_config["iniFile"];
						map["organ"] = fileName;
						
						
					}
					Console.WriteLine(iniFile);
					if(NoName.ModuleFileName.ToLower() == "puma")
					{
						map["corpid"] = cfg2.GetString("Main","corpid")==string.Empty?cfg2.GetString("Main","DepartCode"):cfg2.GetString("Main","corpid");
					}
					else
					{
						map["corpid"] = cfg2.GetString("Main","DepartCode")==string.Empty?cfg2.GetString("Main","corpid"):cfg2.GetString("Main","DepartCode");
					}
					// Whatever the INI file holds, corpid ends as this timer's corpid; organ falls
					// back to cfg's organ when the INI gave none.
					map["corpid"] = cfg.GetString("corpid");
					map["organ"] = map.GetString("organ")==string.Empty?cfg.GetString("organ"):map.GetString("organ");
					
					map["centerid"] = cfg.GetString("centerid");
					map["MisType"] = cfg2.GetString("Main","MisType");
					
					// The source connection depends on MisType: jalmevik or empty uses an HTTP
					// connection from the INI ServerConfig section (the tiger module jumps to the
					// tiger case instead), tiger reuses a clone of the shared SQL connection on
					// cfg's database and is reported as jalmevik, and any other type opens an SQL
					// connection configured by the INI file.
					switch(cfg2.GetString("Main","MisType").ToLower())
					{
						case "jalmevik":
						case "":
							if(NoName.ModuleFileName.ToLower() == "tiger") goto case "tiger";
							conn2 = new HttpConnection();
							conn2.Database = "db"+map.GetString("corpid");
							conn2.Open(iniFile,"ServerConfig");
							break;
						case "tiger":
							map["MisType"] = "jalmevik";
							conn2 = sqlcnn.Clone() as SQLDbConnection;
							
							conn2.Database = cfg.GetString("database");
							conn2.Open();
							break;
						default:
							conn2 = new SQLDbConnection();
							conn2.iniFile = iniFile;
							conn2.Open();
							break;
					}
					
					
					
					cur_time = NoName.ApplicationPath + "\\config\\" + map.GetString("corpid")+"\\";
					if(!Directory.Exists(cur_time)) Directory.CreateDirectory(cur_time);
					
					map["ResultFile"] = NoName.ApplicationPath + "\\config\\" + map.GetString("corpid")+"\\Smart.ini";
					// Each organ keeps its own LastDate in config\corpid\Smart.ini under a section
					// named by the organ, defaulting to 2000-01-01 when the file or key is
					// missing.
					map["Lastdate"] = File.Exists(map.GetString("ResultFile"))? new OptionCarry(map.GetString("ResultFile")).GetString(map.GetString("organ"),"LastDate","2000-01-01") : "2000-01-01";
					
					
					if(conn2 == null) continue;
					map["HttpConnection"] = conn2;
					

					// The static overload does the work and its return value is dropped; Join
					// waits for it, so organs are generated one at a time with a one-second pause
					// between them.
					Thread thread = new Thread((map_obj)=>{GenerateSmartDataTimerWrapper(map_obj);});
					thread.IsBackground = true;
					thread.Start(map);
					thread.Join();
					Thread.Sleep(1000);
					
				}
			}
			finally
			{
				sys_config["SmartDataWrapperRunning"]="NO";
			}
		
		
			
		}
		
		/// <summary>
		/// Fills an SQLite file data\[corpid\]organ.sdb from the source connection in
		/// cfg["HttpConnection"]. ReturnType decides the output: "string" collects
		/// insert-or-replace SQL in the returned builder, "json" collects the downloaded file
		/// paths, and any other value writes the rows into the SQLite file. It returns null on any
		/// error, and then Smart.ini's Lastdate is not advanced.
		/// </summary>
		public static object GenerateSmartDataTimerWrapper(object cfg_obj)
		{
			G.xdic cfg1 = cfg_obj as G.xdic;
			String ls_sql = String.Empty;
			String[] instock_type = "门店信息,部门信息,供应商资料,商品类别,批发客户,商品资料,电子称条码,商品条码,尺码颜色,商品尺码颜色,PLU资料,商品特价,商品特供价,商品库存汇总,产品目录,商品订货单,商品拣货单,商品验收单,操作员列表,操作员权限,库存汇总".Split(',');
			
			
			IForestConnection conn2 = cfg1["HttpConnection"] as IForestConnection;
			String sql = String.Empty;
			String ls_tt =String.Empty;
			SQLDbConnection sqlcnn = SQLDbConnection.Create("SQLITE");
			String cur_time=String.Empty;
			String str_type=String.Empty;
			String ls_result = String.Empty;
			String ls_file=cfg1.GetString("ResultFile");
			String ls_Lastdate = String.Empty;
			String result_file = String.Empty;
			String str_where = String.Empty;
			String CorpID = String.Empty;
			String fs_version = "1.0";
			CorpID = cfg1.GetString("corpid");
			String ls_organ;
			
			// Makes sure the folder of Smart.ini exists before OptionCarry reads or saves it.
			cur_time = new FileInfo(ls_file).DirectoryName;
			if(!Directory.Exists(cur_time)) Directory.CreateDirectory(cur_time);
			
			// Puma keeps files directly in data\, other modules in data\corpid\; for example tiger
			// with corpid 500001 and organ 1002 uses data\500001\1002.sdb.
			cur_time = NoName.ApplicationPath + "\\data\\"
				+ (NoName.ModuleFileName.ToLower() == "puma"?"":CorpID+"\\");
			if(!Directory.Exists(cur_time)) Directory.CreateDirectory(cur_time);
			
			sqlcnn.DBFile = cur_time +  cfg1.GetString("organ") + ".sdb";
			OptionCarry occ = new OptionCarry(ls_file);
			StringBuilder builder = new StringBuilder();
			String curdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			try
			{
				if(cfg1.GetString("ReturnType") != "string")
				{
				// A missing database file is created from the EmptyDB.dll template, and Lastdate
				// is reset to 2000-01-01 in cfg and Smart.ini so the new file receives a full
				// export.
				if(!File.Exists(sqlcnn.DBFile) && File.Exists(NoName.ApplicationPath + "\\EmptyDB.dll"))
				{
					File.Copy(NoName.ApplicationPath + "\\EmptyDB.dll",sqlcnn.DBFile,true);
					cfg1["Lastdate"]="2000-01-01";
					occ.SetString(cfg1.GetString("organ"),"Lastdate","2000-01-01");
					occ.Save();
				}
				if(!File.Exists(sqlcnn.DBFile))
					throw new WarningException("SQLite数据库文件不存在!");
				}
				sqlcnn.Open();
				
				ls_Lastdate = cfg1.GetString("Lastdate");
				// An unreadable Lastdate also means a full export from 2000-01-01.
				if(!ls_Lastdate.IsDateTime()) ls_Lastdate = "2000-01-01";
				
				// A file without commodity.corpid or without a comm_sort table is an older layout;
				// it is replaced by the template and fully rebuilt.
				if(cfg1.GetString("ReturnType") != "string" && 
				   (!sqlcnn.TBColumnExists("commodity","corpid")
				   || !sqlcnn.ExistsTable("comm_sort"))
				  )
				{
					sqlcnn.Close();
					File.Delete(sqlcnn.DBFile);
					File.Copy(NoName.ApplicationPath + "\\EmptyDB.dll",sqlcnn.DBFile,true);
					sqlcnn.Open();
					ls_Lastdate = "2000-01-01";
				}
				
				
				
				//============版本维护========================
				if(cfg1.GetString("ReturnType") != "string")
				{
					string ls_version = String.Empty;
					cur_time = "select version from sys_version";
					try	{
					ls_version = sqlcnn.GetString(cur_time);
					}catch{}
					// The file's sys_version must equal fs_version; a mismatch or unreadable table
					// rebuilds it from the template and stamps the current version, so raising
					// fs_version makes every store's file rebuild once.
					if(ls_version != fs_version)
					{
						sqlcnn.Close();
						File.Delete(sqlcnn.DBFile);
						File.Copy(NoName.ApplicationPath + "\\EmptyDB.dll",sqlcnn.DBFile,true);
						sqlcnn.Open();
						ls_Lastdate = "2000-01-01";
						cur_time = "delete from sys_version;";
						sqlcnn.Execute(cur_time);
						cur_time = string.Format("insert into sys_version(version) values('{0}');",fs_version);
						sqlcnn.Execute(cur_time);
					}
				}
				//============================================
			
			
				Jalmevik.Forest.Tools.ShopExchange.ShopExchange shopex = 
					Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(cfg1.GetString("MisType")) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
				shopex.corpid = cfg1.GetString("corpid");
				shopex.organ = cfg1.GetString("organ");
				shopex.centerid = cfg1.GetString("centerid");
				shopex.CreateExtTable(conn2);
				
				G.xlog.write("Start Generate {0}",sqlcnn.DBFile);
				
				// The built-in item list can be replaced by SendItem from the INI file and then by
				// an items value in cfg; the cfg value wins when both are set.
				cur_time = Options.GetString("Main","SendItem");
				if(cur_time != string.Empty) instock_type = cur_time.Split(',');
				
				cur_time = cfg1.GetString("items");
				if(cur_time != string.Empty) instock_type = cur_time.Split(',');
				foreach(String item in instock_type)
				{
					str_type = string.Empty;
					str_type = shopex.GetExchangeWhere(conn2,cfg1.GetString("corpid"),item);
					// Lastdate is passed by reference, so the exchange can change the start date
					// that later items use.
					ls_tt = shopex.GetShopExchangeSyntax(conn2,cfg1.GetString("corpid"),item,ref ls_Lastdate,ref sql,ref str_type);
					// For the prinelix exchange, commodities are limited to those with an active
					// sell_data row for this organ, and a change to either table since Lastdate
					// selects the item.
					if(item == "商品资料" && (shopex.GetType().Name == "ShopExchange_prinelix"))
					{
						String ls_sell_where =String.Format(" and exists(select 1 from sell_data where sell_data.code=commodity.code and sell_data.organ='{0}' and sell_data.state='正常') ",shopex.organ);
						ls_tt = base_function.gf_add_where(ls_tt,ls_sell_where);
						ls_tt = string.Format(@"select commodity.* from commodity inner join sell_data on sell_data.code=commodity.code and sell_data.organ='{1}' and sell_data.state='正常'
							where commodity.moditime>='{0}' or sell_data.moditime>='{0}'",ls_Lastdate,shopex.organ);
					}
					else if((",PROVIDER_PRICE,产品目录,".Contains(","+item+","))
					   && (shopex.GetType().Name == "ShopExchange_prinelix"))
					{
						ls_tt = string.Format(@"select
provider_price.corpid,
provider_price.id,
provider_price.organ,
provider_price.provider,
provider_price.code,
provider_price.costprice,
provider_price.price,
provider_price.memprice,
provider_price.rate,
provider_price.rate_bd,
provider_price.otherrate,
provider_price.busdate,
provider_price.amount,
provider_price.notes,
provider_price.recdate,
provider_price.type,
provider_price.zgcode,
ifnull(p1.state,provider_price.state) as state,
provider_price.kd
from provider_price left join provider_price p1 on p1.code=provider_price.code and p1.provider=provider_price.provider and p1.id=provider_price.id and p1.organ='{1}'
where (provider_price.moditime>='{0}' or p1.moditime>='{0}')
	and provider_price.organ=''
",ls_Lastdate,shopex.organ);
					}
					
					if(ls_tt == string.Empty) {continue;}
					// A syntax block can hold several statements separated by ";" plus CRLF;
					// fragments shorter than 10 characters, such as trailing whitespace, are
					// skipped.
					String[] susql = ls_tt.Split(new string[]{";\r\n"},StringSplitOptions.None);
					
					foreach(String um in susql)
					{
						if(um.Length<10){continue;}
						String fileList = String.Empty;
						result_file = String.Empty;
						// The source table name from the statement is also the default target
						// table; the stock-summary item always maps to shop_stock and sellinfo to
						// sellinfo.
						cur_time = base_function.gf_get_sqltable(um);
						ls_result = cur_time;
						if(item == "库存汇总")
						{
							cur_time = "shop_stock";
						}
						else if(item.ToLower()=="sellinfo")
						{
							cur_time = "sellinfo";
						}
						// RemoveItem must be written with commas around every name, such as
						// ",provider,commodity,", because the lookup searches for ",name,".
						if(sys_config["RemoveItem"].IndexOf(","+cur_time.ToLower()+",")>=0) continue;
						// Maps each source table to the columns copied and, where names differ, to
						// the SQLite table: sys_organ to organ, sys_depart to depart, cur_stock to
						// shop_stock, personnel to zglogin. A table not listed leaves fileList
						// empty and is skipped.
						switch(cur_time.ToLower())
						{
							case "sys_organ":
								fileList = "branch_id,code,name,nature,centerid,state";
								ls_result = "organ";
								break;
							case "sys_depart":
								fileList = "corpid,organ,code,name,grade,nature,branch_id";
								ls_result = "depart";
								break;
							case "provider":
								fileList = "corpid,code,name,jyfs,linkman,fax,phone,handset,address,state";
								break;
							case "commodity":
								fileList = "corpid,code,depart,name,sort,spec,unit,package,conversion,costprice,price,memprice,keepday,nature,provider,style,state,spell";
								break;
							case "comm_barcode":
								fileList = "corpid,barcode,code";
								break;
							case "sh_tld":
								fileList = "corpid,plu,code,zh,pz,cfwb,taxno,bzq,tjq,gdzl,jjfs,gjbz,dzbz,bqh";
								break;
							case "pop_info":
								fileList = "corpid,billid,vip_type,organ,depart,code,spec_price,agio,startdate,starttime,enddate,endtime,minamou_buy,maxamou_buy,amount,low_agio,sum_sell,type,bill_type,kd,remark,moditime";
								break;
							case "cur_stock":
								fileList = "id,depart,code,amount,sum_cost,provider,jyfs";
								ls_result = "shop_stock";
								break;
							case "provider_price" :
								fileList = "corpid,id,provider,code,costprice,rate,otherrate,state,kd";
								break;
							case "specicost_info" :
								fileList = "organ,billid,provider,contractid,code,spec_costprice,startdate,enddate,kd";
								break;
							case "batch_client" :
								fileList = "corpid,code,name,balance,paytime,balatime,baladay,keep_amou,credit_amou,credit,address,reg_money,lience,sendto,corporation,linkman,postcode,fax,phone,handset,bp,email,bank,account,domain,ratepaying,taxnum,manager,ent_type,ent_nature,note,saleto,markets,batches,sales,area1,area2,trucks,cansend,requirer,remark,operator,recdate,state,depart,thfs,kpj,send_tax,ifadd_comm,sort,grade,provider,shop_code,organ_code,moditime";
								break;
							case "client_comm" :
								fileList = "id,client,code,spec_price";
								break;
							case "frame_info" :
								fileList = "organ,depart,code,frame,num_row,num_column,num_side,info,remark,kd,tick,organ_code,moditime";
								break;
							case "order_fath" :
								fileList = "id,provider,busdate,depart,ver_date,recdate";
								break;
							case "order_chi" :
								fileList = "nd,id,code,amount,costprice,price";
								break;
							case "accept_fath":
								fileList = "id,provider,billid,orderid,operator,recdate";
								break;
							case "sellinfo" :
								fileList = "code,amount";
								ls_result = "sellinfo";
								break;
							case "personnel" :
								fileList = "code,name,password";
								ls_result = "zglogin";
								break;
							case "operator_pur" :
								fileList = "type,operator,subapp_id,sub_name,funct,state,kd";
								ls_result = "operator_pur";
								break;
							case "shop_stock" :
								fileList = "organ,depart,code,amount,sum_cost,provider,jyfs,kd";
								ls_result = "shop_stock";
								break;
							case "billdata_fath":
								// Bill tables are filled only when the SQLite file has them and
								// the item is one of the two bill items named here; other items
								// that touch these tables are skipped.
								if(sqlcnn.ExistsTable("billdata_fath")
								   && (item == "商品订货单" || item == "商品拣货单")
								  )
								{
									fileList = "id,provider,contractid,export,import,client,busdate,verifier,ver_date,bill_type,organ_code,appid";
									ls_result = "billdata_fath";
								}
								break;
							case "billdata_chi":
								if(sqlcnn.ExistsTable("billdata_chi")
								   && (item == "商品订货单" || item == "商品拣货单")
								  )
								{
									fileList = "id,code,amount,costprice";
									ls_result = "billdata_chi";
								}
								break;
							case "comm_sort":
								fileList = "corpid,code,name,sale_tax,remark,jdl_dk,jdl_sj,jkv_hyj,discount,pivots,dayout";
								ls_result = "comm_sort";
								break;
							default:
								break;
						}
						if(fileList == string.Empty) {continue;}
						G.xlog.write("Building Table:{0}................",ls_result);
						
						int fd_2 = 0;

						// A target table absent from the SQLite file is skipped rather than
						// created, and RemoveItem is checked again against the target name.
						if(!sqlcnn.ExistsTable(ls_result))
						{
							continue;
						}
						if(sys_config["RemoveItem"].IndexOf(","+ls_result+",")>=0)
						{
							continue;
						}

						object ob = null;
						object[] json = new object[0];
						try
						{
							fd_2 = 0;
							// The query result is returned as file descriptors; a failure saves
							// the SQL and error to Temp\item_timestamp.sql and rethrows, which
							// ends the whole generation with a null result.
							ob = conn2.GetSQLJSon(um,null,"File");
						}catch(Exception e)
						{
                            string sn1 = um + "\r\n\r\nMessage:\r\n" + e.Message + "\r\nStackTrace:\r\n" + e.StackTrace;
                            System.IO.File.WriteAllText(NoName.ApplicationPath + "\\Temp\\" + item + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sql",sn1,Encoding.Default);
                            System.Console.WriteLine(sn1);
                            throw e;
						}
                        // The descriptor list can arrive as a JSON string longer than 5
                        // characters, a list of dictionaries, or an object array; anything else
                        // leaves the list empty and the table gets no rows.
                        if (ob is String && (ob as String).Length>5)
                        {
                            json = (ob as string).to_object() as object[];
                        }
                        else if (ob is List<G.xdic>)
                        {
                            json = (ob as List<G.xdic>).ToArray();
                        }
                        else if (ob is object[])
                        {
                            json = ob as object[];
                        }
						
						foreach(object o1 in json)
						{
							g.xdic file_dic = o1 as g.xdic;
							if(file_dic == null) continue;
							String remote_file =file_dic.GetString("File");
							// A GUID plus the tick count makes each temporary name unique, even
							// for files fetched within the same tick.
							String local_file = NoName.ApplicationPath +"\\Temp\\"+Guid.NewGuid().ToString().Replace("-","")+ "_" + DateTime.Now.Ticks.ToString() + ".txt";
							// A file that cannot be fetched aborts the whole run with a
							// WarningException.
							if(conn2.GetFile(remote_file,local_file))
							{
							try
							{
								ls_tt = local_file;
								ls_tt = base_function.ReadAllFormatText(ls_tt);
								Object[] j1 = ls_tt.to_object() as object[];
								
								
								// For the four listed exchange types, each operator row with a
								// password keeps the original in pwd and has password replaced by
								// SetCryption of code and password; if that call fails the
								// original stays. Other types loop over an empty array and keep
								// personnel rows unchanged.
								if(ls_result == "zglogin")
								{
									foreach(var item3 in (shopex.GetType().Name == "ShopExchange_Wusoft"
									                     || shopex.GetType().Name == "ShopExchange_wuerp"
									                     || shopex.GetType().Name == "ShopExchange_wumisplus"
									                     || shopex.GetType().Name == "ShopExchange_wugenius"
									                     )?j1:new Object[]{})
									{
										g.xdic personnel_dic = item3 as g.xdic;
										if(personnel_dic == null) continue;
										String ls_str = personnel_dic.GetString("password");
										if(ls_str == string.Empty ) continue;
										if(personnel_dic.GetString("nature") != "操作员") continue;
										personnel_dic["pwd"] = ls_str;
										try
										{
											String ls_str2 = base_function.SetCryption(personnel_dic.GetString("code"),ls_str,-1);
											personnel_dic["password"] = ls_str2;
										}catch{}
									}
								}
								else if(ls_result == "operator_pur")
								{
									foreach(var item3 in j1)
									{
										g.xdic operator_pur_dic = item3 as g.xdic;
										if(operator_pur_dic == null) continue;
										// Builds the key column from three fields, so type A,
										// operator 001 and subapp 12 give "A,001,12".
										operator_pur_dic["kd"] = operator_pur_dic.GetString("type")+","
												+ operator_pur_dic.GetString("operator")+","
												+ operator_pur_dic.GetString("subapp_id");
									}
								
								}
								
								if(fileList != string.Empty  && j1!=null && j1.Length>0)
								{
									if(cfg1.GetString("ReturnType") == "string")
									{
										builder.AppendLine(ForestJson.to_sql(j1,ls_result,"insert or replace",fileList,"",";",0));
										fd_2 += j1.Length;
									}else if(cfg1.GetString("ReturnType") =="json")
									{
										builder.AppendLine(local_file.Replace(NoName.ApplicationPath,""));
									}
									else
									{
									// Rows are written with JsonInsertToTable in its update mode,
									// limited to the columns in fileList; its return value is
									// added to the affected-row count.
									fd_2 += sqlcnn.JsonInsertToTable(j1,ls_result,"update",fileList,"");
									}
								}
							}
							finally
							{
								// In json mode the caller gets these paths, so the files are kept;
								// in the other modes they are deleted after use.
								if(cfg1.GetString("ReturnType") != "json") File.Delete(local_file);
							}
							}
							else
							{
								throw new WarningException("数据查询失败!");
							}
						}
						G.xlog.write("Building Table {0} {1} rows affected!",ls_result,fd_2);
					}
				}
				if(sqlcnn.DBObjectExists("billdata_fath"))
				{
					// Keeps ten days of the listed bill types and then removes child lines whose
					// header is gone.
					ls_file = string.Format(@"delete from billdata_fath where busdate< DATE('now', '-10 day', 'localtime') and bill_type in ('商品订货单','商品调拨单','商品配送单','商品退库单','商品移库单','批发出库单');");
					sqlcnn.ExecuteSQL(ls_file);
					ls_file = string.Format(@"delete from billdata_chi where id not in(select id from billdata_fath);");
					sqlcnn.ExecuteSQL(ls_file);
				}
				// Drops promotions and special costs that ended before today, and organ-specific
				// price rows, whose values are already folded into the blank-organ rows by the
				// join above.
				ls_file = string.Format(@"delete from pop_info where enddate<'{0}';"
				                  +"delete from specicost_info where enddate<'{0}';"
				                  +"delete from provider_price where organ<>'';",DateTime.Today.ToString("yyyy-MM-dd"));
				sqlcnn.ExecuteSQL(ls_file);
				// VACUUM rebuilds the SQLite file to reclaim the space freed by the deletes.
				sqlcnn.ExecuteSQL("VACUUM");
				// The stored date is the time taken at the start of the run, so changes made while
				// it ran are picked up again next time.
				cfg1["Lastdate"] = curdate;
				occ.SetString(cfg1.GetString("organ"),"Lastdate",curdate);
				occ.Save();
				G.xlog.write("Finished Generate:{0}!",sqlcnn.DBFile);
				
			}
			catch (Exception ex) 
			{
				// The innermost exception is logged and the full one saved; returning null tells
				// the caller the run failed.
				Exception e = ex.GetBaseException();
				G.xlog.write(e.Message + "\r\n" + e.StackTrace);
				G.xerr.save_exception(ex);
				return  null;
			}
			finally
			{
				try
				{
					sqlcnn.Close();
				}catch{}
			}
			return builder;
		}
		#endregion
		
		 
		#region 发送商品价签
		/// <summary>
		/// 发送商品价签
		/// </summary>
		public static void SendCommodityPriceTag(g.xdic cfg1)
		{
			String ls_sql = string.Empty;
			String ls_type=string.Empty;
			Boolean lb_return=false;
			String ls_url = string.Empty;
			String ls_lastdate = string.Empty;
			String ls_nowdate = string.Empty;
			String ls_result = string.Empty;
			String[] types=null;
			Int32 li_page = 0;
			String iniFile = NoName.ApplicationPath
				+ "\\"+NoName.ModuleFileName+".ini";
			
			String corpid = cfg1.GetString("corpid");
			if(corpid == string.Empty) return;
			// Work runs on a background thread, so the timer returns at once; the cfg dictionary
			// passed in carries the running flag.
			Thread thread = new Thread(
				 (cfg_obj)=>{
						IForestConnection conn1 = sqlcnn.Clone() as SQLDbConnection;
						G.xdic dic = cfg_obj as G.xdic;

						// A send still running keeps its flag: the return comes before the try whose finally clears it.
						if(dic.GetString("IsSendCommodityPriceTagRunning")=="YES")  return;
						try{
							dic["IsSendCommodityPriceTagRunning"] = "YES";
							// Puma reaches the corp database through the INI ServerConfig section;
							// other modules use a clone of the shared connection switched to db
							// plus corpid.
							if(NoName.ModuleFileName.ToLower() == "puma")
							{
								conn1 = BaseConnection.GetConnection("","ServerConfig");
								conn1.Database = "db"+dic.GetString("corpid");
								conn1.Open(iniFile,"ServerConfig");
							}
							else
							{
								conn1.Database = "db"+dic.GetString("corpid");
								conn1.Open();
							}



							if(NoName.ModuleFileName.ToLower() == "puma")
							{
								// Price-tag types are the PriceTagType message plus a fixed
								// default type, both limited to organs with nature 9; the default
								// is dropped when SendMode is NO for the organ. Results are joined
								// with commas, so a message such as "A,B" adds two types.
								ls_sql = string.Format(@"select message from window_config where appname='winpuma' and code='PriceTagType' and organ='{0}'
and exists(select 1 from sys_organ where sys_organ.code='{0}' and sys_organ.nature=9)
union all
select '正禾软件' as message from sys_organ where code='{0}' and nature=9
	and not exists(select 1 from window_config where appname='winpuma' and code='SendMode' and organ='{0}' and message='NO')
",dic.GetString("organ"));
							}
							else
							{
								ls_sql = @"select message from system_config where code='PriceTagType'
union all
select '正禾软件' as message from system_config where code='MS' 
	and not exists(select 1 from window_config where appname='winpuma' and code='SendMode' and organ='"+dic.GetString("organ")+@"' and message='NO')
";
							}
							List<g.xdic> dics = conn1.GetSQLJSon(ls_sql);
							ls_result = string.Join(",",dics.Select(row=>row.GetString("message")));
							types = ls_result.Split(',');
							
							Jalmevik.Forest.PriceTag.n_pricetag pt = null;
							
							// The database server's clock marks when this send started; if it
							// cannot be read, local time is used.
							ls_sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s'); ";
							ls_nowdate = conn1.GetString(ls_sql);
							if(!ls_nowdate.IsDateTime()) ls_nowdate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
							
							foreach(String type in types)
							{
								ls_type = type;
								if(ls_type == string.Empty)
								{
									continue;
								}
								
								
								// Types with no interface or no URL are skipped; the URL falls
								// back to Main/url in the interface's INI file and then to url in
								// a section named after the type.
								pt = Jalmevik.Forest.PriceTag.n_pricetag.GetInterFace(corpid,ls_type);
								if(pt == null)
								{continue;}
								
								pt.corpid = dic.GetString("corpid");
								pt.organ = dic.GetString("organ");
								pt.hc = conn1;
								pt.Init(pt.sys_token);
								
								
								Jalmevik.Forest.OptionCarry opc = new Jalmevik.Forest.OptionCarry(pt.iniFile);
								ls_url = pt.url;
								if(ls_url == String.Empty)
								{
									ls_url = opc.GetString("Main","url");
									if(ls_url == String.Empty) ls_url = opc.GetString(ls_type,"url");
									pt.url = ls_url;
								}
								if(ls_url == string.Empty)
								{
									continue;
								}
								
								// Creates the marker row for this organ and type with 2000-01-01
								// the first time, so the first send covers everything.
								ls_sql = string.Format(@"insert into ms_updown(type,depart,tbname,moditime)
								select 'SendPriceTag','{0}','{1}','2000-01-01' from system_config where code='MS'
									and not exists(select 1 from ms_updown where depart='{0}' and type='SendPriceTag' and tbname='{1}');",
								       dic["organ"],ls_type);
								if(!conn1.ExecuteSQLTransaction(ls_sql)) throw conn1.ex;
								
								// Sending starts 8 minutes before the last recorded time, so items
								// changed near that moment are sent again; for example 10:30:00
								// gives 10:22:00.
								ls_sql = string.Format(@"select date_format(date_add(moditime,interval -8 minute),'%Y-%m-%d %H:%i:%s') as moditime from ms_updown where  type='SendPriceTag' and depart='{0}' and tbname='{1}'",
								                       dic.GetString("organ"),ls_type);
								ls_lastdate = conn1.GetString(ls_sql);
								if(!ls_lastdate.IsDateTime()) ls_lastdate = "2000-01-01";
								// The prinelix interface posts everything in one call and records
								// no new time here; other interfaces send each item page by page.
								switch(pt.GetType().Name)
								{
									case "n_pricetag_prinelix":
										pt.PostCommodityInfo(null,null,ls_lastdate);
										break;
									default:
									
				foreach(String item in pt.items.Split(','))
				{
					if(item == string.Empty)
					{
						continue;
					}
					li_page = 1;
					List<g.xdic> dics1 = null;
					dics1 = pt.GetSendItemObject(conn1,item,pt.organ,ls_lastdate,li_page) as List<g.xdic>;
					
					// Pages start at 1 and continue until an empty or null page; after each
					// accepted page the marker is moved to the start time, and a rejected page
					// throws, which is logged and ends this send.
					while(dics1 != null && dics1.Count>0)
					{
						if(dics1 != null && dics1.Count>0)
						{
							lb_return = pt.PostCommodityInfo(item,dics1,ls_lastdate);
							if(lb_return)
							{
								ls_sql = string.Format(@"delete from ms_updown where type='SendPriceTag' and depart='{0}' and tbname='{1}';insert into ms_updown(type,depart,tbname,moditime) values('SendPriceTag','{0}','{1}','{2}');",
								                       dic["organ"],
								                       ls_type,ls_nowdate);
								if(!conn1.ExecuteSQLTransaction(ls_sql)) throw conn1.ex;
							}
							else
							{
								Exception e1 = pt.ex==null?new ServerWarningException("传送失败,原因未知!"):pt.ex;
								throw e1;
							}
						}
						li_page++;
						dics1 = pt.GetSendItemObject(conn1,item,pt.organ,ls_lastdate,li_page) as List<g.xdic>;
					}
				}
				break;
								}
							}

						}
						catch(Exception ex1)
						{
							G.xerr.save_exception(ex1);
							Console.WriteLine(ex1.Message);
						}
						finally
						{
							// Removing the flag lets the next timer run start a new send.
							dic.Remove("IsSendCommodityPriceTagRunning");
						}

				});
				thread.IsBackground = true;
				thread.Start(cfg1);
			
		}
		#endregion
		
		#region 更新动态IP 信息
		/// <summary>
		/// Reports this host to the DDNS update endpoint for each matching token of the corp in
		/// __sys_token: a v6 token only when its CorpID and Organ equal sys_config's, sending just
		/// the IPv6 update; a jalmevik.cc token sends the IPv6 update and then a second update
		/// through ServerInfo.ApiHost. The puma module and an empty organ skip all of this.
		/// </summary>
		protected void UpdateDynamicDNSTimerWrapper(g.xdic cfg)
		{
			String ls_url = String.Empty;
			String ls_result = String.Empty;
			String ls_sql = String.Empty;
			String ls_where = String.Empty;
			String ls_computer = base_function.GetLocalComputerName().ToLower();
			
			if(NoName.ModuleFileName.ToLower() == "puma") return;
			if(cfg.GetString("organ") == string.Empty) return ;
			
			
			String CorpID = cfg.GetString("corpid");
			// Token arrays are stored per corp by ReadSystemMessageTimerWrapper and
			// ReadServiceList.
			Object[] sys_token = __sys_token[CorpID] as Object[];
			String organ = cfg.GetString("organ");
			

			
			IEnumerable<Object> dts = sys_token.Where(row=>(row as g.xdic).GetString("type").ToLower()=="jalmevik.cc"
			                                          || ((row as g.xdic).GetString("type").ToLower()=="v6" && (row as g.xdic).GetString("organ") ==organ));
			foreach(g.xdic dic in dts)
			{
				switch(dic.GetItem("type"))
				{
					case "jalmevik.v6":
					case "v6":
						if(!(dic.GetItem("CorpID") == sys_config["corpid"]
						   && dic.GetItem("Organ") == sys_config["Organ"]
						  )) continue;
						CorpID = sys_config["corpid"];
						organ = sys_config["Organ"];
						try
						{
							// The IPv6 update is sent only when the host has a non-link-local IPv6
							// address; the hash parameter is Helper.hash of corpid and organ
							// joined.
							IPAddress ipv6 = Dns.GetHostAddresses(Dns.GetHostName())
								.Where(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal).FirstOrDefault();
							if(ipv6 != null)
							{
								ls_result = n_httpobject.GetWebMethodResult("http://apiv6.vendor.example/v1/?Action=DDNSUpdateIP&corpid="+CorpID+"&organ="+organ
								          +"&hash="+Jalmevik.Helper.hash(CorpID+organ),"GET");
								Console.WriteLine("UpdateDynamicDNS ipv6:"+ls_result);
							}
						}catch(Exception ex1)
						{
							G.xlog.write("UpdateDynamicDNS (jalmevik.cc) Error: " + ex1.Message);
						}
						// continue skips the ApiHost update below, so v6 tokens only send the IPv6
						// request.
						continue;
					case "jalmevik.cc":
						try
						{
						IPAddress ipv6 = Dns.GetHostAddresses(Dns.GetHostName())
							.Where(x=>x.AddressFamily==System.Net.Sockets.AddressFamily.InterNetworkV6 && !x.IsIPv6LinkLocal).FirstOrDefault();
						if(ipv6 != null)
						{
							ls_result = n_httpobject.GetWebMethodResult("http://apiv6.vendor.example/v1/?Action=DDNSUpdateIP&corpid="+CorpID+"&organ="+organ
							          +"&hash="+Jalmevik.Helper.hash(CorpID+organ),"GET");
							Console.WriteLine("UpdateDynamicDNS ipv6:"+ls_result);
						}
						}catch(Exception ex1)
						{
							G.xerr.save_exception("http://apiv6.vendor.example/v1/?Action=DDNSUpdateIP&corpid="+CorpID+"&organ="+organ
							          +"&hash="+Jalmevik.Helper.hash(CorpID+organ));
							G.xlog.write("UpdateDynamicDNS (jalmevik.cc) Error ipv6: " + ex1.Message);
						}
						break;
					default:
						continue;
				}
				try
				{
					String ls_url2 = ServerInfo.ApiHost+"/v1/?Action=DDNSUpdateIP&corpid="+CorpID+"&organ="+organ
					          +"&hash="+Jalmevik.Helper.hash(CorpID+organ);
					ls_result = n_httpobject.GetWebMethodResult(ls_url2,"GET");
					Console.WriteLine("UpdateDynamicDNS:"+ls_result);
				}catch(Exception ex1)
				{
					G.xlog.write("UpdateDynamicDNS (jalmevik.cc) Error: " + ex1.Message);
				}
				
			}
		}
		#endregion
		
		#region DBMS 服务进程 测试
		/// <summary>
		/// Windows-only watchdog: keeps MariaDB running, checks it once an hour in the 05:00
		/// window, restarts sibling services that stopped or use too much memory, restarts tiger or
		/// puma on too many connections, restarts this service when it cannot reach itself, and
		/// logs when its own memory is high.
		/// </summary>
		[MassTimer(TraverseCorp=false)]
		protected void DBMSProcessTimerWrapper(g.xdic cfg)
		{
			String ls_os="MariaDB";
			ServiceController ck= null;
			Process[] myList = null;
			String errmsg = string.Empty;
			String ls_result = string.Empty;
			Int32 li_i = 0;
			Int32 PID = 0;
			String ls_sql = string.Empty;
			String ls_file = string.Empty;
			List<String> lst_service = new List<string>();
			bool lb_kill = false;
			if(Environment.OSVersion.Platform != PlatformID.Win32NT) return;
			try{GC.Collect();}catch{}
			try
			{
				// With no mysqld process, the MariaDB service is started; the same check repeats
				// just below.
				myList = Process.GetProcessesByName("mysqld");
				if(myList.Length==0)
				{
					
					ck = new ServiceController(ls_os);
					ck.Start();
				}
			}catch{}
			
			ls_os = "MariaDB";
			try
			{
				myList = Process.GetProcessesByName("mysqld");
				if(myList == null || myList.Length == 0)
				{
					
					ck = new ServiceController(ls_os);
					ck.Start();
				}
				else if(DateTime.Now.Hour>=5 && DateTime.Now.Hour<6)
				{
					AutoResetEvent signal1 = new AutoResetEvent(false);
					new Thread(()=>{
					          	Thread.CurrentThread.IsBackground = true;
								try
								{
									ls_sql = "select schema_name from information_schema.SCHEMATA";
									SQLDbConnection conn = sqlcnn.Clone() as SQLDbConnection;
									conn.Open();
									ls_sql = conn.GetString(ls_sql);
								}
								catch
								{
									lb_kill = true;
								}
								finally
								{
									if(signal1 != null)
									{
										try { signal1.Set(); }catch{}
									}
									
								}


					}).Start();
					if(!signal1.WaitOne(8000) || lb_kill == true)
					{
						ck = null;
						try
						{
						ck = new ServiceController("MariaDB");
						ck.Stop();
						}catch{}
						Thread.Sleep(2000);
						foreach (Process prs in myList)
						{
						try
						{
							prs.Kill();;
						}catch{}
						}
						if(ck != null) ck.Start();
					}
					signal1.Close();
					signal1 = null;
				}
			}catch{}
			

			try
			{
				// Reopens the shared connection if the database was restarted or the link dropped.
				if(!sqlcnn.IsConnected) sqlcnn.Open();
			}
			catch{}
			
			// Each service watches the others: tiger watches puma, lion and eagle; puma watches
			// tiger, lion and eagle; lion watches tiger and puma; any other name watches none.
			// This runs only when the app runs as a Windows service.
			switch(this.ServiceName.ToLower())
			{
				case "tiger":
					ls_os="puma,lion,eagle";
					break;
				case "puma":
					ls_os="tiger,lion,eagle";
					break;
				case "lion":
					ls_os="tiger,puma";
					break;
				default:
					ls_os = string.Empty;
					break;
			}
			if(ls_os !=string.Empty && g.xapiwin.app_run_type == g.app_run_type_enum.win_service)
			{
				String[] arr_service = ls_os.Split(',');
				foreach(String item in arr_service)
				{
					if(item == string.Empty) {continue;}
					try
					{
						ck = new ServiceController(item);
						if(ck != null )
						{
							// A service stuck in StopPending has its process killed, tried twice,
							// and a Stopped service is started.
							if(ck.Status == ServiceControllerStatus.StopPending)
							{
								try{Process.GetProcessesByName(item).FirstOrDefault()?.Kill();}catch{}
								try{Process.GetProcessesByName(item).FirstOrDefault()?.Kill();}catch{}
							}
							if(ck.Status == ServiceControllerStatus.Stopped)
							{
							ck.Start();
							}
						}
					}catch{}
					try
					{
						PerformanceCounter pc = new PerformanceCounter("Process",
      "Working Set - Private",
      item);
						float ? bytes = pc?.NextValue();

						// The limit is 1024*1024*500 = 524,288,000 bytes of private working set;
						// above it the process is killed, tried twice, and the service started
						// again.
						if(bytes.Value >= 1024*1024*500)
						{
							G.xerr.save_exception(new Exception("内存溢出,自动重启" + item + "!"));
							try{Process.GetProcessesByName(item).FirstOrDefault()?.Kill();}catch{}
							try{Process.GetProcessesByName(item).FirstOrDefault()?.Kill();}catch{}
							ck?.Start();
						}
					}catch(Exception  ex1)
					{
						Console.WriteLine(ex1.Message);
					}
					
					
				}

				
			}
			try
			{
					ls_file = string.Empty;
					Process myProcess = new Process();
					
					
					myProcess.StartInfo.FileName = "netstat.exe";
					myProcess.StartInfo.Arguments = "-ano"; 
					myProcess.StartInfo.CreateNoWindow = true;
					myProcess.StartInfo.UseShellExecute = false; 
					myProcess.StartInfo.RedirectStandardOutput = true;
					
					myProcess.Start();
					
					String text = myProcess.StandardOutput.ReadToEnd();
					String[] lines = text.Split('\n');
					
					// More than 300 ESTABLISHED lines on :7295 or :7296 in netstat output queue a
					// stop, kill and start of tiger or puma; the two commands are joined with &
					// into one cmd call.
					Int32 li_tcp_cnt = lines.Count(x=>x.Contains(":7295") && x.Contains("ESTAB"));
					if(li_tcp_cnt>300)
					{
						ls_file += (ls_file == string.Empty ? "" : " & ") + string.Format("net stop {0} & net stop {0} & taskkill /f /im {0}.exe & taskkill /f /im {0}.exe & net start {0} ",
                        	                        "tiger");
					}
					li_tcp_cnt = lines.Count(x=>x.Contains(":7296") && x.Contains("ESTAB"));
					if(li_tcp_cnt>300)
					{
						ls_file += (ls_file == string.Empty ? "" : " & ") + string.Format("net stop {0} & net stop {0} & taskkill /f /im {0}.exe & taskkill /f /im {0}.exe & net start {0} ",
                        	                        "puma");
					}
					
					myProcess.WaitForExit();
					myProcess.Close();
					
					// The restart is skipped on three machines identified by MAC address and
					// logged elsewhere.
					if(ls_file != string.Empty && G.xapi.get_mac_addr() != "00-FF-89-3B-CE-49"
					  && G.xapi.get_mac_addr() != "18-31-BF-6D-35-30"
					  && G.xapi.get_mac_addr() != "4C-CC-6A-B4-A3-B4"
					  )
					{
						ls_file = "/c \""+ls_file+" \"";
						G.xerr.save_exception("自动重启服务1:"+G.xapi.get_mac_addr());
						Process.Start("cmd.exe",ls_file);
					}
			}
			catch(Exception ex1)
			{
				G.xerr.save_exception(ex1);
			}
			try
			{
			AutoResetEvent signal1 = new AutoResetEvent(false);
			// Probes this service on its own ListenPort after a 2-second delay; no answer within
			// 20 seconds restarts this module's service through cmd, except on machines named in
			// DevelopmentComputer.
			new Thread(()=>{
			          	Thread.CurrentThread.IsBackground = true;
						try
						{
							Thread.Sleep(2000);
							using(HttpConnection conn2 = new HttpConnection())
							{
							conn2.Open("127.0.0.1",this.ListenPort);
							ls_result = conn2.GetServiceStatus("");
							}
						}
						catch
						{
						}
						finally
						{
							if(signal1 != null)
							{
								try { signal1.Set(); }catch{}
							}
							
						}


			}).Start();
			if(!signal1.WaitOne(20000))
			{
				if(base_function.DevelopmentComputer.IndexOf(base_function.GetLocalComputerName().ToLower()) <0)
				{
				// 自己连不上自己,自动重启服务
				try
				{
					G.xerr.save_exception("自己连不上自己,自动重启服务!");
					String ls_appname = NoName.ModuleFileName;
					Process.Start("cmd.exe","/c \""
                      +string.Format(@"net stop {0} & net stop {0} & taskkill /f /im {0}.exe & taskkill /f /im {0}.exe & net start {0}"
                        	                ,ls_appname) +"\"");
				}catch(Exception e1)
				{
					G.xerr.save_exception(e1);
				}
				}
			}
			signal1.Close();
			signal1 = null;
			}
			catch(Exception ex)
			{
				G.xerr.save_exception(ex);
			}
			
			try
			{
				// Above the same 524,288,000-byte limit the service only logs the condition; it
				// does not restart itself here.
				if(usemem()>1024*1024*500)
				{
					String ls_appname = NoName.ModuleFileName;
					G.xerr.save_exception(new Exception("内存溢出,自动重启"+ls_appname+"!"));
				}
			}catch{}
			
			lb_kill = false;
			
			// On one machine identified by its MAC address, a status page is checked; a missing
			// marker text, an error or no answer in 5 seconds restarts the router service.
			if(base_function.GetMac() == "18-31-BF-6D-35-30")
			{
				AutoResetEvent signal1 = new AutoResetEvent(false);
				new Thread(()=>{
				          	Thread.CurrentThread.IsBackground = true;
							try
							{
								String ls_url = @"http://192.168.1.244:3011/tuno/status";
								String ls_result2 = n_httpobject.GetWebMethodResult(ls_url,"GET");
								if(ls_result2.IndexOf("下载Tero测试客户端")<=0) lb_kill = true;
							}
							catch(Exception ex)
							{
								Console.WriteLine(ex.Message);
							}
							finally
							{
								if(signal1 != null)
								{
									try { signal1.Set(); }catch{}
								}
								
							}
				
				}).Start();
				if(!signal1.WaitOne(5000))
				{
					lb_kill = true;
				}
				signal1?.Close();
				signal1 = null;

				try
				{
					ls_file = string.Format(@"/c ""net stop {0} & net stop {0} & taskkill /f /im {0}.exe & taskkill /f /im {0}.exe & net start {0} """,
					                        "router");
					if(lb_kill)
					{
						Process.Start("cmd.exe",ls_file);
					}
				}
				catch(Exception ex)
				{
					Console.WriteLine(ex.Message);
					G.xerr.save_exception(ex);
				}
			}
		}
		#endregion

		#region 内存溢出,自动重启服务
		/// <summary>
		/// Private working set of this process in bytes, from a counter created once for the
		/// process name and reused; any error gives 0, which callers treat as under the limit.
		/// </summary>
		public static Int32 usemem()
		{
			Int32 li_cpu = 0;
			
			try
			{
				if (__pc_mem== null)
				{
		            String instance = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
					__pc_mem = new PerformanceCounter("Process", 
	                                    "Working Set - Private",
	                                    instance);
				}
				li_cpu = (int)__pc_mem.NextValue(); 
			}catch{}
			return li_cpu;
		}
		#endregion
		
		#region 自动升级程序
		/// <summary>
		/// Self-update job: skipped on machines in the MAC list, it first unpacks a waiting zip for
		/// the sibling module in the 03:00–05:59 window, then picks the update server that answered
		/// fastest and asks it for fresh copies of four fixed packages, unpacking each over its
		/// folder.
		/// </summary>
		protected void GetUpdatePackage(g.xdic cfg)
		{
			List<String> ls_service = new List<string>();
			String fileName = NoName.ApplicationPath + "\\Package";
			String result_file = String.Empty;
			HttpConnection conn1 = new HttpConnection();
			String ls_result = string.Empty;
			String ls_extpath = string.Empty;
			String ls_url = string.Empty;
			String ls_lastdata = string.Empty;
			String ls_path = string.Empty;
			String ls_update = string.Empty;
			String ls_0 = "update.vendor.example:7299";
			String[] cfg1 = null;
			Int64 li_2 = 999999999;
			Int32 li_3 = 7299;
			Int32 li_1 = 0;
			String ls_mac = String.Empty;
			String ls_temp=String.Empty;
			Boolean lb_list = true;
			
			ls_temp = ",D8-5E-D3-7B-3B-04,18-31-BF-6D-35-30,4C-CC-6A-B4-A3-B4,E8-BF-B8-F0-58-CA,E8-BF-B8-F0-58-CE,";
			if(ls_temp.IndexOf(base_function.GetMac())>=0) return ;
			
			if(!Directory.Exists(fileName)) Directory.CreateDirectory(fileName);
			
			// The sibling is puma for the tiger module and tiger for every other module; its
			// processes are killed before its zip is unpacked, and the zip is deleted even if
			// unpacking fails.
			String ls_appname = NoName.ModuleFileName.ToLower() =="tiger"?"puma":"tiger";
			ls_update = NoName.ApplicationPath +"\\..\\" + ls_appname + "\\update\\" + ls_appname +".zip";
			if(File.Exists(ls_update) && DateTime.Now.Hour>=3 && DateTime.Now.Hour<=5)
			{
				try
				{
					Process[] ps = Process.GetProcessesByName(ls_appname);
					foreach(Process p in ps)
					{
						try
						{
							p.Kill();
						}catch{}
					}
				}catch{}
				try
				{
					try
					{
					Zip.Decompress(ls_update,NoName.ApplicationPath +"\\..\\" + ls_appname +"\\");
					}catch{}
				}
				finally
				{
					try
					{
						File.Delete(ls_update);
					}catch{}
				}
				
			}
			
			
			ls_service.Add(fileName+@"\Maxpos\Maxpos.exe");
			ls_service.Add(fileName+@"\SSPOS\SSPOS.exe");
			ls_service.Add(fileName+@"\Smart\Smart.exe");
			ls_service.Add(fileName+@"\Eagle\Eagle.exe");
			ls_url = "http://api2.vendor.example:3000/lion/?Action=GetUpdateServerList";
			try
			{
				ls_lastdata = string.Format(@"corpid={0}&organ={1}&program={2}&version=4.0"
				                            ,sys_config["corpid"],sys_config["organ"],NoName.ModuleFileName);
				// The server list comes from vendor.update in the app config, with ";" or ","
				// between entries; entries shorter than 10 characters are skipped.
				ls_result = g.xcfg.Default.GetString("vendor.update", @"node1.vendor.example:7295;node2.vendor.example:5296;");
			}catch{lb_list = false;}
			
			if(lb_list)
			{
			cfg1 = ls_result.Replace(";",",").Split(',');
			
			foreach(String item in cfg1)
			{
				if(item.Length<10)
				{
					continue;
				}
				// Each server is timed on its TestHome page; a server counts only if its probe
				// thread has finished when the 3-second wait ends, and the shortest elapsed ticks
				// wins.
				ls_url = @"http://"+item+@"/Server/Token/TestHome";
				long sTicks =0;
				long eTicks=0;
				AutoResetEvent signal1 = new AutoResetEvent(false);
				new Thread(()=>{
				           		Thread.CurrentThread.IsBackground = true;
								try
								{
									sTicks = DateTime.Now.Ticks;
									ls_result = n_httpobject.GetWebMethodResult(ls_url,"GET");
								}
								catch
								{
								}
								eTicks = DateTime.Now.Ticks;
				}).Start();
				signal1.WaitOne(3000);
				signal1.Close();
				signal1 = null;
				if(eTicks >0 && li_2 > (eTicks - sTicks))
				{
					li_2 = (eTicks - sTicks);
					ls_0 = item;
				}
			}
			}
				if(ls_0 == string.Empty)
				{
					ls_0 = "update.vendor.example";
					li_3 = 7299;
				}
				// host:port is split at the first colon, so "host:5296" connects to host on 5296;
				// a non-numeric or missing port keeps 7299.
				li_1 = ls_0.IndexOf(":");
				if(li_1 >0)
				{
					ls_result = ls_0.Substring(li_1+1);
					if(ls_result.IsNumber()) li_3 = int.Parse(ls_result);
					ls_0 = ls_0.Substring(0,li_1);
				}
				if(!conn1.Connect(ls_0,li_3)) return ;
				// The flag in sys_config stops a second update while one runs and is cleared in
				// finally.
				if(sys_config["IsGetUpdatePackageRunning"]=="YES") return ;
				try
				{
					sys_config["IsGetUpdatePackageRunning"]="YES";
					foreach(string item in ls_service)
					{
						zgFile fileinfo =  base_function.GetFileInfo(item);
						result_file = NoName.ApplicationPath +"\\temp\\"+ fileinfo.Name +  ".upfile";
						if(conn1.GetUpdatePackage(item,result_file))
						{
							try
							{
								// Leftover .tmp and .PendingOverwrite files in the target folder
								// are removed before unpacking over it.
								base_function.DeleteFile(fileinfo.path,"*.tmp");
								base_function.DeleteFile(fileinfo.path,"*.PendingOverwrite");
							}catch{}
							
							try
							{
								try
								{
									Zip.Decompress(result_file, fileinfo.path);
								}
								catch{}
							}
							finally
							{
								try
								{
									File.Delete(result_file);
								}catch{}
							}
						}
					}
				}catch{}
				finally
				{
					sys_config["IsGetUpdatePackageRunning"]="NO";
				}
			
		}
		#endregion

		#region 自动注册 服务信息
		/// <summary>
		/// Registers this install with VendorApi: corpid, organ, module name, a guid made of
		/// corpid.module:MAC, host name, IP, MAC and remote-desktop IDs. Without an organ nothing
		/// is sent; a reply whose ReturnCode is not OK, or an error, is only printed.
		/// </summary>
		public void RegisterServiceInfo(g.xdic rs)
		{
			String ls_url = String.Empty;
			String result = String.Empty;
			if(rs.GetString("organ") == string.Empty) return;
			
			g.xdic dic = new g.xdic();
			dic["corpid"] = rs["corpid"];
			dic["organ"] = rs["organ"];

			
			dic["appname"] = NoName.ModuleFileName;
			dic["version"] = "4.1";
			
			dic["guid"] = rs.GetString("corpid")+"."+NoName.ModuleFileName+":"+base_function.GetMac();
			dic["workstation"] =base_function.GetLocalComputerName();
			dic["ipaddress"]=base_function.GetLocalIPAddress();
			dic["mac"]=base_function.GetMac();
			dic["port"]=0;
			dic["teamviewer"] = base_function.GetRemoteDestopID("teamviewer");
			dic["xt800"] = base_function.GetRemoteDestopID("xt800");
			dic["xrk"] = base_function.GetRemoteDestopID("xrk");
			dic["todesk"] = base_function.GetRemoteDestopID("todesk");
			dic["lastdate"] = DateTime.Now;
			
			ls_url = ServerInfo.VendorApi + "/v4_1/Service/RegisterServiceInfo";
			try
			{
				result = n_httpobject.GetWebMethodResult(ls_url,"POST",null,G.xjson.to_string(dic));
				rs = G.xjson.to_object(result) as G.xdic;
				if(rs.GetString("ReturnCode") != "OK")
				{
					Console.WriteLine("RegisterServiceInfo:" + result);
				}
			}catch(Exception e)
			{
				Console.WriteLine("RegisterServiceInfo Error:" + e.Message);
			}
			
		}
		#endregion

		#region 采集程序
		/// <summary>
		/// Builds MassTimer.HandleCorps, the corp list the per-corp timers receive. Tiger reads
		/// CORPID and MoreItem from unpointx.system_config and adds one entry per corp database
		/// found; every other module gets one entry from sys_config. Each corp also gets a
		/// placeholder token array in __sys_token, and "ALL" is reset to an empty list.
		/// </summary>
		protected void ReadServiceList()
		{
			String ls_sql = string.Empty;
			String ls_sql2 = string.Empty;
			String vgetter = string.Empty;
			String user_code = string.Empty;
			String user_name = string.Empty;
			String ls_result = String.Empty;
			String ls_result2 = String.Empty;
			String[] tt;
			List<g.xdic> model_list = new List<g.xdic>();
			g.xdic corp_dic = null;

			switch(NoName.ModuleFileName.ToLower())
			{
				case "tiger":
					ls_sql = @"select concat(message,',',ifnull((select message from unpointx.system_config where code='MoreItem'),'')) from unpointx.system_config where code='CORPID'";
					ls_result = sqlcnn.GetString(ls_sql);
					
					// When the result is shorter than 5 characters and the login is the one named
					// here, corpid falls back to 500001.
					if(ls_result.Length<5 && sqlcnn.Logid == "jalrirex")
					{
						ls_result = "500001";
						sys_config["corpid"]="500001";
					}
						tt = ls_result.Split(',');
						foreach(String item in tt)
						{
							// Only six-digit numeric ids count; "500001,500002," yields two
							// candidates and the empty tail is skipped, and a candidate with no db
							// plus id schema is dropped.
							if(item.Length != 6) {continue;}
							if(!item.IsNumber()) {continue;}
							
							user_name = "db"+item;
							ls_sql = string.Format("select schema_name from information_schema.SCHEMATA where schema_name='{0}'",user_name);
							if(!sqlcnn.Exists(ls_sql))
							{
								continue;
							}
							ls_sql = string.Format("select message from {0}.system_config where code='MS'",user_name);
							user_code = sqlcnn.GetString(ls_sql);
							// Each corp entry carries its MS organ and that organ's centerid,
							// empty when null.
							ls_sql = string.Format("select ifnull(centerid,'') from {0}.sys_organ where code='{1}'",user_name,user_code);
							vgetter = sqlcnn.GetString(ls_sql);
							corp_dic = new g.xdic(new object[]{"corpid",item,"database",user_name,"organ",user_code,"centerid",vgetter});
							model_list.Add(corp_dic);
							__sys_token[item] = new Object[]{new g.xdic()};
						}
					__sys_token["ALL"] = new List<object>();
					MassTimer.HandleCorps = model_list;
					
					corp_dic = model_list.FirstOrDefault();
					// sys_config follows the first corp found, so jobs that read the static config
					// see that corp.
					if(corp_dic!=null)
					{
						sys_config["corpid"] = corp_dic?.GetString("corpid");
						sys_config["organ"] = corp_dic?.GetString("organ");
					}
					break;
				default:
					__sys_token["ALL"] = new List<object>();
					__sys_token[sys_config["corpid"]] = new Object[]{new g.xdic()};
					List<g.xdic>corp_list = new List<g.xdic>();
					corp_list.Add(new g.xdic(new object[]{"corpid",sys_config["corpid"]
							                 ,
							                 "organ",sys_config["organ"]
							                 ,"sys_config",new g.xdicstring()
					}));
					MassTimer.HandleCorps = corp_list;
					break;
			}
			return ;
		}
		#endregion

		#region 同步Token信息
		/// <summary>
		/// Loads one corp's tokens: finds the organ and secret by module, creates and saves a
		/// secret through VendorApi when one is missing (except puma), decrypts SYSTEM tokens from
		/// sys_token into __sys_token, then fetches fresh tokens with a signed GetCustomerToken
		/// call and writes them back into sys_token.
		/// </summary>
		public void ReadSystemMessageTimerWrapper(g.xdic cfg)
		{
			String ls_message = String.Empty;
			String ls_result = String.Empty;
			String application_name = NoName.ModuleFileName;
			
			
			String iniFile = NoName.ApplicationPath
				+ "\\"+NoName.ModuleFileName+".ini";
			String ls_url;
			String corpid = cfg.GetString("corpid");
			List<g.xdic> sys_token = null;
			String ls_main= String.Empty;
			
			String ls_ms = String.Empty;
			StringBuilder builder = new StringBuilder();
			
			using(SQLDbConnection sqlcnn = Service.sqlcnn.Clone() as SQLDbConnection)
			{
			sqlcnn.Open();
			
			String ls_appsecrect = string.Empty;
			builder = new StringBuilder();
			switch(application_name.ToLower())
			{
				case "puma":
					// Puma checks sys_token for sys_config's corp and organ and marks the service
					// authorized when a row exists.
					ls_message = string.Format("select 1 from sys_token where corpid='{0}' and organ='{1}'",sys_config["corpid"],sys_config["organ"]);
					if(sqlcnn.Exists(ls_message)) IsAuthorizated = true;
					ls_ms = sys_config["organ"];
					ls_appsecrect = cfg.GetString("AppSecrect");
					break;
				case "tiger":
					// Tiger needs a six-digit numeric corpid and an MS organ in db plus corpid,
					// otherwise it returns without changes.
					if(corpid.Length != 6)
					{
						return;
					}
					if(!corpid.IsNumber())
					{
						return;
					}
					sqlcnn.Database = "db"+corpid;
					ls_message = "select message from system_config where code='MS'";
					ls_ms = sqlcnn.GetString(ls_message);
					if(ls_ms == string.Empty ) return ;
					ls_message = "select message from system_config where code='AppSecrect'";
					ls_appsecrect = sqlcnn.GetString(ls_message);
					break;
				default:
					if(cfg == null) return;
					ls_appsecrect = cfg.GetString("AppSecrect");
					break;
			}

			// A missing secret is requested from VendorApi with the whole cfg as body; the new
			// value goes into cfg, into the stored AppSecrectList, and into system_config as a
			// HIDE row. Any failure saves the error and ends this run.
			if(ls_appsecrect == string.Empty && !(new string[] { "puma"}).Contains(application_name.ToLower()))
			{
				ls_url = ServerInfo.VendorApi + "/v4_1/Service/CreateAppSecrect";
				G.xdic map = null;
				try
				{
					ls_message = n_httpobject.GetWebMethodResult(ls_url,"POST",null,G.xjson.to_string(cfg));
					map = ls_message.to_object() as g.xdic;
					if(map.GetString("ReturnCode") != "OK" ||
					  map.GetString("AppSecrect") == string.Empty
					  )
					{
						throw new WarningException("获取AppSecrect失败:"+map.GetString("message"));
					}
					cfg["AppSecrect"] = map.GetString("AppSecrect");
					WriteAppSecrect();
				}catch(Exception e)
				{
					g.xerr.save_exception(e);
					return ;
				}
				ls_appsecrect = map.GetString("AppSecrect");
				map["corpid"] = corpid;
				map["code"] = "AppSecrect";
				map["status"] = 1;
				map["message"] = ls_appsecrect;
				map["automatism_len"] = null;
				map["table_name"] = null;
				map["table_column"] = null;
				map["title"] = "AppSecrect";
				map["state"] = "正常";
				map["type"] = "HIDE";
				ls_message = ForestJson.to_sql(map,"system_config"
					                               ,""
					                               ,"corpid,code,status,message,automatism_len,table_name,table_column,title,state,type"
					                               ,""
					                               ,";"
					                               ,0);
				sqlcnn.ExecuteTransaction(ls_message);
			}
			if(ls_appsecrect == string.Empty) return ;
			
			List<Object> jsons = new List<object>();
			
			try
			{
				// Each SYSTEM row's parm is decrypted with the secret and parsed as a JSON array;
				// rows that fail are skipped. If the query itself fails, the stored copy saved by
				// setstore below is decrypted instead.
				ls_message = string.Format("select * from sys_token where corpid='{0}' and type='SYSTEM' and organ='{1}'"
				                           ,corpid,ls_ms);
				sys_token = sqlcnn.GetSQLJSon(ls_message) as List<g.xdic>;
				foreach(g.xdic token_dic in sys_token)
				{
					ls_result = token_dic.GetString("parm");
					try
					{
					ls_result = xsec.v3decrypt(ls_result,ls_appsecrect);
					jsons.AddRange((ls_result.to_object() as Object[]).ToList());
					}catch{}
				}
			}
			catch
			{
				try
				{
				ls_result = xsec.getstore("sys_token",ls_appsecrect);
				ls_result = xsec.v3decrypt(ls_result,ls_appsecrect);
				jsons.AddRange((ls_result.to_object() as Object[]).ToList());
				}catch{}
			}
			// The corp's entry is replaced, and in the "ALL" list its old tokens are removed
			// before the new ones are added, so tokens are never listed twice for one corp.
			__sys_token[corpid] = jsons.ToArray();
			
			List<Object> list1 = __sys_token["ALL"] as List<Object>;
			list1.RemoveAll(row=>(row as g.xdic).GetString("corpid") == corpid);
			list1.AddRange(jsons);
			__sys_token["ALL"] = list1;
			
			InitToken(jsons.ToArray(),cfg);



			
			try
			{
				ls_message = string.Format("select parm from sys_token where type='ApplicationList' and organ='{0}'",ls_ms);
				ls_result = sqlcnn.GetString(ls_message);
				
				Object[] tokens = ls_result.to_object() as Object[];
				// Applications stored for the organ are added to ApplicationList only when no
				// entry with the same name exists yet; the tiger entry also becomes cfg's
				// ServiceInfo.
				foreach(g.xdic item1 in tokens)
				{
					List<g.xdic> dics1 = ApplicationList.FindAll(row=>row.GetString("name") == item1.GetString("name"));
					if(dics1 == null || dics1.Count<=0) ApplicationList.Add(item1);
				}
				cfg["ServiceInfo"] = (tokens as Object[]).FirstOrDefault(row=>(row as g.xdic).GetString("name").ToLower() == "tiger");
			}
			catch{}
			try{
			
			g.xdic rs = new g.xdic();
			
			rs["corpid"] = cfg["corpid"];
			rs["organ_code"] = cfg["organ_code"];
			rs["centerid"] = cfg["centerid"];
			
			rs["appname"] = NoName.ModuleFileName;
			rs["func"] = "GetCustomerToken";
			rs["MisType"] = sys_config["MisType"];
			
			// The request is signed with the corp secret; a ReturnCode other than OK throws with
			// the server's message, which is saved below.
			ForestJson.GenerateSign(rs,ls_appsecrect);
			
			ls_url = ServerInfo.ApiHost +"/lion/?Action=GetCustomerToken";
			ls_result = n_httpobject.GetWebMethodResult(ls_url,"POST",null,G.xjson.to_string(rs));
			rs = ls_result.to_object() as g.xdic;
			if(rs.GetString("ReturnCode") != "OK" )
				throw new ServerWarningException(rs.GetString("Message"));
			
			Object[] tokens = rs["sys_token"] as Object[];
			
			// The returned tokens, and the application list as a row of type ApplicationList,
			// become replace statements collected in builder and run together later.
			ls_message = ForestJson.to_sql(tokens
			                               ,"sys_token"
			                               ,"replace"
			                               ,"corpid,organ,type,parm"
			                               ,""
			                               ,";"
			                               ,0);
			builder.AppendLine(ls_message);
			
			rs["type"] = "ApplicationList";
			if(rs["ApplicationList"] != null)
			{
				rs["parm"] = G.xjson.to_string(rs["ApplicationList"]);
				rs["organ"] = rs["organ"]??rs["organ_code"];
				ls_message = ForestJson.to_sql(rs
				                               ,"sys_token"
				                               ,"replace"
				                               ,"corpid,organ,type,parm"
				                               ,""
				                               ,";"
				                               ,0);
				builder.AppendLine(ls_message);
			}
			
			// This organ's token parm is kept encrypted through setstore for the fallback above,
			// and its decrypted array replaces the corp's entry in __sys_token.
			Object token = tokens.FirstOrDefault(row=>row is g.xdic && (row as g.xdic).GetString("organ") == cfg.GetString("organ"));
			if(token != null)
			{
				ls_result = (token as g.xdic)?.GetString("parm");
				if(ls_result != string.Empty) X.setstore("sys_token",ls_appsecrect,ls_result);
				try
				{
				ls_result = X.v3decrypt(ls_result,ls_appsecrect);
				__sys_token[corpid] = ls_result.to_object() as Object[];
				}catch{}
			}
			// The collected statements run only when the sysobjects lookup for sys_token succeeds
			// and returns a row; otherwise the method returns here, before the final InitToken.
			try
			{
				ls_result = sqlcnn.GetString("select 1 from sysobjects where name='sys_token'");
			}catch(Exception )
			{
				return;
			}
			if(ls_result == string.Empty ) return ;
			sqlcnn.ExecuteSQLTransaction(builder.ToString());
			// After a successful write, ApplicationList is replaced by the server's list, and
			// ServiceInfo gets a copy of its tiger entry.
			ApplicationList = (rs["ApplicationList"] as Object[])?.Cast<g.xdic>().ToList();
			cfg["ServiceInfo"] = (rs["ApplicationList"] as Object[])?.Cast<g.xdic>().FirstOrDefault(row=>row.GetString("name").ToLower() == "tiger")?.Clone();
			}
			catch(Exception ex  ) 
			{
				g.xerr.save_exception(ex);
			}
			InitToken(__sys_token[corpid] as Object[],cfg);
			}
		}
		/// <summary>
		/// For each token whose type starts with the given prefix, finds the token whose type is
		/// that type plus the store suffix and whose organ is cfg's organ, and copies its AgentID
		/// into OpenID. For example, type T takes OpenID from the matching T-suffix row for this
		/// organ.
		/// </summary>
		public void InitToken(Object[] sys_token,g.xdic cfg)
		{
			IEnumerable<Object> dics = sys_token.Where(row=>(row as g.xdic).GetString("type").StartsWith("生活圈"));
			foreach(g.xdic row in dics)
			{
				String ls_type = row.GetString("type");
				
				g.xdic row1 = dics.FirstOrDefault(row2=>(row2 as g.xdic).GetString("type") == (ls_type+"门店")
				                                  && (row2 as g.xdic).GetString("organ") == cfg.GetString("organ")) as g.xdic;
				if(row1 != null) row["OpenID"] = row1.GetString("AgentID");
			}
		}
		
		/// <summary>
		/// Saves the secret of each corp in MassTimer.HandleCorps with a six-character corpid and a
		/// non-empty AppSecrect as a JSON list, under the same keys ReadServiceConfigTimerWrapper
		/// reads; nothing is written when no corp qualifies.
		/// </summary>
		private void WriteAppSecrect()
		{
			List<g.xdic> data = new List<g.xdic>();
			String ls_str = String.Empty;
			foreach(g.xdic dic in MassTimer.HandleCorps)
			{
				if(dic == null) continue;
				String corpid = dic.GetString("corpid");
				if(corpid.Length != 6) continue;
				ls_str = dic.GetString("AppSecrect");
				if(ls_str == string.Empty) continue;
				data.Add(new g.xdic(new object[]{"corpid",corpid
				                     ,"organ",dic.GetString("organ")
				                     ,"AppSecrect",ls_str
				                    }));
			}
			if(data != null && data.Count()>0){
				ls_str = G.xjson.to_string(data);
				X.setstore("AppSecrectList","jalmevik",ls_str);
			}
		}
		#endregion

		#region 静态变量
		public static bool IsSendDataToProviderWapperRunning = false;
		public static ConcurrentDictionary<string,object> sLocker = new ConcurrentDictionary<string, object>();
		public static List<object> apps = new List<object>();
		public static String TempPath = NoName.ApplicationPath + "\\Temp\\";
		/// <summary>
		/// Token store keyed by corpid, each value an object array of token dictionaries, plus
		/// "ALL", a List&lt;object&gt; of every corp's tokens.
		/// </summary>
		public static ConcurrentDictionary<string,object> __sys_token = new ConcurrentDictionary<string, object>();
		public static IEnumerable<object> jwt = null;
		public static List<g.xdic> window_config = new List<g.xdic>();
		/// <summary>
		/// Starts at 2000-01-01 so the first puma pass always copies system_config; it moves only
		/// after a successful copy.
		/// </summary>
		public static DateTime LastReadTime = new DateTime(2000,1,1);
		/// <summary>
		/// Filled on first read of UpgradeInfo from data\UpgradeInfo.json.
		/// </summary>
		private static ConcurrentDictionary<string,List<g.xdic>> __UpgradeInfo = null;
		/// <summary>
		/// Created once by usemem for this process's private working set and reused on later calls.
		/// </summary>
		private static PerformanceCounter __pc_mem = null;
		#endregion
	}

}
