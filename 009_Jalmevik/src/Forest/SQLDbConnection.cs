using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using g;
using Ionic.Zip;
using Jalmevik.Data;
using MySql.Data.MySqlClient;

namespace Jalmevik.Forest
{
	/// <summary>
	/// A MariaDB/MySQL connection (SQLiteDBConnection derives from it for SQLite). It opens
	/// from its properties, or from an ini section with the keys DBMS, ServerIP (or
	/// ServerName; "host:port" allowed), Port, Database, Logid, LogPass and DBFile.
	/// </summary>
	public class SQLDbConnection : TalderexDbConnection
	{
		private string _database = string.Empty;
		private string _section = "Main";

		public string ConnectionType { get; set; }
		public string ConnectionString { get; set; }
		public string ServerIP { get; set; }
		public string ServerName { get; set; }
		public string Port { get; set; }
		public string LogPass { get; set; }
		public virtual string DBFile { get; set; }

		public SQLDbConnection()
		{
			DBMS = "MariaDB";
			ConnectionType = "OLEDB";
		}

		/// <summary>
		/// iniOrSection: an ini file (its [Main] section) or a section of the program's ini.
		/// </summary>
		public SQLDbConnection(string iniOrSection) : this()
		{
			if (iniOrSection.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) || File.Exists(iniOrSection)) iniFile = iniOrSection;
			else _section = iniOrSection;
		}

		public static SQLDbConnection Create(string dbms)
		{
			return string.Equals(dbms, "SQLITE", StringComparison.OrdinalIgnoreCase) ? new SQLiteDBConnection() : new SQLDbConnection { DBMS = dbms };
		}

		public override string Database
		{
			get { return _database; }
			set
			{
				_database = value ?? string.Empty;
				if (IsConnected && _database.Length > 0) BaseConnection.ChangeDatabase(_database);
			}
		}

		/// <summary>
		/// Takes the connection keys of an ini section; keys the section lacks keep their value.
		/// </summary>
		internal void Load(string ini, string section)
		{
			iniFile = ini;
			_section = section;
			var opt = new OptionCarry(ini);
			DBMS = opt.GetString(section, "DBMS", DBMS);
			ServerIP = opt.GetString(section, "ServerIP", ServerIP);
			ServerName = opt.GetString(section, "ServerName", ServerName);
			Port = opt.GetString(section, "Port", Port);
			Database = opt.GetString(section, "Database", Database);
			Logid = opt.GetString(section, "Logid", Logid);
			LogPass = opt.GetString(section, "LogPass", LogPass);
			string file = opt.GetString(section, "DBFile");
			if (file.Length > 0) DBFile = file;
		}

		/// <summary>
		/// Opens with the connection string if one is set, else with the properties, else with
		/// the section of the ini (the program's own ini, [Main], unless named otherwise); a
		/// Database set before stays the one opened.
		/// </summary>
		public override void Open()
		{
			if (string.IsNullOrEmpty(ConnectionString) && string.IsNullOrEmpty(ServerIP) && string.IsNullOrEmpty(ServerName))
			{
				string database = Database;
				Load(string.IsNullOrEmpty(iniFile) ? DefaultIniFile : iniFile, _section);
				if (database.Length > 0) Database = database;
			}
			((xda)this).Open(string.IsNullOrEmpty(ConnectionString) ? BuildConnectionString() : ConnectionString);
		}

		/// <summary>
		/// A connection string (it holds '='), else an ini file opened at its [Main] section.
		/// </summary>
		public override void Open(string ini)
		{
			if (ini.IndexOf('=') >= 0)
			{
				ConnectionString = ini;
				Open();
			}
			else Open(ini, "Main");
		}

		public override void Open(string ini, string section)
		{
			Load(ini, section.Trim().TrimStart('[').TrimEnd(']'));
			Open();
		}

		private string BuildConnectionString()
		{
			string host = string.IsNullOrEmpty(ServerIP) ? ServerName : ServerIP;
			string port = Port;
			if (host != null && host.IndexOf(':') > 0)
			{
				port = host.Substring(host.IndexOf(':') + 1);
				host = host.Substring(0, host.IndexOf(':'));
			}
			var b = new MySqlConnectionStringBuilder
			{
				Server = string.IsNullOrEmpty(host) ? "localhost" : host,
				UserID = Logid ?? string.Empty,
				Password = LogPass ?? string.Empty,
				Database = Database,
				CharacterSet = "utf8mb4",
				SslMode = MySqlSslMode.None,
				AllowUserVariables = true,
				ConvertZeroDateTime = true,
			};
			if (!string.IsNullOrEmpty(port)) b.Port = uint.Parse(port);
			return b.ConnectionString;
		}

		protected override DbConnection GetConnection()
		{
			return new MySqlConnection();
		}

		protected override DbDataAdapter GetDataAdapter(DbCommand command)
		{
			return new MySqlDataAdapter(command as MySqlCommand);
		}

		public override int LastInsertID
		{
			get { return get_int32("SELECT LAST_INSERT_ID()"); }
		}

		/// <summary>
		/// A copy with the same settings, not open.
		/// </summary>
		public override object Clone()
		{
			var copy = (SQLDbConnection)MemberwiseClone();
			copy.BaseConnection = null;
			copy.ex = null;
			return copy;
		}

		public bool ExistsTable(string table)
		{
			return ExistsObject(table, "table");
		}

