using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The base of every connection kind, and the factory that builds the kind an ini section
	/// describes.
	/// </summary>
	public abstract class BaseConnection : xda, IForestConnection
	{
		/// <summary>
		/// The key a client presents to the server.
		/// </summary>
		public static string ApplicationKey = string.Empty;

		public static BaseConnection GetConnection(string ini)
		{
			return GetConnection(ini, string.Empty);
		}

		/// <summary>
		/// A connection, not yet open, of the kind the section of ini names by its DBMS key
		/// ("MariaDB"/"MySQL", "SQLite"); a section without DBMS that names a Server (or
		/// ServerHost) is a server reached over HTTP. ini "" is the program's own ini; the
		/// section may be written with its brackets.
		/// </summary>
		public static BaseConnection GetConnection(string ini, string section)
		{
			if (string.IsNullOrEmpty(ini)) ini = DefaultIniFile;
			section = (section ?? string.Empty).Trim().TrimStart('[').TrimEnd(']');
			var opt = new OptionCarry(ini);
			string dbms = opt.GetString(section, "DBMS");
			if (dbms.Length == 0 && opt.GetString(section, "Server", opt.GetString(section, "ServerHost")).Length > 0)
			{
				var http = new HttpConnection();
				http.Load(ini, section);
				return http;
			}
			SQLDbConnection cnn;
			switch (dbms.ToUpper())
			{
				case "MARIADB":
				case "MYSQL":
					cnn = new SQLDbConnection();
					break;
				case "SQLITE":
					cnn = SQLDbConnection.Create("SQLITE");
					break;
				default:
					throw new NotSupportedException("[" + section + "] in " + ini + ": no connection kind for DBMS '" + dbms + "'");
			}
			cnn.Load(ini, section);
			return cnn;
		}

		internal static string DefaultIniFile
		{
			get { return Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".ini"); }
		}

		protected override DbConnection GetConnection()
		{
			throw new NotSupportedException(GetType().Name + " has no ADO.NET connection");
		}

		protected override DbDataAdapter GetDataAdapter(DbCommand command)
		{
			throw new NotSupportedException(GetType().Name + " has no ADO.NET connection");
		}

		public abstract string Database { get; set; }
		public virtual string DBMS { get; set; }
		public virtual string iniFile { get; set; }
		public virtual string Logid { get; set; }
		public virtual string Certificate { get; set; }
		public Exception ex { get; protected set; }
		public virtual string ErrorMessage { get { return ex == null ? string.Empty : ex.Message; } }

		public abstract void Open();
		public new abstract void Open(string ini);
		public abstract void Open(string ini, string section);
		public abstract object Clone();

		public abstract string GetString(string sql);
		public abstract decimal GetDecimal(string sql, params object[] args);
		public abstract List<xdic> GetSQLJSon(string sql);
		public abstract object GetSQLJSon(string sql, object args, string returnType);
		public abstract string GetSQLResult(string sql);
		public abstract bool Exists(string sql);
		public abstract void Execute(string sql);
		public abstract int ExecuteSQL(string sql);
		public abstract int ExecuteTransaction(string sql);
		public abstract bool ExecuteSQLTransaction(string sql);
		public abstract int ExecuteProc(string sql);
		public abstract bool GetFile(string remoteFile, string localFile);
		/// <summary>
		/// A new number of a bill type: type is its system_config code (e.g. bill_339) of corpid (of
		/// any corp when ""); the row's message is the counter, automatism_len the width (length
		/// when given), table_name/table_column the bills it numbers, whose numbers in use are
		/// skipped. The number is prefix and the counter padded with zeros to the width. A type
		/// without a row gets one (width length, else 10). The counter moves on and is read in one
		/// batch of statements, so two callers never get the same number.
		/// </summary>
		public virtual string GetServerBillid(string corpid, string type, string prefix = "", int length = 0, string database = "")
		{
			string db = string.IsNullOrEmpty(database) ? string.Empty : database + ".";
			string where = " where code=@type" + (string.IsNullOrEmpty(corpid) ? "" : " and corpid=@corpid");
			string counter = "insert ignore into " + db + "system_config(corpid,code,status,message,automatism_len) select @corpid,@type,1,'0',@length from dual where not exists(select 1 from " + db + "system_config" + where + ");"
				+ "set @billid=null; update " + db + "system_config set message=@billid:=cast(ifnull(nullif(message,''),'0') as unsigned)+1" + where + " limit 1;"
				+ "select concat_ws(char(9),ifnull(@billid,''),ifnull(automatism_len,0),ifnull(table_name,''),ifnull(table_column,'')) from " + db + "system_config" + where + " limit 1";
			object[] values = { "@corpid", corpid ?? "", "@type", type, "@length", length > 0 ? length : 10 };
			prefix = prefix ?? string.Empty;
			for (int i = 0; i < 1000; i++)
			{
				string[] row = GetStringWith(counter, values).Split('\t');
				if (row.Length < 4 || row[0] == string.Empty) return string.Empty;
				int width = length > 0 ? length : int.Parse(row[1]) > 0 ? int.Parse(row[1]) : 10;
				string billid = prefix + row[0].PadLeft(Math.Max(0, width - prefix.Length), '0');
				if (row[2] == string.Empty || row[3] == string.Empty || GetStringWith("select 1 from " + db + row[2] + " where " + row[3] + "=@id", "@id", billid).Length == 0)
					return billid;
			}
			return string.Empty;
		}

		/// <summary>
		/// The first column of the first row of sql as text ("" when none); its values stand in it
		/// as markers (@name), namesAndValues gives names and values in turn. A server's commands
		/// carry SQL text only, so here the values go in as literals; a direct connection hands
		/// them to its command as parameters.
		/// </summary>
		protected virtual string GetStringWith(string sql, params object[] namesAndValues)
		{
			var values = new Dictionary<string, object>();
			for (int i = 0; i < namesAndValues.Length; i += 2) values[(string)namesAndValues[i]] = namesAndValues[i + 1];
			return GetString(Regex.Replace(sql, @"@\w+", m => values.ContainsKey(m.Value) ? ForestJson.Literal(values[m.Value], false) : m.Value));
		}

		/// <summary>
		/// A stored procedure's call in MariaDB's form: the T-SQL "execute [db.]proc 'a','b'" the
		/// callers write becomes "call [db.]proc('a','b')"; other SQL is given back unchanged.
		/// </summary>
		public static string CallSyntax(string sql)
		{
			Match call = Regex.Match(sql ?? string.Empty, @"^\s*exec(?:ute)?\s+([\w.]+)\s*(.*?)[\s;]*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			return call.Success ? "call " + call.Groups[1].Value + "(" + call.Groups[2].Value + ")" : sql;
		}

		/// <summary>A server function by name; only server connections have one.</summary>
		public virtual object ServiceInvoke(string func, string parm)
		{
			throw new NotSupportedException(GetType().Name + " has no server functions");
		}

		public abstract List<string> SQLBuildMariaDBInsertFile(string sql, string table, string filePrefix, string option, int rows, string dropColumns = "", string autoCreate = "");
	}
}
