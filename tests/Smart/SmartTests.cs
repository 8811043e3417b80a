using System;
using System.Diagnostics;
using System.IO;
using Jalmevik.Forest;
using Jalmevik.Tests.Server;
using Xunit;

namespace Jalmevik.Tests.Smart
{
	public class SmartTests
	{
		/// <summary>
		/// Puma's settings for Smart (GetServiceProperty): the company folder, a terminal of one
		/// store, and the store list Smart keeps in DBConfig.sdb.
		/// </summary>
		const string Seed = @"insert into system_config(corpid,code,message,status) values('500001','DepartCode','500001',1),('500001','SmartShared','NO',1),
	('500001','SHOPSQL','delete from shop;insert into shop(corpid,code,name) values(''500001'',''0001'',''一号店'')',1);";

		/// <summary>
		/// The store database Puma serves as data/&lt;organ&gt;.sdb, made here with the tables
		/// Smart reads on its way to the main window (Puma's timer that builds it is not there
		/// yet): the operators (receiver) and the tables the main window adds columns to.
		/// </summary>
		static void MakeStoreDatabase(string file)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			using (var store = new Jalmevik.Data.SQLite { DBFile = file })
			{
				store.Open();
				store.Execute(@"create table RECEIVER(CODE varchar(20) primary key, NAME varchar(20), PASSWORD varchar(20), STATE varchar(4));
create table COMMODITY(CODE varchar(20) primary key, NAME varchar(50), PRICE numeric(12,2));
create table PF_BATCH_CLIENT(CODE varchar(20) primary key, NAME varchar(50));
insert into RECEIVER values('1001','张三','secret','正常');");
			}
		}

		[Fact]
		public void OnFirstRunSmartFindsTheServerPicksTheStoreDownloadsItsDatabaseAndLetsAnOperatorInOnce()
		{
			using (var puma = new PumaHost())
			{
				puma.StartDatabase(Seed);
				var cnn = puma.Connection();
				puma.Poll(cnn, () => cnn.IsCompleted == 1);
				MakeStoreDatabase(Path.Combine(puma.Dir, "data", "0001.sdb"));
				// Puma copies a data file into its temp folder to send it, which it does not make itself.
				Directory.CreateDirectory(Path.Combine(puma.Dir, "temp"));

				string dir = Path.Combine(Path.GetTempPath(), "smart-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(dir);
				foreach (string file in Directory.GetFiles(PumaHost.Bin))
					if (!file.EndsWith(".ini")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
				var psi = new ProcessStartInfo("mono", "Smart.exe") { WorkingDirectory = dir, UseShellExecute = false };
				psi.EnvironmentVariables["MONO_IOMAP"] = "all";
				Process smart = Process.Start(psi);
				try
				{
					string w = XDisplay.Find("服务器设置");
					Assert.NotNull(w);
					XDisplay.Click(w, 100, 20);
					XDisplay.Type("127.0.0.1");
					XDisplay.Click(w, 100, 55);
					XDisplay.Type(puma.HttpPort.ToString());
					XDisplay.Key("Return");

					w = XDisplay.Find("选择门店");
					Assert.NotNull(w);
					XDisplay.Click(w, 100, 20);
					XDisplay.Key("Return");

					string login = XDisplay.Find("操作员登录");
					Assert.NotNull(login);
					Assert.True(File.Exists(Path.Combine(dir, "DBFile", "500001", "0001.sdb")));
					XDisplay.Click(login, 100, 20);
					XDisplay.Type("1001");
					XDisplay.Click(login, 100, 55);
					XDisplay.Type("wrong");
					XDisplay.Key("Return");
					string message = XDisplay.Find("盘点机", 20);
					Assert.NotNull(message);
					XDisplay.Key("Return");
					Assert.False(XDisplay.IsShown(message, false));
					Assert.True(XDisplay.IsShown(login, true, 2), "a wrong password got in");

					XDisplay.Click(login, 100, 55);
					XDisplay.Type("secret");
					XDisplay.Key("Return");
					Assert.False(XDisplay.IsShown(login, false), "the operator was refused");
					Assert.NotNull(XDisplay.Find("盘点", 5));
					Assert.NotNull(XDisplay.Find("更新", 5));
					Process second = Process.Start(psi);
					Assert.True(second.WaitForExit(20000), "a second copy runs beside the first");
					Assert.False(smart.HasExited);
					var ini = new OptionCarry(Path.Combine(dir, "Smart.ini"));
					Assert.Equal("127.0.0.1", ini.GetString("Main", "Server"));
					Assert.Equal(puma.HttpPort.ToString(), ini.GetString("Main", "Port"));
				}
				finally
				{
					try { smart.Kill(); smart.WaitForExit(10000); } catch { }
					try { Directory.Delete(dir, true); } catch { }
				}
			}
		}
	}
}
