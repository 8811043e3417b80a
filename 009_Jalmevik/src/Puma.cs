/*
 * Handles JSON requests for the data-exchange broker. UpdataToServer turns each uploaded bill into
 * SQL that replaces its header row in datachange_fath and its detail rows in datachange_chi. It
 * sends that SQL through a ShopExchange chosen by the service-wide MisType setting, runs the
 * exchange process, and echoes every bill back with a result code. The other handlers read
 * configuration, query online-supply results, forward calls to remote services over
 * HttpConnection, build MariaDB insert files and list servers. PrintLabel runs on its own thread
 * after an upload and fills a DataWindow through the ImportJson extension below. The static lock
 * objects and __PayResult are shared by every instance.
 */
using Velvovio.Windows;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Jalmevik.Forest;
using System.Threading;
using g;

internal partial class Action : Velvovio.Net.Broker
{
	/// <summary>
	/// The request's corpid overrides this for ShopExchange, but the field itself names the
	/// per-company database ("db" + corpid) and filters window_config and label printing.
	/// </summary>
	public string corpid = string.Empty;
	public string organ = string.Empty;
	private string Logid = string.Empty;
	private string LogPass = string.Empty;
	private string DataBase = string.Empty;
	private string __AppSecrect = string.Empty;

	/// <summary>
	/// These lock objects are static, so they serialize work across all Action instances, not just
	/// one request.
	/// </summary>
	public static object __Locker__ = new object();
	private static object __uLocker = new object();
	private static object __UpgradeLocker = new object();
	/// <summary>
	/// Static and concurrent, so one dictionary is shared by all concurrent requests.
	/// </summary>
	internal static ConcurrentDictionary<string, object> __PayResult = new ConcurrentDictionary<string, object>();
	public static object __UpdataLocker = new object();

	private SQLDbConnection __cnn = null;

	public Jalmevik.FWS.fsession Session {
		get;
	} = new Jalmevik.FWS.fsession();

	/// <summary>
	/// system_config is passed to the online-pay interface's Init. sys_token is searched by its
	/// "type" entry for provider settings. sys_config holds per-instance keyed settings read by
	/// GetServiceProperty.
	/// </summary>
	public List<xdic> system_config = null;
	public object[] sys_token = null;
	public xdicstring sys_config = new xdicstring();

	public string uuid = string.Empty;
	/// <summary>
	/// GetServiceProperty reads the "ServiceInfo" entry of this dictionary for ServiceDate.
	/// </summary>
	public xdic cfg = null;