		public bool DBObjectExists(string name)
		{
			return ExistsObject(name, "table") || ExistsObject(name, "view") || ExistsObject(name, "procedure");
		}

		/// <summary>
		/// Whether the current database holds the object: type "U"/"table", "V"/"view",
		/// "P"/"procedure", "FN"/"function", "TR"/"trigger".
		/// </summary>
		public virtual bool ExistsObject(string name, string type)
		{
			string sql;
			switch ((type ?? "table").ToUpper())
			{
				case "V":
				case "VIEW":
					sql = "select 1 from information_schema.views where table_schema=database() and table_name=@name";
					break;
				case "P":
				case "PROCEDURE":
				case "FN":
				case "FUNCTION":
					sql = "select 1 from information_schema.routines where routine_schema=database() and routine_name=@name";
					break;
				case "TR":
				case "TRIGGER":
					sql = "select 1 from information_schema.triggers where trigger_schema=database() and trigger_name=@name";
					break;
				default:
					sql = "select 1 from information_schema.tables where table_schema=database() and table_name=@name";
					break;
			}
			return ExistsWith(sql, "@name", name);
		}

		public virtual bool TBColumnExists(string table, string column)
		{
			return ExistsWith("select 1 from information_schema.columns where table_schema=database() and table_name=@name and column_name=@column",
				"@name", table, "@column", column);
		}

		private bool ExistsWith(string sql, params string[] namesAndValues)
		{
			using (DbCommand cmd = Command(sql, namesAndValues))
			using (IDataReader reader = cmd.ExecuteReader()) return reader.Read();
		}

		/// <summary>
		/// Runs a script file: statements end with ';' (or the delimiter a DELIMITER line sets)
		/// at the end of a line. A missing file returns false; a failing statement is thrown.
		/// </summary>
		public virtual bool ExecuteSQLFile(string file)
		{
			if (!File.Exists(file)) return false;
			string delimiter = ";";
			var statement = new StringBuilder();
			foreach (string raw in base_function.ReadAllFormatText(file).Replace("\r\n", "\n").Split('\n'))
			{
				string line = raw.TrimEnd();
				if (statement.Length == 0 && line.Trim().StartsWith("DELIMITER ", StringComparison.OrdinalIgnoreCase))
				{
					delimiter = line.Trim().Substring(10).Trim();
					continue;
				}
				statement.Append(line).Append('\n');
				if (!line.EndsWith(delimiter)) continue;
				string sql = statement.ToString().TrimEnd();
				sql = sql.Substring(0, sql.Length - delimiter.Length);
				statement.Clear();
				if (sql.Trim().Length > 0) Execute(sql);
			}
			if (statement.ToString().Trim().Length > 0) Execute(statement.ToString());
			return true;
		}

		/// <summary>
		/// Extracts a zipped SQL package (with password) into dir (a new folder under temp\
		/// when dir is "") and runs the .sql files of each folder named in types, folder by
		/// folder and file by file in name order, in database when one is named. Files match
		/// filter ("" = *.sql). Returns "" or the error.
		/// </summary>
		public string ExecuteZipPackage(string zipFile, ref string dir, string password, string types, string filter, string database)
		{
			try
			{
				if (string.IsNullOrEmpty(dir)) dir = Path.Combine(Path.Combine(NoName.ApplicationPath, "temp"), Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				using (ZipFile zip = ZipFile.Read(zipFile))
				{
					if (!string.IsNullOrEmpty(password)) zip.Password = password;
					zip.ExtractAll(dir, ExtractExistingFileAction.OverwriteSilently);
				}
				if (!string.IsNullOrEmpty(database)) Database = database;
				string[] folders = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories);
				foreach (string type in types.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
					foreach (string folder in folders.Where(f => string.Equals(Path.GetFileName(f), type, StringComparison.OrdinalIgnoreCase)))
						foreach (string file in Directory.GetFiles(folder, string.IsNullOrEmpty(filter) ? "*.sql" : filter).OrderBy(f => f, StringComparer.Ordinal))
							ExecuteSQLFile(file);
				return string.Empty;
			}
			catch (Exception e)
			{
				ex = e;
				return e.Message;
			}
		}

		/// <summary>
		/// Stores JSON rows in table and returns how many were stored. mode "update" inserts
		/// each row and updates the columns of a row whose key already exists (SQLite: insert or
		/// replace); other modes are those of ForestJson.to_sql.
		/// </summary>
		public int JsonInsertToTable(object[] rows, string table, string mode, string columns, string dropColumns)
		{
			int count = 0;
			bool sqlite = string.Equals(DBMS, "SQLite", StringComparison.OrdinalIgnoreCase);
			foreach (xdic row in ForestJson.to_xdiclist(rows))
			{
				string sql = ForestJson.to_sql(row, table, mode == "update" ? (sqlite ? "insert or replace" : "insert") : mode, columns, dropColumns, "");
				if (sql.Trim().Length == 0) continue;
				if (mode == "update" && !sqlite)
				{
					string[] cols = sql.Substring(sql.IndexOf('(') + 1, sql.IndexOf(')') - sql.IndexOf('(') - 1).Split(',');
					sql = sql.TrimEnd() + " on duplicate key update " + string.Join(",", cols.Select(c => c + "=values(" + c + ")"));
				}
				Execute(sql);
				count++;
			}
			return count;
		}
	}
}
