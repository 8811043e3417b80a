using System;
using System.Collections.Generic;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// What the server code asks of any connection it reaches data through: a database of
	/// its own, or a remote server that runs the SQL for it.
	/// </summary>
	public interface IForestConnection : IDisposable
	{
		string Database { get; set; }
		string DBMS { get; set; }
		string iniFile { get; set; }
		string Logid { get; set; }
		string Certificate { get; set; }
		Exception ex { get; }
		string ErrorMessage { get; }

		void Open();
		void Open(string ini);
		void Open(string ini, string section);
		void Close();
		object Clone();

		string GetString(string sql);
		decimal GetDecimal(string sql, params object[] args);
		List<xdic> GetSQLJSon(string sql);
		object GetSQLJSon(string sql, object args, string returnType);
		string GetSQLResult(string sql);
		bool Exists(string sql);
		void Execute(string sql);
		int ExecuteSQL(string sql);
		int ExecuteTransaction(string sql);
		bool ExecuteSQLTransaction(string sql);
		int ExecuteProc(string sql);
		bool GetFile(string remoteFile, string localFile);
		string GetServerBillid(string corpid, string type, string prefix = "", int length = 0, string database = "");
		object ServiceInvoke(string func, string parm);
		List<string> SQLBuildMariaDBInsertFile(string sql, string table, string filePrefix, string option, int rows, string dropColumns = "", string autoCreate = "");
	}
}
