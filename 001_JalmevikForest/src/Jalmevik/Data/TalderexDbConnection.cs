using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using g;
using Jalmevik.Forest;

namespace Jalmevik.Data
{
	/// <summary>
	/// SQL over an open ADO.NET connection (xda.BaseConnection): readers, single values,
	/// statements with or without a transaction, rows as xdic. The fmt/args forms fill the SQL
	/// with string.Format, as their callers write it. Errors of the bool/-1 forms are kept in ex.
	/// </summary>
	public abstract class TalderexDbConnectionBase : BaseConnection
	{
		public bool IsConnected
		{
			get { return BaseConnection != null && BaseConnection.State == ConnectionState.Open; }
		}

		protected static string Fill(string sql, object[] args)
		{
			return args == null || args.Length == 0 ? sql : string.Format(sql, args);
		}

		protected DbCommand Command(string sql)
		{
			DbCommand cmd = BaseConnection.CreateCommand();
			cmd.CommandText = sql;
			cmd.CommandTimeout = 0;
			return cmd;
		}

		/// <summary>A command whose values are its parameters: names and values in turn.</summary>
		protected DbCommand Command(string sql, object[] namesAndValues)
		{
			DbCommand cmd = Command(sql);
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				DbParameter p = cmd.CreateParameter();
				p.ParameterName = (string)namesAndValues[i];
				p.Value = namesAndValues[i + 1];
				cmd.Parameters.Add(p);
			}
			return cmd;
		}

		protected override string GetStringWith(string sql, params object[] namesAndValues)
		{
			using (DbCommand cmd = Command(sql, namesAndValues)) return ForestJson.ToText(cmd.ExecuteScalar());
		}

		/// <summary>
		/// A reader on the connection; with several statements it is on the first result set.
		/// </summary>
		public IDataReader GetReader(string sql, params object[] args)
		{
			return Command(Fill(sql, args)).ExecuteReader();
		}

		/// <summary>
		/// A reader over rows already read, so the connection is free while it is used.
		/// </summary>
		public IDataReader GetTableReader(string sql, params object[] args)
		{
			var table = new DataTable();
			using (IDataReader reader = GetReader(sql, args)) table.Load(reader);
			return table.CreateDataReader();
		}

		private object Scalar(string sql, object[] args)
		{
			using (DbCommand cmd = Command(Fill(sql, args)))
			{
				object value = cmd.ExecuteScalar();
				return value is DBNull ? null : value;
			}
		}

		public override string GetString(string sql)
		{
			return GetString(sql, null);
		}

		/// <summary>
		/// The first column of the first row as text, "" when there is no row.
		/// </summary>
		public string GetString(string sql, params object[] args)
		{
			return ForestJson.ToText(Scalar(sql, args));
		}

		public int GetInt32(string sql, params object[] args)
		{
			object value = Scalar(sql, args);
			return value == null ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
		}

		public long GetInt64(string sql, params object[] args)
		{
			object value = Scalar(sql, args);
			return value == null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
		}

		public double GetDouble(string sql, params object[] args)
		{
			object value = Scalar(sql, args);
			return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
		}