	/// <summary>
	/// Doubles backslashes first, then single quotes, so O'Ne\il becomes O''Ne\\il; null stays null
	/// and formats as an empty string.
	/// </summary>
	private static string SqlEscape(string value)
	{
		return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "''");
	}

	public void UpdataToServer()
	{
		string ls_sql = Request.Json.GetString("sql");
		string ls_type = Request.Json.GetString("Sec");
		string ls_ServerName = Request.Json.GetString("Server");
		string ls_Service = Request.Json.GetString("Item");
		string ls_JsonData = Request.Json.GetString("Data");
		string ls_txaccountpass = string.Empty;
		string ls_MisType = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.MisType;
		string ls_corpid = this.corpid;
		string ls_branch_id = string.Empty;
		string ls_organ = this.organ;
		string ls_application_code = string.Empty;
		string ls_app = string.Empty;
		string ls_sql2 = string.Empty;
		bool lb_result = false;
		string ls_result = string.Empty;
		string iniurl = null;
		string ls_billid = null;
		StringBuilder lsb = new StringBuilder();
		xdic dic = null;
		IForestConnection cnn = null;
		Exception lastex = null;

		// Path of the module's own ini file, e.g. ApplicationPath\puma.ini, used to open the
		// per-company connection.
		iniurl = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

		try {
			// The "Sec" value serves two roles: ls_type holds the same value, so "json" selects
			// the bill path, and here it names the ini section for the connection password.
			ls_txaccountpass = Request.Json.GetString("Sec");
		} catch {
			;
		}
		try {
			// When App is missing, the zg-app (or Appname) and zg-token headers stand in for App
			// and ApplicationKey. Any exception keeps whatever values were read before it.
			dic = Request.Json;
			if (dic.GetString("App") == string.Empty) {
				dic["App"] = dic["zg-app"] ?? dic["Appname"];
				dic["ApplicationKey"] = dic["zg-token"];
			}
			ls_organ = dic.GetString("organ");
			ls_JsonData = dic.GetString("data");
			ls_application_code = dic.GetString("App").ToLower();
			ls_branch_id = dic.GetString("branch_id");
			if (ls_branch_id == string.Empty) ls_branch_id = dic.GetString("organ_code");
			ls_corpid = dic.GetString("corpid");
		} catch {
			;
		}

		// The module named puma opens its own connection to database "db" + corpid, using the Sec
		// section or ServerConfig. Any other module reuses this broker's connection.
		if (Jalmevik.NoName.ModuleFileName.ToLower() == "puma") {
			cnn = Jalmevik.Forest.BaseConnection.GetConnection("", "[ServerConfig]");
			cnn.Database = "db" + corpid;
			cnn.DBMS = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sqlcnn.DBMS;
			cnn.Open(iniurl, string.IsNullOrEmpty(ls_txaccountpass) ? "ServerConfig" : ls_txaccountpass);
		} else {
			cnn = this.cnn;
		}

		var sh = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["MisType"]) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
		sh.corpid = ls_corpid;
		sh.organ = ls_organ;

		Console.WriteLine("ls_type:" + ls_type);
		Console.WriteLine("ls_app:" + ls_application_code);
		List<xdic> detalls = null;

		try {
			// Quoted "null" strings become JSON nulls before parsing. A parse failure leaves
			// detalls null, which then selects the other branches.
			ls_JsonData = ls_JsonData.Replace("\"null\"", "null");

			// Two shapes are accepted: a wrapper object {"data":[...]} or a plain list. With the
			// wrapper, dic becomes the wrapper, so the later organ lookup reads the wrapper's
			// organ.
			if (ls_JsonData.StartsWith("{\"data\":")) {
				dic = g.xjson.to_object(ls_JsonData) as xdic;
				detalls = (dic["data"] as object[]).Cast<xdic>().ToList();
			} else {
				detalls = Jalmevik.Forest.ForestJson.to_xdiclist(ls_JsonData);
			}
		} catch {
			;
		}
		// These two services never take the bill path, even when their data parses as bills.
		if (ls_Service == "审核票据" || ls_Service == "保存票据") detalls = null;
		// 检测是不是client_sell类型,跳过
		if (ls_Service == "client_sell")
			ls_sql = "xxxx";
		// 检测是不是生鲜折价码打印类型,跳过
		if (ls_Service == "生鲜折价码打印") {
			// The placeholder makes ls_sql non-empty, so the bill branch is skipped unless Sec is
			// "json". Being only 4 characters, it is also never run as raw SQL in the last branch.
			ls_sql = "xxxx";
		}
		if (ls_Service == "commodity_req_chi") {
			ls_sql = "xxxx";
		}


		// && binds tighter than ||, so Sec "json" always enters. Otherwise a listed app or parsed
		// bills are needed together with an empty sql.
		if (ls_type == "json" || (ls_application_code == "smart" || ls_application_code == "pecker" || ls_application_code == "elephant" || ls_application_code == "smartpc" || ls_application_code == "maxpos" || detalls != null) &&
			string.IsNullOrEmpty(ls_sql)) {
			ls_sql = string.Empty;
			foreach (var bill in detalls ?? new List<xdic>()) {
				lsb = new StringBuilder();
				ls_sql = string.Empty;
				lastex = null;
				ls_billid = bill.GetItem("id");
				// Only the id's file-name part names the log and Temp files: an id of "a\b/c"
				// yields "c".
				string ls_billfile = Path.GetFileName(ls_billid.Replace('\\', '/')); // the id's file-name part names its log and Temp files
				// Detail rows come from BillInfo, or from detail when BillInfo is absent.
				object[] details = ((bill["BillInfo"] ?? bill["detail"]) as object[]);
				try {
					// Each incoming bill is dumped before processing as timestamp_id.txt, or
					// timestamp_ticks.txt when the id is empty. Write failures are ignored.
					var fp = Jalmevik.NoName.ApplicationPath + "\\logs\\exchange_process\\";
					if (!Directory.Exists(fp)) Directory.CreateDirectory(fp);
					fp = fp + "\\" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + (ls_billid == string.Empty ? DateTime.Now.Ticks.ToString() : ls_billfile) + ".txt";
					File.WriteAllText(fp, g.xjson.to_string(bill));
				} catch {; }

				// Header statements are built only for bills with an id. Id-less bills contribute
				// detail rows only.
				if (ls_billid != string.Empty) {
					// 数据处理,do 字段缩短
					if (bill.GetString("billid").Length > 40) bill["billid"] = bill.GetString("billid").Substring(0, 40);

					// Deleting before inserting lets a resent bill with the same id replace the
					// earlier copy.
					ls_sql = string.Format("delete from datachange_fath where id='{0}';\r\n", SqlEscape(ls_billid));
					lsb.AppendLine(ls_sql);
					if (details != null && details.Length > 0) {
						// Old detail rows are deleted only when the new bill carries detail rows.
						ls_sql = string.Format("delete from datachange_chi where id='{0}' and exists(select 1 from datachange_fath where datachange_fath.id='{0}');\r\n", SqlEscape(ls_billid));
						lsb.AppendLine(ls_sql);
					}

					// The ShopExchange_prinelix implementation gets "replace" statements; every
					// other implementation gets "insert". Both stamp moditime with the server's
					// current time first.
					if (sh.GetType().Name == "ShopExchange_prinelix") {
						bill["moditime"] = DateTime.Now;
						ls_sql = Jalmevik.Forest.ForestJson.to_sql(bill, "datachange_fath", "replace", "", "BillInfo,detail,returncode");
						lsb.AppendLine(ls_sql);
					}
					else {
						bill["moditime"] = DateTime.Now;
						ls_sql = Jalmevik.Forest.ForestJson.to_sql(bill, "datachange_fath", "insert", "", "BillInfo,detail,returncode");
						lsb.AppendLine(ls_sql);
					}
				}

				foreach (xdic row in details ?? new object[0]) {
					if (!row.ContainsKey("kd") || row.GetString("kd") == string.Empty)
						row["kd"] = row.GetString("id") + "," +
									(row.GetString("acceptid") == string.Empty ? "0000" : row.GetString("acceptid")) + "," +
									row.GetString("line_no");
					// A date must parse and be exactly 10 characters, so a value carrying a time
					// part is nulled.
					if (!row.GetString("makedate").IsDateTime() || row.GetString("makedate").Length != 10) row["makedate"] = null;
					if (!row.GetString("expiredate").IsDateTime() || row.GetString("expiredate").Length != 10) row["expiredate"] = null;
					if (row.GetString("makedate").IndexOf("-.") >= 0) row["makedate"] = null;
					if (row.GetString("expiredate").IndexOf("-.") >= 0) row["expiredate"] = null;
					if (row.GetString("makedate").Length > 10) row["makedate"] = null;
					if (row.GetString("sale_price") == string.Empty) row["sale_price"] = 0;
					// Barcodes longer than 16 characters are cut to their first 16.
					if (row.GetString("barcode").Length > 16) row["barcode"] = row.GetString("barcode").Substring(0, 16);
				}
				// The Where is lazy and runs inside the foreach below, which sets every
				// non-numeric costprice to 0.
				var wrongcost = details?.Where(row => !(row as xdic).GetString("costprice").IsNumber());
				foreach (xdic row in wrongcost ?? new object[0]) {
					row["costprice"] = 0;
				}

				if (sh.GetType().Name == "ShopExchange_prinelix") {
					// Detail rows with an empty amount are left out of the SQL.
					ls_sql = details?.Where(row => (row as xdic).GetString("amount") != string.Empty).to_sql("datachange_chi", "replace", "", "nd");
					lsb.AppendLine(ls_sql);
				}
				else {
					ls_sql = details?.Where(row => (row as xdic).GetString("amount") != string.Empty).to_sql("datachange_chi", "insert", "", "nd");
					lsb.AppendLine(ls_sql);
				}

				// The organ and app fields fall back to the bill's own values when the request has
				// no organ.
				ls_organ = dic.GetString("organ");
				if (ls_organ == string.Empty) {
					ls_organ = bill.GetString("organ");
					ls_JsonData = bill.GetString("data");
					ls_application_code = bill.GetString("App").ToLower();
					ls_branch_id = bill.GetString("branch_id");
					if (ls_branch_id == string.Empty) ls_branch_id = bill.GetString("organ_code");
				}

				// The static lock makes uploads from all instances run one at a time. The loop
				// tries up to four times (i = 0..3) with a one-second pause and rethrows after the
				// fourth failure.
				lock (__UpdataLocker) {
					try {
						for (int i = 0; i <= 3; i++) {
							try {
								lb_result = sh.UpdataToServer(cnn, lsb.ToString());
								if (!lb_result) {
									// Each failed attempt overwrites Temp\<id file>.sql with the
									// SQL that was sent.
									File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\" + ls_billfile + ".sql", lsb.ToString(), Encoding.Default);
									throw new Jalmevik.ForestException(sh.Errmsg);
								} else
									break;
							} catch (Exception ex) {
								if (i >= 3) throw ex;
								Thread.Sleep(1000);// 数据备用，等1秒
							}
						}
						// After the upload, the header row must exist before DataExchangeProcess
						// runs. A failure there reports the connection's last exception, or a
						// generic one if there is none.
						if (ls_billid != string.Empty) {
							ls_sql = string.Format("select 1 from datachange_fath where id='{0}'", SqlEscape(ls_billid));
							ls_result = cnn.GetString(ls_sql);
							if (ls_result == string.Empty) throw new Exception("数据上传失败(datachange_fath not exists)!");
							lb_result = sh.DataExchangeProcess(cnn, ls_billid);
							if (lb_result == false) throw cnn.ex ?? new Exception("数据上传失败(未知异常)!");

							// targetid gathers ids from three sources: distinct billids of the
							// detail rows, check_fath rows whose sourceid is this id, and
							// datachange_proclog entries. Rows X1 and X2 give "X1,X2".
							ls_sql = string.Format(@"select billid from datachange_chi where id='{0}' and ifnull(billid,'')<>'' group by billid
union all
select id as billid from check_fath where sourceid='{0}' group by id
union all
select id as billid from datachange_proclog where id='{0}' group by id
", SqlEscape(ls_billid));
							var datachange_fath = cnn.GetSQLJSon(ls_sql);
							ls_result = string.Join(",", datachange_fath.Select(row => row.GetString("billid")));
							// window_config is loaded from the database for this corpid only when
							// the list is empty.
							if (window_config == null || window_config.Count <= 0) {
								ls_sql = string.Format(@"select * from window_config where corpid='{0}'", SqlEscape(corpid));
								var info = cnn.GetSQLJSon(ls_sql);
								Server.Service.window_config.AddRange(info);
							}
							// Label printing runs on its own thread, so the upload response does
							// not wait on the printer. Its exceptions are saved and printed, never
							// rethrown.
							if (bill.GetString("command").Contains("价签") && window_config.Exists(row => row.GetString("window") == "w_print_main" && row.GetString("code").ToLower() == "AutoPrintLabel".ToLower() && row.GetString("message").ToLower() == "yes")) {
								new Thread(() => {
									try {
										PrintLabel(bill);
									} catch (Exception ex) {
										g.xerr.save_exception(ex);
										Console.WriteLine(ex.Message + "\r\n" + ex.StackTrace);
									}
								}).Start();
							}
						}
						// Results are written into the bill itself, so the returned list echoes
						// each bill with ReturnCode and targetid, or ErrorMessage.
						bill["ReturnCode"] = "true";
						bill["targetid"] = ls_result;
					} catch (Exception ex) {
						lastex = ex;
						Console.WriteLine(ex.Message);
						Console.WriteLine(ex.StackTrace);
						bill["ReturnCode"] = "false";
						bill["ErrorMessage"] = ex.Message;
					} finally {
						try {
							// Writes logs\<id file>.sql containing the bill, its SQL and any
							// error; a repeated id overwrites it. BillInfo is then cleared so the
							// response omits those details.
							File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\" + ls_billfile + ".sql", g.xjson.to_string(bill) + "\r\n\r\n"
							+ lsb.ToString() + "\r\n\r\n" + (lastex == null ? "" : lastex.Message + "\r\n" + lastex.StackTrace), Encoding.Default);
						} catch(Exception ex2) {
							Console.WriteLine(ex2.Message);
						}
						bill["BillInfo"] = null;
					}
				}
			}
			// 返回处理情况
			ls_JsonData = g.xjson.to_string(detalls);
			Console.WriteLine(ls_JsonData);
			Write(ls_JsonData);
		} else if (ls_Service != string.Empty && ls_JsonData != string.Empty) {
			object[] jd = null;
			var jo = xjson.to_object(ls_JsonData);
			if (jo is xdic) {
				jd = new object[] { jo };
			} else if (jo is object[]) {
				jd = jo as object[];
			}

			lb_result = sh.UpdataToServer(cnn, ls_Service, jd);
			if (!lb_result) throw new Jalmevik.ForestException(sh.Errmsg);
			Write(xjson.to_string(jd));
		} else {
			// Raw SQL runs only when longer than 20 characters, so the placeholders and short
			// strings do nothing.
			if (ls_sql.Length > 20) {
				// 直接执行
				lb_result = sh.UpdataToServer(cnn, ls_sql);
				if (!lb_result) throw new Jalmevik.ForestException(sh.Errmsg);
			}
		}
	}
	/// <summary>
	/// Prints labels only when w_print_main for this corpid has AutoPrintLabel = yes, an existing
	/// LabelStyleFile and a DefaultLabelPrinter, the command contains 价签 and the bill has an id.
	/// </summary>
	public void PrintLabel(xdic dic)
	{
		string ls_labelstylefile = string.Empty;
		string ls_printer = string.Empty;
		string ls_sql = string.Empty;
		string ls_style = string.Empty;
		var win_cfg = window_config.FindAll(row => row.GetString("corpid") == corpid && row.GetString("window") == "w_print_main");
		if (!win_cfg.Exists(row=> row.GetString("code").ToLower() == "AutoPrintLabel".ToLower() && row.GetString("message").ToLower() == "yes")) return;
		foreach (var row in win_cfg) {
			// Codes match only in the two listed spellings; if a code appears twice, the last row
			// wins.
			switch (row.GetString("code")) {
				case "LabelStyleFile":
				case "labelstylefile":
					ls_labelstylefile = row.GetString("message").Replace("/", "\\");
					break;
				case "DefaultLabelPrinter":
				case "defaultlabelprinter":
					ls_printer = row.GetString("message");

					break;
			}
		}
		if (ls_labelstylefile == string.Empty || !File.Exists(ls_labelstylefile)) return;
		if (ls_printer == string.Empty) return;
		if (!dic.GetString("command").Contains("价签")) return;
		if (dic.GetString("id") == string.Empty) return;

		// 提取风格
		ls_style = base_function.ReadAllFormatText(ls_labelstylefile);
		// 查询数据并打印
		using (var xcnn = cnn.Clone() as SQLDbConnection) {
			xcnn.Open();

			// Selects the commodity rows whose code appears in this exchange id's detail rows.
			ls_sql = string.Format(@"select commodity.* from commodity inner join datachange_chi on datachange_chi.id='{0}' and datachange_chi.code=commodity.code", SqlEscape(dic.GetString("id")));
			var data = xcnn.GetSQLJSon(ls_sql);

			// The DataStore is built from the style file with bill_query.dll as its library,
			// filled through ImportJson, directed to the configured printer and printed.
			var dwo = new Sybase.DataWindow.DataStore();
			dwo.LibraryList = Jalmevik.NoName.ApplicationPath + "\\bill_query.dll";
			dwo.Create(ls_style);
			dwo.ImportJson(data);
			dwo.Modify($"DataWindow.Printer='{ls_printer}'");
			dwo.Print();
		}

	}
	/// <summary>
	/// Reads the JSON in "parm" and writes back whatever ReadOnlineSupplyResult returns.
	/// </summary>
	public void GetOnlineSupplyResult()
	{
		string ldw_parm = Request.Json.GetString("parm");
		string ls_result = string.Empty;
		xdic js = new xdic();

		js = g.xjson.to_object(ldw_parm) as xdic;
		ls_result = ReadOnlineSupplyResult(js);
		Write(ls_result);
	}

	/// <summary>
	/// The provider is the request's debittype, or is looked up from sys_config by pay type. Pay
	/// types other than the five cases return an empty string.
	/// </summary>
	private string ReadOnlineSupplyResult(xdic js)
	{
		string ls_result = string.Empty;
		string ls_PayType = string.Empty;
		Jalmevik.OnlinePay.n_onlinepay n_bank = null;
		object oQueryResult = null;

		string ls_provider = string.Empty;
		ls_PayType = Jalmevik.Forest.ForestJson.GetItem(js, "PayType");
		if (js.GetString("debittype") == string.Empty)
			ls_provider = Jalmevik.OnlinePay.n_onlinepay.GetInterProvider(sys_config, ls_PayType);
		else
			ls_provider = js.GetString("debittype");

		switch (ls_PayType) {
			case "积分":
			case "储值卡":
			case "分期到帐":
			case "提货卡":
				// These four types use the service-wide iniFile and the sys_token entry whose type
				// matches the interface's sProvider, or ls_provider when sProvider is empty. Init
				// runs before the query.
				n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_PayType, ls_provider, null, null);
				n_bank.iniFile = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["iniFile"];
				n_bank.corpid = corpid;
				n_bank.sys_config = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") ==
					(n_bank.sProvider == string.Empty ? ls_provider : n_bank.sProvider)) as xdic;
				n_bank.Init(this.system_config);
				oQueryResult = n_bank.GetOnlineSupplyResult(js);
				// Non-string results are serialized to JSON; strings pass through unchanged.
				if (!(oQueryResult is string))
					ls_result = g.xjson.to_string(oQueryResult);
				else
					ls_result = oQueryResult as string;
				break;
			case "提货卡(西联)":
				// This type uses fenlavel.ini and GetOnlinePayResult, with no token settings and
				// no Init call.
				n_bank = Jalmevik.OnlinePay.n_onlinepay.GetInterFace(ls_PayType, ls_provider, null, null);
				n_bank.iniFile = Jalmevik.NoName.ApplicationPath + "\\fenlavel.ini";
				n_bank.corpid = corpid;
				oQueryResult = n_bank.GetOnlinePayResult(js);
				if (!(oQueryResult is string))
					ls_result = g.xjson.to_string(oQueryResult);
				else
					ls_result = oQueryResult as string;
				break;
		}
		return ls_result;
	}
	/// <summary>
	/// The item is upper-cased before the switch, so matching is case-insensitive. HEARTBEAT writes
	/// an empty result.
	/// </summary>
	public void GetServiceProperty()
	{
		string ls_item = Request.Json.GetString("item");
		string as_key = Request.Json.GetString("key");
		string ls_result = string.Empty;

		SQLDbConnection cnn = null;
		IDataReader dr = null;
		string ls_sql = string.Empty;
		string ls_begindate, ls_enddate, ls_begintime, ls_endtime;
		string server_name = string.Empty;
		string resultJson = string.Empty;
		string ErrorMessage = string.Empty;
		int li_days = 0;

		xdic js = null;
		xdic js2 = new xdic();
		IForestConnection hc = null;

		var iniurl = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

		switch (ls_item.ToUpper()) {
			case "SERVERDATETIME":
				// Opens a fresh default connection just for the clock query and closes it
				// afterwards.
				cnn = new SQLDbConnection();
				cnn.Open();
				switch (cnn.DBMS.ToUpper()) {
					case "MYSQL":
					case "MARIADB":
						ls_sql = "select date_format(now(),'%Y-%m-%d %H:%i:%s') ";
						break;
					default:
						// Non-MySQL engines use CONVERT styles 102 and 108, giving yyyy.mm.dd
						// hh:mi:ss.
						ls_sql = "select convert(char(10),getdate(),102) +' '+convert(char(8),getdate(),108) ";
						break;
				}
				ls_result = cnn.GetString(ls_sql);
				cnn.Close();
				break;
			case "DIC":
				ls_result = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config[as_key];
				break;
			case "ORGANLIST":
				ls_sql = @"select * from sys_organ where state='正常'";
				var values = this.cnn.GetSQLJSon(ls_sql);
				ls_result = g.xjson.to_string(values);
				break;
			case "SYS_CONFIG":
			case "sys_config":
				// An empty key returns the whole instance configuration as JSON.
				if (as_key == string.Empty) {
					ls_result = g.xjson.to_string(sys_config);
				} else {
					switch (as_key) {
						case "正禾支付":
						case "成都农商":
							// For these two keys the matching sys_token entry is returned, or {}
							// when none matches.
							object tk = sys_token.FirstOrDefault(row => (row as xdic).GetString("type") == as_key) ?? new xdic();
							ls_result = g.xjson.to_string(tk);
							break;
						case "ServiceDate":
						case "SERVICEDATE":
							var js_ServiceInfo = this.cfg["ServiceInfo"] as xdic;
							ls_result = (js_ServiceInfo == null ? null : js_ServiceInfo.GetString("ServiceDate"));
							break;
						default:
							ls_result = sys_config[as_key];
							break;
					}
				}
				break;
			case "HEARTBEAT":    //心跳检测
				break;
			default:    // the one-argument form, GetServiceProperty("Corpid"): the item is a key of the configuration
				// FirstOrDefault on key/value pairs yields a null Value when no key matches. The
				// lookup then falls back to the service-wide configuration, e.g. "corpid" matches
				// a key "Corpid".
				ls_result = sys_config.FirstOrDefault(kv => kv.Key.Equals(ls_item, StringComparison.OrdinalIgnoreCase)).Value
					?? Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config.FirstOrDefault(kv => kv.Key.Equals(ls_item, StringComparison.OrdinalIgnoreCase)).Value;
				break;
		}
		Write(ls_result);
	}
	/// <summary>
	/// An empty parm is rejected, while a null parm skips parsing. The Server entry overrides the
	/// CardServerInfo section, and func is used when the request has no Func.
	/// </summary>
	public void ServiceInvoke()
	{
		string ls_parm = Request.Json["parm"] as string;
		string lsSvrUrl = "CardServerInfo";
		string lsSvrName = string.Empty;
		string ServerInfo = Request.Json.GetString("Func").Trim();
		xdic js = null;
		HttpConnection hc = null;
		string result = string.Empty;

		if (ls_parm == string.Empty) throw new Exception("无效的传入参数");
		if (ls_parm != null && ls_parm != string.Empty) {
			js = g.xjson.to_object(ls_parm) as xdic;
			if (js != null) {
				lsSvrName = Jalmevik.Forest.ForestJson.GetItem(js, "Server");
				if (lsSvrName != string.Empty) lsSvrUrl = lsSvrName; // 是区分多个服务
				if (ServerInfo == string.Empty) ServerInfo = Jalmevik.Forest.ForestJson.GetItem(js, "func");
			}
		}
		switch (ServerInfo) {
			// These route names, and StoreCashInfo, are accepted without doing anything.
			case "Mis2Puma":
				break;
			case "Puma2Pos":
				break;
			case "Pos2Puma":
				break;
			case "Puma2Mis":
				break;
			case "GetSQLiteFileInfo":
				GetSQLiteFileInfo();
				break;
			case "VipInfoTraffic":
				if (ls_parm != null && ls_parm != string.Empty) js = g.xjson.to_object(ls_parm) as xdic;
				VipInfoTraffic(js);
				break;
			case "PushReceiptInfo":
				PushReceiptInfo();
				break;
			case "GetWebOrderInfo":
				GetWebOrderInfo();
				break;
			case "PushIntegralInfo":
				PushIntegralInfo();
				break;
			case "PushAccountCardInfo":
				PushAccountCardInfo();
				break;
			case "StoreCashInfo":
				break;
			case "UpPosProcess":
				UpPosProcess();
				break;
			case "UpdataToCardServer":
				UpdataToCardServer();
				break;
			case "WkqProcess":
				WkqProcess();
				break;
			case "UpdateOrAddCustomerInfo":
				UpdateOrAddCustomerInfo();
				break;
			case "UpdateCustomerInfo":
				UpdateCustomerInfo();
				break;
			case "ReplaceVipCard" when Jalmevik.NoName.ModuleFileName.ToLower() != "puma":    // on the card server; a store Puma hands it on (default)
				ReplaceVipCard();
				break;
			case "GetSellWasteDay":
				GetSellWasteDay();
				break;
			default:
				// Unlisted functions are forwarded to the remote service configured in the chosen
				// ini section. Only IsCompleted == 1 counts as success.
				hc = new HttpConnection();
				hc.Open(Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["iniFile"], lsSvrUrl);
				result = hc.ServiceInvoke(ServerInfo, ls_parm) as string;
				if (!(hc.IsCompleted == 1)) throw new Exception(hc.ErrorMessage);
				Write(result);
				break;
		}
	}
	/// <summary>
	/// The whole parm is forwarded to the ini section named by ServerInfo, using the Database given
	/// in parm. A parm that fails to parse, or lacks ServerInfo, is rejected.
	/// </summary>
	public void GetServiceResult()
	{
		string ldw_parm = Request.Json.GetString("parm");
		string ls_result = string.Empty;
		xdic js = null;
		string ls_ServerInfo = string.Empty;
		string iniurl = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["iniFile"];
		string resultJson = string.Empty;
		string ErrorMessage = string.Empty;
		try {
			js = g.xjson.to_object(ldw_parm) as xdic;
		} catch {
			throw new Jalmevik.ServerWarningException("ServerInfo参数无效!");
		}
		ls_ServerInfo = Jalmevik.Forest.ForestJson.GetItem(js, "ServerInfo");
		if (ls_ServerInfo == string.Empty) throw new Jalmevik.ServerWarningException("ServerInfo参数无效!");
		var hc = new Jalmevik.Forest.HttpConnection();
		hc.Open(iniurl, ls_ServerInfo);
		hc.Database = Jalmevik.Forest.ForestJson.GetItem(js, "Database");
		ls_result = hc.ServiceInvoke(Jalmevik.Forest.ForestJson.GetItem(js, "Func"), ldw_parm) as string;
		if (hc.IsCompleted != 1) throw new Jalmevik.ServerWarningException(hc.ErrorMessage);
		Write(ls_result);
	}
	public void SQLBuildMariaDBInsertFile()
	{
		string ls_return_value = string.Empty;
		string ls_sql = Request.Json.GetString("sql");
		string ls_table = Request.Json.GetString("table");
		string ls_option = Request.Json.GetString("option");
		// Int32.Parse throws when rows is empty or not a number.
		int li_rows = Int32.Parse(Request.Json.GetString("rows"));
		// Wrapping the list in commas makes ",nd," match only a whole item: "a,nd" matches, "and"
		// does not. YES is passed when nd is absent.
		string ls_dropcolumn = "," + Request.Json.GetString("dropcolumn") + ",";
		string ls_autocreatewhenstringtobin = string.Empty;
		if (ls_dropcolumn.ToLower().IndexOf(",nd,") < 0) ls_autocreatewhenstringtobin = "YES";

		try {
			var ss = cnn.SQLBuildMariaDBInsertFile(ls_sql, ls_table, "", ls_option, li_rows, ls_dropcolumn, ls_autocreatewhenstringtobin);
			if (ss != null) {
				// The result lists bare file names, each followed by a comma, e.g. "x.sql,y.sql,".
				foreach (var s in ss) {
					ls_return_value = ls_return_value + Path.GetFileName(s) + ",";
				}
			}
		} catch (Exception ex) {
			// Saves the failing SQL together with the error message, then rethrows.
			g.xerr.save_exception(new Exception(ls_sql + "\r\n\r\n" + ex.Message));
			throw ex;
		}
		Write(ls_return_value);
	}
	public void GetServerList()
	{
		object refov1 = null;
		string ls_organ = string.Empty;
		bool lb_has_find_organ = false;
		string ls_result = string.Empty;
		IForestConnection refov2 = null;
		string iniurl = Jalmevik.NoName.ApplicationPath + "\\" + Jalmevik.NoName.ModuleFileName + ".ini";

		// The puma module reads the ServerConfig section of its ini file; other modules open a
		// default connection.
		if (Jalmevik.NoName.ModuleFileName.ToLower() == "puma") {
			refov2 = Jalmevik.Forest.BaseConnection.GetConnection(iniurl, "[ServerConfig]");
			refov2.Open();
		} else {
			refov2 = new SQLDbConnection();
			refov2.Open();
		}

		var sh = Jalmevik.Forest.Tools.ShopExchange.ShopExchange.GetShopExchange(Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["MisType"]) as Jalmevik.Forest.Tools.ShopExchange.ShopExchange;
		// The corpid comes from service-wide configuration, not from the request.
		sh.corpid = Jalmevik.Forest.UnimassService<Jalmevik.Forest.ForestServer<Server.Token>>.sys_config["corpid"];
		refov1 = sh.GetServerList(refov2);
		refov2.Close();
		ls_result = xjson.to_string(refov1);
		Write(ls_result);
	}

	public void Authen()
	{
		// The ApplicationKey must equal the literal exactly (ordinal ==). CheckAuthen receives the
		// result and the message to report.
		CheckAuthen(Request.Json.GetString("ApplicationKey") == "YOUR_APPLICATION_KEY", "访问令牌无效。");
	}
}

