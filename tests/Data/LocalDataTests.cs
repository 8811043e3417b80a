/*
 * Checks three local data helpers separately. Jalmevik.Data.SQLite creates and queries a store
 * file, and OptionCarry reads and saves a GBK-encoded ini. ForestJson.to_sql builds statements
 * that are run on the test MariaDB through TestDatabase. The first two tests use temp files
 * removed in finally blocks, and the third relies on TestDatabase to drop its database.
 */
using System;
using System.IO;
using System.Text;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Data
{
	/// <summary>
	/// The SQLite store file, ini options and the SQL that ForestJson builds from rows.
	/// </summary>
	public class LocalDataTests
	{
		[Fact]
		public void ASqliteStoreIsCreatedCheckedLoadedAndCompressed()
		{
			string dir = Path.Combine(Path.GetTempPath(), "jalmevik-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			try
			{
				// DBFile is set before Open so the store lives in the temp folder, and the
				// File.Exists check shows the file gets created.
				using (var store = new Jalmevik.Data.SQLite { DBFile = Path.Combine(dir, "shop.sdb") })
				{
					store.Open();
					// The names are created in one case and looked up below in others, so
					// ExistsObject and TBColumnExists are expected to ignore case.
					store.Execute("create table BILL_FATH (id varchar(10) primary key, amount int ); create view v_bill as select id from bill_fath");
					Assert.True(File.Exists(store.DBFile));
					Assert.True(store.ExistsObject("bill_fath"));
					// The second argument names the object kind, while the default lookup finds
					// the table.
					Assert.True(store.ExistsObject("V_BILL", "view"));
					Assert.False(store.ExistsObject("bill_chi"));
					Assert.True(store.TBColumnExists("bill_fath", "amount"));
					Assert.False(store.TBColumnExists("bill_fath", "price"));

					string script = Path.Combine(dir, "load.sql");
					// The blank line between the statements is part of what ExecuteSQLFile has to
					// skip.
					File.WriteAllText(script, "insert or replace into bill_fath values('a', 1);\n\ninsert into bill_fath values('b', 2);\n");
					Assert.True(store.ExecuteSQLFile(script));
					File.WriteAllText(script, "insert into bill_fath values('c', 3);\ninsert into bill_fath values('a', 9);\n");
					// The second file inserts c and then a duplicate key a, so it throws, and the
					// sum of 3 afterwards (1 + 2, not 6) shows c was rolled back too.
					Assert.ThrowsAny<Exception>(() => store.ExecuteSQLFile(script));
					Assert.Equal(3, store.GetInt32("select sum(amount) from bill_fath"));

					store.Execute("delete from bill_fath");
					long before = new FileInfo(store.DBFile).Length;
					store.CompressDatabase();
					// Less-or-equal rather than less, because the file may already have nothing to
					// reclaim.
					Assert.True(new FileInfo(store.DBFile).Length <= before);
				}
			}
			finally
			{
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void OptionsReadAndWriteBackAGbkIni()
		{
			string ini = Path.GetTempFileName();
			// Code page 936 is GBK, and the ini is written and read in it so the non-ASCII values
			// test the encoding.
			Encoding gbk = Encoding.GetEncoding(936);
			try
			{
				File.WriteAllText(ini, "; 门店设置\r\n[Main]\r\nOrgan=0001\r\nName=正禾超市\r\n[ServerConfig]\r\nServer=127.0.0.1\r\n", gbk);
				var opt = new OptionCarry(ini);
				// Section and key lookups ignore case, so main and NAME find Name under [Main].
				Assert.Equal("正禾超市", opt.GetString("main", "NAME"));
				// The last argument is returned when the key is missing, and the next line does
				// the same for an int.
				Assert.Equal("7296", opt.GetString("ServerConfig", "Port", "7296"));
				Assert.Equal(5, opt.GetInt32("Main", "Organ2", 5));

				// The expected text shows an existing key is rewritten in place with the spelling
				// given (organ), keeping the comment and line order, while a missing key or
				// section is added.
				opt.SetString("MAIN", "organ", "0002");
				opt.SetString("ServerConfig", "Port", "7297");
				opt.SetString("DataConfig", "LastDate", "2024-01-01");
				opt.Save();

				// Only the head of the file is pinned, so the added Port and [DataConfig] are
				// checked by reading them back through a new OptionCarry.
				string text = File.ReadAllText(ini, gbk);
				Assert.StartsWith("; 门店设置\r\n[Main]\r\norgan=0002\r\nName=正禾超市\r\n", text);
				var again = new OptionCarry(ini);
				Assert.Equal("7297", again.GetString("ServerConfig", "Port"));
				Assert.Equal("127.0.0.1", again.GetString("ServerConfig", "Server"));
				Assert.Equal("2024-01-01", again.GetString("DataConfig", "LastDate"));
			}
			finally
			{
				File.Delete(ini);
			}
		}

		[Fact]
		public void ToSqlBuildsInsertReplaceAndUpdateThatRunOnMariaDB()
		{
			using (var db = new TestDatabase())
			using (SQLDbConnection cnn = db.Open())
			{
				cnn.Execute("create table vip_orders(billid varchar(10) primary key, resume varchar(20), sum_pay decimal(10,2), paytime datetime, state int default 7)");
				var rows = new object[]
				{
					new xdic("billid", "1", "resume", "it's a\\b", "sum_pay", 1.5m, "paytime", new DateTime(2024, 5, 6, 7, 8, 9), "kd", "x"),
					new xdic("billid", "2", "resume", "储值卡", "sum_pay", null),
				};
				// Statements are joined by the semicolon separator and run as one transaction.
				cnn.ExecuteTransaction(ForestJson.to_sql(rows, "vip_orders", "", "billid,resume,sum_pay,paytime", "", ";"));
				Assert.Equal("it's a\\b|1.50|2024-05-06 07:08:09|7", Row(cnn, "1"));
				Assert.Equal("储值卡|||7", Row(cnn, "2"));

				var row = new xdic("billid", "2", "resume", "换卡", "sum_pay", 3, "state", 1);
				// The expected row keeps state at its default 7 although the row carries 1, so the
				// last argument keeps state out of the replace.
				cnn.ExecuteTransaction(ForestJson.to_sql(row, "vip_orders", "replace", "", "state"));
				Assert.Equal("换卡|3.00||7", Row(cnn, "2"));

				row["resume"] = "退款";
				// With state now in the column list it becomes 1, sum_pay stays 3.00, and the
				// count of 2 shows row 2 was changed rather than added.
				cnn.ExecuteTransaction(ForestJson.to_sql(row, "vip_orders", "update", "billid,resume,state"));
				Assert.Equal("退款|3.00||1", Row(cnn, "2"));
				Assert.Equal(2, cnn.GetInt32("select count(*) from vip_orders"));
			}
		}

		private static string Row(SQLDbConnection cnn, string billid)
		{
			// The date is formatted in SQL so the compare does not depend on how the driver
			// renders DateTime.
			xdic r = cnn.GetSQLJSon("select resume, sum_pay, date_format(paytime,'%Y-%m-%d %H:%i:%s') paytime, state from vip_orders where billid='" + billid + "'")[0];
			return r.GetString("resume") + "|" + r.GetString("sum_pay") + "|" + r.GetString("paytime") + "|" + r.GetString("state");
		}
	}
}
