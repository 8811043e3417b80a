/*
 * Runs SQLDbConnection, BaseConnection.GetConnection and the mysql class against a throwaway
 * MariaDB database from TestDatabase, one database per test. Each test opens its own connection
 * and creates its own tables. It checks results through the same connection's read helpers, so
 * tests share nothing but the server.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using g;
using Ionic.Zip;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Data
{
	/// <summary>
	/// SQLDbConnection on MariaDB: opening, reading, transactions, dumps and scripts.
	/// </summary>
	public class SQLDbConnectionTests
	{
		[Fact]
		public void OpensFromAnIniSectionOrItsPropertiesAndReadsRows()
		{
			using (var db = new TestDatabase())
			using (var cnn = new SQLDbConnection())
			{
				// Open takes the ini path and the section name in brackets, and the section comes
				// from WriteIni.
				cnn.Open(db.WriteIni("Store"), "[Store]");
				Assert.Equal(db.Name, cnn.Database);
				cnn.Execute("create table Commodity(code varchar(10) primary key, name varchar(20), price decimal(10,2)); "
					+ "insert into commodity values('01','苹果',2.5),('02','it''s',3)");

				// The {0} placeholder is filled from the extra argument.
				Assert.Equal("苹果", cnn.GetString("select name from COMMODITY where code='{0}'", "01"));
				using (IDataReader reader = cnn.GetReader("select code from commodity order by code"))
				{
					Assert.True(reader.Read());
					Assert.Equal("01", reader.GetString(0));
				}
				// Each row comes back as an xdic, and the doubled quote in the insert is stored as
				// a single one.
				List<xdic> rows = cnn.GetSQLJSon("select * from commodity order by code");
				Assert.Equal(2, rows.Count);
				Assert.Equal("it's", rows[1].GetString("name"));
				Assert.Equal(2.5m, rows[0].GetDecimal("price"));

				// db.Open passes server, user, password and database as properties instead of an
				// ini, and the two prices 2.5 + 3 give 5.5.
				using (SQLDbConnection byProperties = db.Open())
					Assert.Equal(5.5m, byProperties.GetDecimal("select sum(price) from commodity"));
			}
		}

		[Fact]
		public void ATransactionWithAFailingStatementLeavesNothing()
		{
			using (var db = new TestDatabase())
			using (SQLDbConnection cnn = db.Open())
			{
				cnn.Execute("create table sales(id int primary key)");
				// The second insert repeats key 1, so the batch fails after the first statement
				// has already run.
				string sql = "insert into sales values(1); insert into sales values(1);";

				// ExecuteTransaction throws, while ExecuteSQLTransaction returns false and keeps
				// the server's message in ErrorMessage.
				Assert.ThrowsAny<Exception>(() => cnn.ExecuteTransaction(sql));
				Assert.False(cnn.ExecuteSQLTransaction(sql));
				Assert.Contains("Duplicate", cnn.ErrorMessage);
				// A count of 0 shows the first insert was rolled back in both attempts.
				Assert.Equal(0, cnn.GetInt32("select count(*) from sales"));
				// After a failed transaction the connection still commits new work.
				Assert.True(cnn.ExecuteSQLTransaction("insert into sales values(2)"));
				Assert.Equal(1, cnn.GetInt32("select count(*) from sales"));
			}
		}

		[Fact]
		public void AnInsertFileDumpReloadsIntoAnotherTable()
		{
			using (var db = new TestDatabase())
			using (SQLDbConnection cnn = db.Open())
			{
				// The C# text a\\\\b reaches SQL as a\\b and is stored as a\b, x''y is stored as
				// x'y, and the third note is null.
				cnn.Execute("create table src(id int primary key, note varchar(20), nd int); "
					+ "insert into src values(1,'a\\\\b',7),(2,'x''y',8),(3,null,9); create table dst like src");

				// With three rows and 2 passed, two files come back, so 2 acts as rows per file;
				// nd is left out of the dump, which is why every nd reads back empty.
				List<string> files = cnn.SQLBuildMariaDBInsertFile("select * from src", "dst", Path.Combine(db.Dir, "dst"), "replace", 2, "nd");
				Assert.Equal(2, files.Count);
				// Each dump file is read and run as one transaction.
				foreach (string file in files) cnn.ExecuteTransaction(base_function.ReadAllFormatText(file));

				// The backslash and quote survive the round trip, and the null note reads as
				// empty.
				Assert.Equal("1|a\\b|;2|x'y|;3||", string.Join(";", cnn.GetSQLJSon("select * from dst order by id")
					.Select(r => r.GetString("id") + "|" + r.GetString("note") + "|" + r.GetString("nd"))));
			}
		}

		[Fact]
		public void AnSqlFileAndAZippedPackageRun()
		{
			using (var db = new TestDatabase())
			using (SQLDbConnection cnn = db.Open())
			{
				string script = Path.Combine(db.Dir, "schema.sql");
				// The script splits a statement over lines and defines a procedure inside a
				// DELIMITER block, so the body has to run as one statement.
				File.WriteAllText(script, "create table shop(id int);\r\ninsert into shop\r\n values(1);\r\n"
					+ "DELIMITER $$\r\ncreate procedure add_shop(n int)\r\nbegin\r\n  insert into shop values(n);\r\nend$$\r\nDELIMITER ;\r\ncall add_shop(2);\r\n");
				Assert.True(cnn.ExecuteSQLFile(script));
				// A missing file gives false rather than an exception.
				Assert.False(cnn.ExecuteSQLFile(script + ".missing"));
				// 1 from the insert plus 2 from the procedure call gives 3.
				Assert.Equal(3, cnn.GetInt32("select sum(id) from shop"));
				// P is the kind given for a stored procedure.
				Assert.True(cnn.ExistsObject("add_shop", "P"));

				string zip = Path.Combine(db.Dir, "update0001.suf");
				// A password-protected zip with two entries under sqlupdate and one under report.
				using (var z = new ZipFile())
				{
					z.Password = "pw";
					z.AddEntry("sqlupdate/01.sql", "create table pos(id int);");
					z.AddEntry("sqlupdate/02.sql", "insert into pos values(5);");
					z.AddEntry("report/01.sql", "insert into pos values(6);");
					z.Save(zip);
				}
				string dir = string.Empty;
				// An empty string means success, and dir receives the folder the package was
				// unpacked into; only sqlupdate ran, since report/01.sql would have made the sum
				// 11 instead of 5.
				Assert.Equal(string.Empty, cnn.ExecuteZipPackage(zip, ref dir, "pw", "sqlupdate", string.Empty, db.Name));
				Assert.True(Directory.Exists(dir));
				Assert.Equal(5, cnn.GetInt32("select sum(id) from pos"));
				// A wrong password gives a non-empty message instead of throwing.
				Assert.NotEqual(string.Empty, cnn.ExecuteZipPackage(zip, ref dir, "wrong", "sqlupdate", string.Empty, db.Name));
			}
		}

		[Fact]
		public void GetConnectionBuildsTheKindTheSectionNames()
		{
			using (var db = new TestDatabase())
			{
				string ini = db.WriteIni("ServerConfig");
				// The ini now holds a MariaDB section, a SQLite one and an Http one with only a
				// Server key, and each section yields its own connection class below.
				File.AppendAllText(ini, "[Local]\r\nDBMS=SQLite\r\nDBFile=" + Path.Combine(db.Dir, "local.sdb") + "\r\n[Http]\r\nServer=127.0.0.1\r\n");

				// The section name is accepted with or without brackets.
				using (BaseConnection cnn = BaseConnection.GetConnection(ini, "[ServerConfig]"))
				{
					Assert.IsType<SQLDbConnection>(cnn);
					cnn.Open();
					Assert.Equal(db.Name, cnn.GetString("select database()"));
				}
				using (BaseConnection local = BaseConnection.GetConnection(ini, "Local"))
				{
					Assert.IsType<SQLiteDBConnection>(local);
					local.Open();
					Assert.True(File.Exists(Path.Combine(db.Dir, "local.sdb")));
				}
				using (BaseConnection http = BaseConnection.GetConnection(ini, "Http"))
					Assert.Equal("127.0.0.1", Assert.IsType<HttpConnection>(http).ServerName);
				// A section that is not in the ini throws NotSupportedException.
				Assert.Throws<NotSupportedException>(() => BaseConnection.GetConnection(ini, "Missing"));
			}
		}

		[Fact]
		public void GMysqlQueriesAndReadsTheLastInsertId()
		{
			using (var db = new TestDatabase())
			using (var cnn = new mysql(TestDatabase.ConnectionString(db.Name)))
			{
				cnn.int32("create table t(id int auto_increment primary key, v int)");
				cnn.int32("insert into t(v) values(?)", 10);
				cnn.int32("insert into t(v) values(?)", 20);
				// LastInsertID is the auto-increment value of the latest insert, 2 after two rows.
				Assert.Equal(2, cnn.LastInsertID);
				Assert.Equal(20, cnn.int32("select v from t where id=?", 2));
			}
		}
	}
}