public static class Sybase_ext
{
	/// <summary>
	/// Copies JSON rows into a DataWindow by matching each detail-band column's name to a key of
	/// the row.
	/// </summary>
	public static void ImportJson(this Sybase.DataWindow.DataStore dwo, List<xdic> data)
	{
		string ls_syntax_objects = string.Empty;
		string ls_band = string.Empty;
		string ls_type = string.Empty;
		int li_row = 0;
		List<g.xdic> fdic = new List<xdic>();
		string ls_columntype = string.Empty;
		string ls_objectname = string.Empty;

		// Describe returns the object names separated by tabs or spaces; these become commas so
		// Split yields one name per entry.
		ls_syntax_objects = "," + dwo.Describe("DataWindow.Objects").Replace("\t", ",").Replace(" ", ",") + ",";

		var aobj = ls_syntax_objects.Split(',');
		foreach (var s in aobj) {
			if (s.Trim() == string.Empty) {
				continue;
			}
			// Objects whose band, type or coltype cannot be described are skipped.
			try {
				ls_band = dwo.Describe(s.Trim() + ".band").ToLower();
			} catch {
				continue;
			}
			if (ls_band != "detail") {
				continue;
			}
			try {
				ls_type = dwo.Describe(s.Trim() + ".type").ToLower();
			} catch {
				continue;
			}
			if (ls_type != "column") {
				continue;
			}

			try {
				ls_columntype = dwo.Describe(s.Trim() + ".coltype");
				// A length suffix is dropped, so "char(20)" becomes "char" and "decimal(2)"
				// becomes "decimal".
				if (ls_columntype.IndexOf("(") > 0) ls_columntype = ls_columntype.Substring(0, ls_columntype.IndexOf("("));
			} catch {
				continue;
			}
            xdic xd = new xdic();
			xd["name"] = s;
			xd["type"] = ls_type;
			xd["band"] = ls_band;
			xd["datatype"] = ls_columntype;
			fdic.Add(xd);
		}
		foreach (var dic in data) {
			// InsertRow(0) appends a new row at the end, and its number receives the values.
			li_row = dwo.InsertRow(0);
			foreach (var odic in fdic) {
				ls_objectname = odic.GetString("name");
				// Null values are skipped, leaving the column at its default value.
				if (dic[ls_objectname] == null) {

				} else
					switch (odic.GetString("datatype")) {
						// Numeric column types are set as decimals, date types as DateTime, and
						// every other type as a string.
						case "decimal":
						case "long":
						case "int":
						case "double":
						case "float":
							dwo.SetItemDecimal(li_row, ls_objectname, dic.GetDecimal(ls_objectname));
							break;
						case "datetime":
						case "date":
							dwo.SetItemDateTime(li_row, ls_objectname, dic.GetDateTime(ls_objectname));
							break;
						default:
							dwo.SetItemString(li_row, ls_objectname, dic.GetString(ls_objectname));
							break;
					}
			}
		}
	}
}