		public override decimal GetDecimal(string sql, params object[] args)
		{
			object value = Scalar(sql, args);
			return value == null ? 0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		public override bool Exists(string sql)
		{
			return Exists(sql, null);
		}

		public bool Exists(string sql, params object[] args)
		{
			using (IDataReader reader = GetReader(sql, args)) return reader.Read();
		}

		public bool exists(string sql)
		{
			return Exists(sql);
		}

		public override void Execute(string sql)
		{
			using (DbCommand cmd = Command(sql)) cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// Runs sql and returns the rows it changed, or -1 with the error in ex.
		/// </summary>
		public override int ExecuteSQL(string sql)
		{
			try
			{
				ex = null;
				using (DbCommand cmd = Command(sql)) return cmd.ExecuteNonQuery();
			}
			catch (Exception e)
			{
				ex = e;
				return -1;
			}
		}

		public override int ExecuteProc(string sql)
		{
			return ExecuteSQL(CallSyntax(sql));
		}

		public int ExecuteTransaction(string sql, params object[] args)
		{
			return RunTransaction(Fill(sql, args));
		}

		public override int ExecuteTransaction(string sql)
		{
			return RunTransaction(sql);
		}

		/// <summary>
		/// Runs every statement of sql in one transaction: all or none. Returns the rows
		/// changed; an error rolls back and is thrown.
		/// </summary>
		private int RunTransaction(string sql)
		{
			using (DbTransaction tran = BaseConnection.BeginTransaction())
			using (DbCommand cmd = Command(sql))
			{
				cmd.Transaction = tran;
				try
				{
					int rows = cmd.ExecuteNonQuery();
					tran.Commit();
					return rows;
				}
				catch
				{
					tran.Rollback();
					throw;
				}
			}
		}

		/// <summary>
		/// ExecuteTransaction that answers false, with the error in ex, instead of throwing.
		/// </summary>
		public override bool ExecuteSQLTransaction(string sql)
		{
			try
			{
				ex = null;
				RunTransaction(sql);
				return true;
			}
			catch (Exception e)
			{
				ex = e;
				return false;
			}
		}

		public static xdic ReadRow(IDataRecord reader)
		{
			var row = new xdic();
			for (int i = 0; i < reader.FieldCount; i++)
			{
				object value = reader.GetValue(i);
				row[reader.GetName(i)] = value is DBNull ? null : value;
			}
			return row;
		}

		public override List<xdic> GetSQLJSon(string sql)
		{
			var rows = new List<xdic>();
			using (IDataReader reader = GetReader(sql))
				while (reader.Read()) rows.Add(ReadRow(reader));
			return rows;
		}

		/// <summary>
		/// With returnType "File" the rows go as JSON into a file under Result\ and the answer
		/// is one row {File: that file} for GetFile; otherwise the rows themselves.
		/// </summary>
		public override object GetSQLJSon(string sql, object args, string returnType)
		{
			List<xdic> rows = GetSQLJSon(args is object[] ? Fill(sql, (object[])args) : sql);
			if (!string.Equals(returnType, "File", StringComparison.OrdinalIgnoreCase)) return rows;
			string dir = Path.Combine(NoName.ApplicationPath, "Result");
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".json");
			File.WriteAllText(file, xjson.to_string(rows), Encoding.UTF8);
			return new List<xdic> { new xdic("File", file) };
		}

		/// <summary>
		/// The rows as text: columns joined by tabs, rows by CR LF.
		/// </summary>
		public override string GetSQLResult(string sql)
		{
			var text = new StringBuilder();
			using (IDataReader reader = GetReader(sql))
				while (reader.Read())
				{
					if (text.Length > 0) text.Append("\r\n");
					for (int i = 0; i < reader.FieldCount; i++)
					{
						if (i > 0) text.Append('\t');
						text.Append(ForestJson.ToText(reader.GetValue(i)));
					}
				}
			return text.ToString();
		}

		/// <summary>
		/// A file this side wrote (GetSQLJSon "File", SQLBuildMariaDBInsertFile) copied to localFile.
		/// </summary>
		public override bool GetFile(string remoteFile, string localFile)
		{
			if (!File.Exists(remoteFile)) return false;
			File.Copy(remoteFile, localFile, true);
			return true;
		}
	}

	/// <summary>
	/// SQL text built from rows that were read: insert and replace statements and dumps.
	/// </summary>
	public abstract class TalderexDbConnection : TalderexDbConnectionBase
	{
		/// <summary>
		/// One statement per row of the reader: verb ("insert into", "replace into", "insert or
		/// replace into") table(columns) values(...); columns named in dropColumns are left out.
		/// </summary>
		protected static IEnumerable<string> RowStatements(IDataReader reader, string table, string verb, string dropColumns, bool sqlite)
		{
			var drop = new HashSet<string>((dropColumns ?? string.Empty).Split(',').Select(c => c.Trim()), StringComparer.OrdinalIgnoreCase);
			var columns = Enumerable.Range(0, reader.FieldCount).Where(i => !drop.Contains(reader.GetName(i))).ToList();
			string head = verb + " " + table + "(" + string.Join(",", columns.Select(reader.GetName)) + ") values(";
			while (reader.Read())
				yield return head + string.Join(",", columns.Select(i => ForestJson.Literal(reader.GetValue(i), sqlite))) + ");";
		}

