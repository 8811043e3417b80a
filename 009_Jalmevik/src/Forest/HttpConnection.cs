using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The client of the store and head-office servers (ForestServer): each command is a POST of
	/// its parameters as a JSON object to http://host:port/Server/Token/&lt;command&gt;; the reply
	/// body is what the command wrote. A status other than 200 carries the server's error
	/// message. Commands that fail leave IsCompleted 0 and the message in ErrorMessage; the
	/// IForestConnection data calls (GetSQLJSon, GetString, Exists, ...) throw instead, as a
	/// database connection does.
	/// </summary>
	public class HttpConnection : BaseConnection
	{
		private string _database = string.Empty;
		private string _section = "ServerConfig";
		private string _error = string.Empty;

		public string ServerName { get; set; } = string.Empty;
		public string ServerPort { get; set; } = "7296";
		/// <summary>The transport the caller names ("HTTP"); this client speaks HTTP only.</summary>
		public string ConnectionType { get; set; } = "HTTP";
		public bool IsBackground { get; set; }
		public bool IsConnected { get; protected set; }
		/// <summary>1 when the last command succeeded, 0 when it failed.</summary>
		public int IsCompleted { get; protected set; }
		/// <summary>Milliseconds a command may take.</summary>
		public int Timeout { get; set; } = 100000;

		public HttpConnection()
		{
			DBMS = "HTTP";
		}

		public string Host
		{
			get { return ServerName; }
			set { ServerName = value; }
		}

		public int Port
		{
			get { int port; return int.TryParse(ServerPort, out port) ? port : 0; }
			set { ServerPort = value.ToString(CultureInfo.InvariantCulture); }
		}

		public override string Database
		{
			get { return _database; }
			set { _database = value ?? string.Empty; }
		}

		public override string ErrorMessage { get { return _error; } }

		#region connecting
		/// <summary>
		/// Takes Server (or ServerHost) and Port (or ServerPort) of an ini section, as the clients
		/// write them; "host:port" in Server is allowed.
		/// </summary>
		internal void Load(string ini, string section)
		{
			iniFile = string.IsNullOrEmpty(ini) ? DefaultIniFile : ini;
			_section = (section ?? string.Empty).Trim().TrimStart('[').TrimEnd(']');
			var opt = new OptionCarry(iniFile);
			ServerName = opt.GetString(_section, "Server", opt.GetString(_section, "ServerHost", ServerName));
			ServerPort = opt.GetString(_section, "Port", opt.GetString(_section, "ServerPort", ServerPort));
			Database = opt.GetString(_section, "Database", Database);
			int colon = ServerName.LastIndexOf(':');
			if (colon > 0 && ServerName.IndexOf(':') == colon)
			{
				ServerPort = ServerName.Substring(colon + 1);
				ServerName = ServerName.Substring(0, colon);
			}
		}

		/// <summary>
		/// Asks the server for its status; false (with ErrorMessage) when it does not answer.
		/// </summary>
		public bool Connect()
		{
			GetServiceStatus(string.Empty);
			IsConnected = IsCompleted == 1;
			return IsConnected;
		}

		public bool Connect(string host, int port)
		{
			ServerName = host;
			ServerPort = port.ToString(CultureInfo.InvariantCulture);
			return Connect();
		}

		public override void Open()
		{
			if (string.IsNullOrEmpty(ServerName)) Load(iniFile, _section);
			if (!Connect()) throw new ServerWarningException("服务器连接失败:" + ErrorMessage);
		}

		/// <summary>The [ServerConfig] section of an ini file.</summary>
		public override void Open(string ini)
		{
			Open(ini, "ServerConfig");
		}

		public override void Open(string ini, string section)
		{
			Load(ini, section);
			Open();
		}

		public void Open(string host, int port)
		{
			if (!Connect(host, port)) throw new ServerWarningException("服务器连接失败:" + ErrorMessage);
		}

		public override void Close()
		{
			IsConnected = false;
		}

		public override object Clone()
		{
			var copy = (HttpConnection)MemberwiseClone();
			copy.IsConnected = false;
			return copy;
		}
		#endregion

		#region transport
		/// <summary>
		/// Sends one command and returns the reply body; a failure status throws with the
		/// server's message.
		/// </summary>
		protected virtual byte[] Send(string command, string body, xdic headers)
		{
			var request = (HttpWebRequest)WebRequest.Create(string.Format("http://{0}:{1}/Server/Token/{2}", ServerName, ServerPort, command));
			request.Method = "POST";
			request.Timeout = Timeout;
			request.ReadWriteTimeout = Timeout;
			request.ContentType = "application/json; charset=utf-8";
			request.KeepAlive = false;
			foreach (var kv in headers) request.Headers[kv.Key] = Convert.ToString(kv.Value);
			byte[] data = Encoding.UTF8.GetBytes(body);
			request.ContentLength = data.Length;
			using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);

			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			using (response)
			using (var stream = response.GetResponseStream())
			using (var buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string message = Encoding.UTF8.GetString(buffer.ToArray());
					throw new ServerWarningException(message.Length > 0 ? message : (int)response.StatusCode + " " + response.StatusDescription);
				}
				return buffer.ToArray();
			}
		}

		/// <summary>
		/// The headers every command carries: the calling program and the database asked for.
		/// </summary>
		protected virtual xdic RequestHeaders()
		{
			var headers = new xdic("appname", NoName.ModuleFileName);
			if (Database.Length > 0) headers["database"] = Database;
			return headers;
		}

		private byte[] Call(string command, xdic parm, xdic headers)
		{
			try
			{
				var all = RequestHeaders();
				if (headers != null) foreach (var kv in headers) all[kv.Key] = kv.Value;
				byte[] reply = Send(command, xjson.to_string(parm ?? new xdic()), all);
				IsCompleted = 1;
				_error = string.Empty;
				ex = null;
				return reply;
			}
			catch (Exception e)
			{
				IsCompleted = 0;
				ex = e;
				_error = e.Message;
				return null;
			}
		}

		/// <summary>
		/// Runs a command; the reply as text, "" when it failed (IsCompleted 0, ErrorMessage).
		/// </summary>
		public string Invoke(string command, xdic parm)
		{
			byte[] reply = Call(command, parm, null);
			return reply == null ? string.Empty : Encoding.UTF8.GetString(reply);
		}

		private string Checked(string command, xdic parm)
		{
			string reply = Invoke(command, parm);
			if (IsCompleted != 1) throw ex;
			return reply;
		}
		#endregion

		#region the server's commands
		public string GetServiceStatus(string parm)
		{
			return Invoke("GetServiceStatus", new xdic("parm", parm));
		}

		public string GetDateTimeFromServer()
		{
			return GetServiceStatus(string.Empty);
		}

		public string GetServiceProperty(string item, string key = "")
		{
			return Invoke("GetServiceProperty", new xdic("item", item, "key", key));
		}

		public string ServerProFileString(string file, string section, string key, string def)
		{
			return Invoke("ServerProFileString", new xdic("file", file, "section", section, "key", key, "default", def));
		}

		public override object ServiceInvoke(string func, string parm)
		{
			return Invoke("ServiceInvoke", new xdic("Func", func, "parm", parm));
		}

		/// <summary>The function is parm's "func".</summary>
		public object ServiceInvoke(xdic parm)
		{
			return Invoke("ServiceInvoke", new xdic("parm", xjson.to_string(parm)));
		}

		public string OnlinePay(string parm) { return Invoke("OnlinePay", new xdic("parm", parm)); }
		public string GetOnlinePayResult(string parm) { return Invoke("GetOnlinePayResult", new xdic("parm", parm)); }
		public string OnlinePayCancel(string parm) { return Invoke("OnlinePayCancel", new xdic("parm", parm)); }
		public string OnlineSupply(string parm) { return Invoke("OnlineSupply", new xdic("parm", parm)); }
		public string GetOnlineSupplyResult(string parm) { return Invoke("GetOnlineSupplyResult", new xdic("parm", parm)); }
		public string GetCardMoney(string parm) { return Invoke("GetCardMoney", new xdic("parm", parm)); }

		public bool CardinfoSure(xdic parm)
		{
			Invoke("CardinfoSure", new xdic("parm", xjson.to_string(parm)));
			return IsCompleted == 1;
		}

		public bool ChangePassword(string table, string id, string oldPassword, string newPassword)
		{
			Invoke("ChangePassword", new xdic("table", table, "id", id, "old", oldPassword, "new", newPassword));
			return IsCompleted == 1;
		}

		public bool UpdataToServer(string sql)
		{
			Invoke("UpdataToServer", new xdic("sql", sql));
			return IsCompleted == 1;
		}

		public bool DataExchangeProcess(string billid)
		{
			Invoke("DataExchangeProcess", new xdic("billid", billid));
			return IsCompleted == 1;
		}

		/// <summary>The columns of the handhelds' tables (EmptyDB, GenerateSmartData) GetSmartDataChange sends rows of.</summary>
		private static readonly Dictionary<string, string> SmartColumns = new Dictionary<string, string>
		{
			{ "commodity", "corpid,code,depart,name,sort,spec,unit,package,conversion,costprice,price,memprice,keepday,nature,provider,style,state,spell" },
			{ "comm_barcode", "corpid,barcode,code" },
			{ "provider", "corpid,code,name,jyfs,linkman,fax,phone,handset,address,state" },
			{ "provider_price", "corpid,id,provider,code,costprice,rate,otherrate,state,kd" },
		};

		/// <summary>
		/// The store's items changed since lastdate: the server writes them as JSON lines (the
		/// table in tbname) into a file of its temp folder and answers the file's name; saved as
		/// localFile in the form the handheld runs, a SQLite statement a line. "" when it fails.
		/// </summary>
		public string GetSmartDataChange(string shop, string lastdate, string localFile)
		{
			string name = Invoke("GetSmartDataChange", new xdic("ShopCode", shop, "lastdate", lastdate));
			if (IsCompleted != 1 || !GetFile("temp", name, localFile)) return string.Empty;
			var sql = new StringBuilder();
			foreach (string line in File.ReadAllLines(localFile))
			{
				var row = xjson.to_object(line) as xdic;
				string columns;
				if (row != null && SmartColumns.TryGetValue(row.GetString("tbname"), out columns))
					sql.AppendLine(ForestJson.to_sql(row, row.GetString("tbname"), "insert or replace", columns, "", ";"));
			}
			File.WriteAllText(localFile, sql.ToString());
			return localFile;
		}

		public string SQLToDeleteAndInsertIntoTable(string sql, string dbms, string table, string keyColumn)
		{
			return Invoke("SQLToDeleteAndInsertIntoTable", new xdic("sql", sql, "dbms", dbms, "table", table, "key", keyColumn));
		}

		public string GetServerFileInfo(string dir, string name, string item)
		{
			return Invoke("GetServerFileInfo", new xdic("type", dir, "name", name, "item", item));
		}

		/// <summary>A file of the server's folder dir (FileType) saved as localFile.</summary>
		public bool GetFile(string dir, string name, string localFile)
		{
			byte[] reply = Call("GetFile", new xdic("type", dir, "name", name), new xdic("FileType", dir, "FileName", name));
			if (reply == null) return false;
			new FileInfo(localFile).Directory.Create();
			File.WriteAllBytes(localFile, reply);
			return true;
		}

		/// <summary>A file of the server's Temp folder (the "File" reply of GetSQLJSon), which the server drops once sent.</summary>
		public override bool GetFile(string remoteFile, string localFile)
		{
			return GetFile("Temp", remoteFile, localFile);
		}

		/// <summary>The server's package folder (PrnStyle...) as the zip &lt;folder&gt;.dll beside the program.</summary>
		public bool GetPackageFolder(string folder)
		{
			byte[] reply = Call("GetPackageFolder", new xdic("folder", folder), null);
			if (reply == null) return false;
			File.WriteAllBytes(Path.Combine(NoName.ApplicationPath, folder + ".dll"), reply);
			return true;
		}

		/// <summary>The client's update package item saved as resultFile.</summary>
		public bool GetUpdatePackage(string item, string resultFile)
		{
			byte[] reply = Call("GetUpdatePackage", new xdic("item", item), null);
			if (reply == null || reply.Length == 0) return false;
			File.WriteAllBytes(resultFile, reply);
			return true;
		}

		public bool GetUpdatePackage()
		{
			string file = Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".zip");
			if (!GetUpdatePackage(NoName.ModuleFileName, file)) return false;
			Zip.Decompress(file, NoName.ApplicationPath);
			return true;
		}
		#endregion

		#region IForestConnection: SQL run by the server
		public override string GetSQLResult(string sql)
		{
			return Invoke("GetSQLResult", new xdic("sql", sql, "db", Database));
		}

		public override string GetString(string sql)
		{
			return Checked("GetString", new xdic("sql", sql, "db", Database));
		}

		public override decimal GetDecimal(string sql, params object[] args)
		{
			string text = GetString(args != null && args.Length > 0 ? string.Format(sql, args) : sql);
			decimal value;
			return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0m;
		}

		public override List<xdic> GetSQLJSon(string sql)
		{
			var rows = xjson.to_object(Checked("GetSQLJSon", new xdic("sql", sql, "db", Database))) as object[];
			var list = new List<xdic>();
			if (rows != null) foreach (object row in rows) list.Add(row as xdic);
			return list;
		}

		public override object GetSQLJSon(string sql, object args, string returnType)
		{
			string text = args is object[] ? string.Format(sql, (object[])args) : sql;
			var rows = xjson.to_object(Checked("GetSQLJSon", new xdic("sql", text, "db", Database, "ReturnType", returnType))) as object[];
			var list = new List<xdic>();
			if (rows != null) foreach (object row in rows) list.Add(row as xdic);
			return list;
		}

		public override bool Exists(string sql)
		{
			return GetString(sql).Length > 0;
		}

		public override void Execute(string sql)
		{
			Checked("ExecuteSQL", new xdic("sql", sql, "db", Database, "transaction", "EXECUTE"));
		}

		public override int ExecuteSQL(string sql)
		{
			Invoke("ExecuteSQL", new xdic("sql", sql, "db", Database));
			return IsCompleted == 1 ? 0 : -1;
		}

		public override int ExecuteTransaction(string sql)
		{
			Checked("ExecuteSQL", new xdic("sql", sql, "db", Database, "transaction", "YES"));
			return 0;
		}

		public override bool ExecuteSQLTransaction(string sql)
		{
			Invoke("ExecuteSQL", new xdic("sql", sql, "db", Database, "transaction", "YES"));
			return IsCompleted == 1;
		}

		public override int ExecuteProc(string sql)
		{
			return ExecuteSQL(CallSyntax(sql));
		}

		/// <summary>
		/// The server writes the files into its Result folder and answers their names ("a,b,");
		/// each is fetched beside filePrefix (Result\ of this side when "") and its local path given.
		/// </summary>
		public override List<string> SQLBuildMariaDBInsertFile(string sql, string table, string filePrefix, string option, int rows, string dropColumns = "", string autoCreate = "")
		{
			string names = Checked("SQLBuildMariaDBInsertFile", new xdic("sql", sql, "table", table, "option", option,
				"rows", rows, "dropcolumn", dropColumns, "autocreate", autoCreate, "db", Database));
			string dir = string.IsNullOrEmpty(filePrefix) ? Path.Combine(NoName.ApplicationPath, "Result") : Path.GetDirectoryName(filePrefix);
			Directory.CreateDirectory(dir);
			var list = new List<string>();
			foreach (string name in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!GetFile("Result", name, Path.Combine(dir, name))) throw new Exception(ErrorMessage);
				list.Add(Path.Combine(dir, name));
			}
			return list;
		}

		public override int int32(string sql, params object[] args)
		{
			return (int)GetDecimal(sql, args);
		}
		#endregion
	}
}
