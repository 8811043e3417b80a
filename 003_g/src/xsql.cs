using System;
using System.Data.Common;

namespace g
{
	/// <summary>
	/// A database connection as the web pages use it.
	/// </summary>
	public abstract class xsql : IDisposable
	{
		public abstract void Close();

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// The first column of the first row as int, 0 when there is none; args fill the
		/// positional ? parameters in order.
		/// </summary>
		public abstract int int32(string sql, params object[] args);
	}

	/// <summary>
	/// Data access over an ADO.NET provider; a subclass names the provider's objects.
	/// </summary>
	public abstract class xda : xsql
	{
		public DbConnection BaseConnection { get; protected set; }

		public virtual int LastInsertID
		{
			get { throw new NotSupportedException(); }
		}

		protected abstract DbConnection GetConnection();

		protected abstract DbDataAdapter GetDataAdapter(DbCommand command);

		public void Open(string cnnstr)
		{
			BaseConnection = GetConnection();
			BaseConnection.ConnectionString = cnnstr;
			BaseConnection.Open();
		}

		public override void Close()
		{
			if (BaseConnection != null) BaseConnection.Close();
		}

		public int get_int32(string sql)
		{
			return int32(sql);
		}

		public override int int32(string sql, params object[] args)
		{
			using (DbCommand cmd = BaseConnection.CreateCommand())
			{
				cmd.CommandText = sql;
				foreach (object arg in args)
				{
					DbParameter p = cmd.CreateParameter();
					p.Value = arg ?? DBNull.Value;
					cmd.Parameters.Add(p);
				}
				return xapi.as_int32(cmd.ExecuteScalar());
			}
		}
	}
}
