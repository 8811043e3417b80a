using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using g;
using Jalmevik.Forest;
using Stubs.Tuno;
using Stubs.Vendor;
using Tuno;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A head office (Tiger) and a store Puma whose xcfg.json points the servers their timers call
	/// at stand-ins on this machine: the vendor's cloud, an update server, the Tuno hub, and (in
	/// the store's PriceTag.ini) the price-tag vendor. Each timer runs once on its own first tick.
	/// </summary>
	public sealed class TimedJobs : IDisposable
	{
		/// <summary>
		/// The hub, the cloud's entry for corp 500001 and the AppSecrect rows seeded in both
		/// databases all hold this one value.
		/// </summary>
		public const string Secret = "corp-secret";
		public readonly TunoHub Hub = new TunoHub(Secret);
		public readonly VendorCloud Cloud = new VendorCloud();
		public readonly UpdateServer Updates = new UpdateServer();
		public readonly PriceTagVendor Tags = new PriceTagVendor();
		public readonly PumaHost Hq, Store;

		public TimedJobs()
		{
			// Keyed by 500001, the CorpID that PumaHost writes into every Puma.ini.
			Cloud.Secrets["500001"] = Secret;
			Cloud.Tokens["500001"] = new List<xdic> { new xdic("corpid", "500001", "organ", "0001", "type", "微信", "parm", "wx-token") };
			// The script is filed under 0001, which
			// GetDBUpdateScriptRunsTheScriptAndRecordsTheVersion later expects as Version_DB,
			// along with one row in t_update.
			Cloud.AddScript("0001", "create table t_update(id int);\ninsert into t_update values(1);\n", "<zip-password>");
			Updates.Packages["Maxpos"] = new Dictionary<string, byte[]> { { "Maxpos.exe", Encoding.UTF8.GetBytes("maxpos v2") } };
			// The update entry is the host and port followed by ";".
			string xcfg = xjson.to_string(new xdic("tuno", new xdic("host", "127.0.0.1", "port", Hub.Port),
				"vendor", new xdic("api", Cloud.Url, "apihost", Cloud.Url, "update", Updates.HostPort + ";")));

			// A non-empty ini argument replaces the default [ServerConfig] section, so the head
			// office is given no server of its own to call.
			Hq = new PumaHost("[Other]\r\n", "Tiger", xcfg);
			// Passing db500001 as a head-office database makes StartDatabase create it with the
			// schema; the seed runs in puma, so it names other databases explicitly.
			Hq.StartDatabase(@"set sql_mode='';
insert into unpointx.system_config(corpid,code,message) values('500001','CORPID','500001');
insert into db500001.system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into db500001.sys_organ(code,name,centerid,branch_id,state,nature) values('0001','一号店','','0001','正常','9');
insert into db500001.commodity(corpid,code,name,depart,sort,state,spell,price) values('500001','10000001','苹果','01','01','正常','PG',6);
insert into db500001.comm_barcode(corpid,barcode,code) values('500001','690001','10000001');
insert into db500001.sell_data(id,corpid,depart,code,organ,price,memprice,state) values('1','500001','01','10000001','0001',5.5,5,'正常');
insert into puma.system_config(corpid,code,message,status) values('500001','MS','0001',1),('500001','AppSecrect','" + Secret + "',1),('500001','MoreServer','NO',1);", "db500001");
			var hq = Hq.Connection();
			// Poll stops after 30 s without asserting; the store is created only after this wait.
			Hq.Poll(hq, () => hq.IsCompleted == 1);
			Store = new PumaHost("[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\n", "Puma", xcfg);
			File.WriteAllText(Path.Combine(Store.Dir, "PriceTag.ini"), "[正禾软件]\r\nurl=" + Tags.Url + "/pricetag\r\n");
			// The store has run before: its AppSecrect is there for the jobs that start before the configuration is read.
			Store.StartDatabase("insert into system_config(corpid,code,message,status) values('500001','AppSecrect','" + Secret + "',1);");
		}

		/// <summary>Waits (at most 60 s) until the condition holds.</summary>
		public static void WaitFor(Func<bool> condition, string what)
		{
			// 240 tries of 250 ms come to 60 s; Try turns exceptions such as a missing table or
			// file into false, and the assert evaluates the condition once more.
			for (int i = 0; i < 240 && !Try(condition); i++) Thread.Sleep(250);
			Assert.True(Try(condition), what);
		}

		static bool Try(Func<bool> condition)
		{
			try { return condition(); } catch { return false; }
		}

		public void Dispose()
		{
			Store.Dispose();
			Hq.Dispose();
			foreach (IDisposable d in new IDisposable[] { Hub, Cloud, Updates, Tags }) d.Dispose();
		}
	}

	public class PumaTimerTests : IClassFixture<TimedJobs>
	{
		readonly TimedJobs _f;

		public PumaTimerTests(TimedJobs f)
		{
			_f = f;
		}

		/// <summary>
		/// Opens a fresh connection on each call, so every WaitFor try runs on its own connection.
		/// </summary>
		string Store(string sql, string database = "")
		{
			using (var cnn = _f.Store.Connection())
			{
				cnn.Database = database;
				return cnn.GetString(sql);
			}
		}

		[Fact]
		public void ReadServiceConfigCopiesTheHeadOfficeConfigAndRegistersTheTunoAgent()
		{
			// MoreServer is seeded only in the head office's puma.system_config, so finding it on
			// the store shows that the copy happened.
			TimedJobs.WaitFor(() => Store("select message from system_config where code='MoreServer'") == "NO", "system_config copied");
			// The agent's key is corp, organ and PUMA, joined by dashes.
			TimedJobs.WaitFor(() => _f.Hub.Agents.ContainsKey("500001-0001-PUMA"), "the Tuno agent registered");
			// The agent's first worker may still be on its way when the agent shows at the hub.
			TimedJobs.WaitFor(() =>
			{
				using (var client = new TunoClient(500001, 1, "puma", "127.0.0.1", _f.Hub.Port))
					return client.GetString("action/testhome", "{}") == "OK";
			}, "action/testhome answered OK through the hub");
		}

		[Fact]
		public void ReadSystemMessageStoresTheCloudsTokensAndHeadOfficeGetsItsAppSecrect()
		{
			TimedJobs.WaitFor(() => Store("select parm from sys_token where type='微信' and organ='0001'") == "wx-token", "sys_token stored");
			using (var hq = _f.Hq.Connection())
			{
				hq.Database = "db500001";
				TimedJobs.WaitFor(() => hq.GetString("select message from system_config where code='AppSecrect'") == TimedJobs.Secret, "AppSecrect from the cloud");
			}
		}

		[Fact]
		public void GenerateSmartDataBuildsTheStoresSQLiteFile()
		{
			string sdb = Path.Combine(_f.Store.Dir, "data", "0001.sdb");
			// Joins name, price, barcode and version into one string: "苹果/6/690001/1.0" comes from
			// commodity price 6 and barcode 690001; a null from any subquery makes the whole value
			// null.
			TimedJobs.WaitFor(() => (string)Scalar(sdb, "select name||'/'||price||'/'||(select barcode from comm_barcode where code=commodity.code)||'/'||(select version from sys_version) from commodity") == "苹果/6/690001/1.0", "the store's items");
			// Only the year of Lastdate is checked.
			TimedJobs.WaitFor(() => new OptionCarry(Path.Combine(_f.Store.Dir, "config", "500001", "Smart.ini")).GetString("0001", "Lastdate").StartsWith(DateTime.Now.Year.ToString()), "the generation time kept");
		}

		static object Scalar(string file, string sql)
		{
			using (var cnn = new SQLiteConnection("data source=" + file + ";Read Only=True"))
			{
				cnn.Open();
				var cmd = cnn.CreateCommand();
				cmd.CommandText = sql;
				return cmd.ExecuteScalar();
			}
		}

		[Fact]
		public void RegisterServiceInfoRegistersAtTheCloud()
		{
			TimedJobs.WaitFor(() => _f.Cloud.Services.Values.Any(s => s.GetString("appname") == "Puma" && s.GetString("organ") == "0001"), "registered");
		}

		[Fact]
		public void GetDBUpdateScriptRunsTheScriptAndRecordsTheVersion()
		{
			TimedJobs.WaitFor(() => Store("select message from system_config where code='Version_DB'") == "0001", "Version_DB");
			Assert.Equal("1", Store("select count(*) from t_update"));
			TimedJobs.WaitFor(() => _f.Cloud.ScriptVersions.ContainsKey("500001"), "the head office reports its version");
			Assert.Equal("0001", _f.Cloud.ScriptVersions["500001"]);
		}

		[Fact]
		public void GetUpdatePackageUnpacksTheClientPackage()
		{
			string exe = Path.Combine(_f.Store.Dir, "Package", "Maxpos", "Maxpos.exe");
			TimedJobs.WaitFor(() => File.ReadAllText(exe) == "maxpos v2", "the package unpacked");
		}

		[Fact]
		public void SendCommodityPriceTagPostsTheStoresPricesAndBooksTheSend()
		{
			TimedJobs.WaitFor(() => _f.Tags.Tags.ContainsKey("500001/0001"), "price tags received");
			// 5.50 comes from sell_data's store price of 5.5, not commodity's price of 6.
			Assert.Equal("5.50", _f.Tags.Tags["500001/0001"]["10000001"].GetString("price"));
			using (var hq = _f.Hq.Connection())
			{
				hq.Database = "db500001";
				// tbname matches the section name written into the store's PriceTag.ini.
				TimedJobs.WaitFor(() => hq.GetString("select year(moditime) from ms_updown where type='SendPriceTag' and depart='0001' and tbname='正禾软件'") == DateTime.Now.Year.ToString(), "the send booked");
			}
		}
	}
}
