using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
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
		/// A new bill number of a bill type (the card server's numbering); its tables are not in
		/// the build yet, so it refuses until Puma's commands bring them.
		/// </summary>
		public virtual string GetServerBillid(string corpid, string type, string prefix = "", int length = 0, string database = "")
		{
			throw new NotSupportedException("GetServerBillid: bill numbering is not in the build yet");
		}

		/// <summary>A server function by name; only server connections have one.</summary>
		public virtual object ServiceInvoke(string func, string parm)
		{
			throw new NotSupportedException(GetType().Name + " has no server functions");
		}

		public abstract List<string> SQLBuildMariaDBInsertFile(string sql, string table, string filePrefix, string option, int rows, string dropColumns = "", string autoCreate = "");
	}
}
