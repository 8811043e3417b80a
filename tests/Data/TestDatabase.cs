/*
 * Gives each test its own randomly named database on the test MariaDB and its own temp folder, and
 * Dispose removes both. Admin runs server-level statements over a connection that names no
 * database. Open and WriteIni hand the same server, user and database to SQLDbConnection, either
 * as properties or as an ini section.
 */
using System;
using System.IO;
using Jalmevik.Forest;
using MySql.Data.MySqlClient;

namespace Jalmevik.Tests.Data
{
	/// <summary>
	/// A fresh database on the test MariaDB (.ci/mariadb.sh start), dropped at Dispose, and a
	/// temp folder. The server comes from JALMEVIK_TEST_MYSQL (host:port), _USER, _PASSWORD.
	/// </summary>
	sealed class TestDatabase : IDisposable
	{
		/// <summary>
		/// The value must be host:port, because ConnectionString splits it on the colon and uses
		/// both parts.
		/// </summary>
		public static readonly string Address = Environment.GetEnvironmentVariable("JALMEVIK_TEST_MYSQL") ?? "127.0.0.1:3307";
		public static readonly string User = Environment.GetEnvironmentVariable("JALMEVIK_TEST_MYSQL_USER") ?? "jalmevik";
		public static readonly string Password = Environment.GetEnvironmentVariable("JALMEVIK_TEST_MYSQL_PASSWORD") ?? "jalmevik";

		/// <summary>
		/// A leading letter makes the name a plain identifier, and 12 hex digits of a GUID keep
		/// parallel tests apart.
		/// </summary>
		public readonly string Name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "jalmevik-" + Guid.NewGuid().ToString("N"));

		public TestDatabase()
		{
			Directory.CreateDirectory(Dir);
			try
			{
				// A connection failure is rethrown with the address and user and how to start the
				// server, so a missing server is plain in the test output.
				Admin("create database " + Name);
			}
			catch (MySqlException ex)
			{
				throw new InvalidOperationException("MariaDB is not reachable at " + Address + " as " + User
					+ " (start it with .ci/mariadb.sh start): " + ex.Message, ex);
			}
		}

		public static string ConnectionString(string database)
		{
			// An address without a colon leaves no hp[1] and throws IndexOutOfRangeException.
			string[] hp = Address.Split(':');
			return "server=" + hp[0] + ";port=" + hp[1] + ";user id=" + User + ";password=" + Password
				+ ";database=" + database + ";charset=utf8mb4;sslmode=none";
		}

		private void Admin(string sql)
		{
			// An empty database name connects to the server alone, which create and drop database
			// need.
			using (var c = new MySqlConnection(ConnectionString("")))
			{
				c.Open();
				new MySqlCommand(sql, c).ExecuteNonQuery();
			}
		}

		/// <summary>
		/// An ini whose [section] describes this database.
		/// </summary>
		public string WriteIni(string section)
		{
			string ini = Path.Combine(Dir, "test.ini");
			// AppendAllText adds a section on each call, so several sections can share test.ini.
			File.AppendAllText(ini, "[" + section + "]\r\nDBMS=MariaDB\r\nServerIP=" + Address + "\r\nDatabase=" + Name
				+ "\r\nLogid=" + User + "\r\nLogPass=" + Password + "\r\n");
			return ini;
		}

		public SQLDbConnection Open()
		{
			var cnn = new SQLDbConnection { ServerIP = Address, Logid = User, LogPass = Password, Database = Name };
			cnn.Open();
			return cnn;
		}

		public void Dispose()
		{
			// "if exists" keeps Dispose from failing when the database is already gone.
			Admin("drop database if exists " + Name);
			Directory.Delete(Dir, true);
		}
	}
}