		/// <summary>
		/// The reader's rows as text, one a line, values separated by tabs (the DataWindow's
		/// import format); a null value is written as nullText.
		/// </summary>
		public string ConvertToText(IDataReader reader, string nullText)
		{
			var sb = new StringBuilder();
			while (reader.Read())
			{
				for (int i = 0; i < reader.FieldCount; i++)
				{
					if (i > 0) sb.Append('\t');
					object v = reader.GetValue(i);
					sb.Append(v == null || v is DBNull ? nullText : v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(v, CultureInfo.InvariantCulture).Replace('\t', ' ').Replace("\r", " ").Replace('\n', ' '));
				}
				sb.Append("\r\n");
			}
			return sb.ToString();
		}

		/// <summary>SQL in the program's own dialect (MySQL): a T-SQL procedure call becomes a call, the rest is given back unchanged.</summary>
		public string FormatSQLSyntax(string sql)
		{
			return CallSyntax(sql);
		}

		/// <summary>The statement that reads the identity the last insert into the table made.</summary>
		public string GenerateIdentityString(string table)
		{
			return DBMS == "SQLite" ? "select last_insert_rowid();" : "select last_insert_id();";
		}

		public string DataReaderToInsertSQL(IDataReader reader, string table)
		{
			return string.Join("\r\n", RowStatements(reader, table, "insert into", "", DBMS == "SQLite")) + "\r\n";
		}

		/// <summary>
		/// option "replace" gives replace statements, anything else insert statements.
		/// </summary>
		public string BuildMariaDBInsertStatement(IDataReader reader, string table, string option)
		{
			string verb = string.Equals(option, "replace", StringComparison.OrdinalIgnoreCase) ? "replace into" : "insert into";
			return string.Join("\r\n", RowStatements(reader, table, verb, "", false)) + "\r\n";
		}

		/// <summary>
		/// For each row of sql: a delete of the row with the same key (none when keyColumn is
		/// empty) and an insert of the row, in the dialect of dbms ("SQLITE" or MariaDB).
		/// </summary>
		public string SQLToDeleteAndInsertIntoTable(string sql, string dbms, string table, string keyColumn)
		{
			bool sqlite = string.Equals(dbms, "SQLITE", StringComparison.OrdinalIgnoreCase);
			var text = new StringBuilder();
			foreach (xdic row in GetSQLJSon(sql))
			{
				if (!string.IsNullOrEmpty(keyColumn))
					text.Append("delete from ").Append(table).Append(" where ").Append(keyColumn).Append('=')
						.Append(ForestJson.Literal(row[keyColumn], sqlite)).Append(";\r\n");
				text.Append("insert into ").Append(table).Append('(').Append(string.Join(",", row.Keys)).Append(") values(")
					.Append(string.Join(",", row.Values.Select(v => ForestJson.Literal(v, sqlite)))).Append(");\r\n");
			}
			return text.ToString();
		}

		/// <summary>
		/// The rows of sql as insert files of at most rows statements each, named filePrefix
		/// plus a number (filePrefix "" = Result\table); option "replace" writes replace
		/// statements. Returns the files.
		/// </summary>
		public override List<string> SQLBuildMariaDBInsertFile(string sql, string table, string filePrefix, string option, int rows, string dropColumns = "", string autoCreate = "")
		{
			if (string.IsNullOrEmpty(filePrefix)) filePrefix = Path.Combine(Path.Combine(NoName.ApplicationPath, "Result"), table);
			Directory.CreateDirectory(Path.GetDirectoryName(filePrefix));
			string verb = string.Equals(option, "replace", StringComparison.OrdinalIgnoreCase) ? "replace into" : "insert into";
			var files = new List<string>();
			StreamWriter writer = null;
			int count = 0;
			try
			{
				using (IDataReader reader = GetReader(sql))
					foreach (string statement in RowStatements(reader, table, verb, dropColumns, false))
					{
						if (writer == null || count == rows)
						{
							if (writer != null) writer.Dispose();
							string file = filePrefix + "_" + (files.Count + 1) + ".sql";
							files.Add(file);
							writer = new StreamWriter(file, false, new UTF8Encoding(false));
							count = 0;
						}
						writer.Write(statement + "\r\n");
						count++;
					}
			}
			finally
			{
				if (writer != null) writer.Dispose();
			}
			return files;
		}
	}
}
