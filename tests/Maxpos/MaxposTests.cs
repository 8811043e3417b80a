using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jalmevik.Forest;
using Jalmevik.Tests.Data;
using Jalmevik.Tests.Server;
using Xunit;

namespace Jalmevik.Tests.Maxpos
{
	/// <summary>
	/// A store: a Puma (PumaHost) holding one item, one cashier and this terminal's keys, and an X
	/// display of its own (Xvfb on a free display number) that Maxpos runs under.
	/// </summary>
	public sealed class MaxposStore : IDisposable
	{
		/// <summary>The terminal id is the computer name, at most 10 characters (longer ones run Maxpos under another name).</summary>
		public static readonly string PosId = Environment.MachineName.Length <= 10 ? Environment.MachineName : "pos1";
		public readonly PumaHost Puma;
		public readonly string Display;
		readonly Process _xvfb;

		public MaxposStore() : this(new PumaHost(), "")
		{
		}

		/// <param name="puma">The store's Puma (its ini may name a head office).</param>
		/// <param name="seed">More of the store's data, after the item, the cashier and the keys.</param>
		internal MaxposStore(PumaHost puma, string seed) : this(store =>
		{
			puma.StartDatabase(store + seed);
			return puma;
		})
		{
		}

		/// <param name="start">Starts the store's Puma with its database holding the seed SQL given.</param>
		internal MaxposStore(Func<string, PumaHost> start)
		{
			_xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			Display = ":" + _xvfb.StandardOutput.ReadLine();
			try
			{
				Puma = start(Seed);
				var cnn = Puma.Connection();
				Puma.Poll(cnn, () => cnn.IsCompleted == 1);
				Assert.True(cnn.IsCompleted == 1, cnn.ErrorMessage);
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>The store: this terminal, one item, one cashier (and one of another company) and the terminal's keys.</summary>
		static readonly string Seed = @"set sql_mode='';
insert into poslist(corpid,posid,mac,guid,serverid,type) values('500001','" + PosId + @"','','','0001','LINPOS');
insert into sys_organ(corpid,code,name) values('500001','0001','一号店');
insert into sys_depart(corpid,organ,code,name,grade,nature) values('500001','0001','000101','食品','1','M1');
insert into commodity(corpid,code,depart,name,spec,sort,unit,costprice,price,memprice,state) values('500001','690001','000101','可乐','500ml','01','瓶',2,3.50,3.50,'正常');
insert into sell_data(id,corpid,depart,code,price,memprice) values('sd1','500001','000101','690001',3.50,3.50);
insert into receiver(corpid,code,name,password,state) values('500001','1001','张三','123','正常'),('500002','2001','李四','123','正常');
insert into keymap(id,corpid,posid,code,program,notes,keycode,type,state) values
 ('k01','500001','" + PosId + @"','01','ue_key_enter','销售',13,'功能',0),
 ('k02','500001','" + PosId + @"','02','ue_key_cash','现金',116,'付款',0),
 ('k03','500001','" + PosId + @"','03','ue_key_total','结帐',117,'功能',0);
";

		public void Dispose()
		{
			Puma?.Dispose();
			try { _xvfb.Kill(); _xvfb.WaitForExit(5000); } catch { }
		}
	}

	/// <summary>
	/// bin/Maxpos.exe run from a copy of bin/ (its PrnStyle too) with its own local database on the test MariaDB
	/// (the mysql.database setting), driven with xdotool.
	/// </summary>
	sealed class MaxposRun : IDisposable
	{
		readonly MaxposStore _store;
		public readonly TestDatabase Db = new TestDatabase();
		readonly Process _pos;

		/// <param name="devices">More of Maxpos.ini (its [DevConfig]).</param>
		public MaxposRun(MaxposStore store, string devices = "")
		{
			_store = store;
			foreach (string file in Directory.GetFiles(PumaHost.Bin, "*", SearchOption.AllDirectories))
				if (!file.EndsWith(".ini"))
				{
					string copy = Path.Combine(Db.Dir, file.Substring(PumaHost.Bin.Length + 1));
					Directory.CreateDirectory(Path.GetDirectoryName(copy));
					File.Copy(file, copy);
				}
			File.WriteAllText(Path.Combine(Db.Dir, "Maxpos.ini"), "[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + store.Puma.HttpPort + "\r\n" + devices);
			File.WriteAllText(Path.Combine(Db.Dir, "xcfg.json"), "{\"mysql\":{\"host\":\"" + TestDatabase.Address + "\",\"uid\":\"" + TestDatabase.User
				+ "\",\"pwd\":\"" + TestDatabase.Password + "\",\"database\":\"" + Db.Name + "\"}}");
			var psi = MaxposStore.PosId == Environment.MachineName ? new ProcessStartInfo("mono", "Maxpos.exe")
				: new ProcessStartInfo("unshare", "-u sh -c \"hostname " + MaxposStore.PosId + " && exec mono Maxpos.exe\"");
			psi.WorkingDirectory = Db.Dir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = psi.RedirectStandardError = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			psi.EnvironmentVariables["DISPLAY"] = store.Display;
			_pos = Process.Start(psi);
			_pos.OutputDataReceived += (s, e) => { };
			_pos.ErrorDataReceived += (s, e) => { };
			_pos.BeginOutputReadLine();
			_pos.BeginErrorReadLine();
		}

		public string Xdotool(string args)
		{
			var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["DISPLAY"] = _store.Display;
			using (var p = Process.Start(psi))
			{
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return output;
			}
		}

		/// <summary>Whether a window of that title shows within the seconds given.</summary>
		public bool Shows(string title, int seconds)
		{
			for (int i = 0; i < seconds * 4 && !_pos.HasExited; i++)
			{
				if (("\n" + Xdotool("search --name . getwindowname %@")).Contains("\n" + title + "\n"))
					return true;
				Thread.Sleep(250);
			}
			return false;
		}

		/// <summary>
		/// The pixels of the first rows of the window of that title as it shows (xwd's picture, whose
		/// header gives the length of a row and where the pixels begin); null when it does not show.
		/// </summary>
		public byte[] Picture(string title, int rows)
		{
			string id = Xdotool("search --name \"^" + title + "$\"").Split('\n')[0].Trim();
			if (id.Length == 0) return null;
			var psi = new ProcessStartInfo("xwd", "-silent -id " + id) { UseShellExecute = false, RedirectStandardOutput = true };
			psi.EnvironmentVariables["DISPLAY"] = _store.Display;
			var xwd = new MemoryStream();
			using (var p = Process.Start(psi))
			{
				p.StandardOutput.BaseStream.CopyTo(xwd);
				p.WaitForExit();
			}
			byte[] b = xwd.ToArray();
			if (b.Length < 100) return null;
			Func<int, int> field = i => b[i * 4] << 24 | b[i * 4 + 1] << 16 | b[i * 4 + 2] << 8 | b[i * 4 + 3];
			int start = field(0) + field(19) * 12, length = Math.Min(rows * field(12), b.Length - start);
			var picture = new byte[length];
			Array.Copy(b, start, picture, 0, length);
			return picture;
		}

		/// <summary>Types the text into the focused control, then presses the key.</summary>
		public void Enter(string text, string key = "Return")
		{
			if (text.Length > 0) Xdotool("type --delay 30 " + text);
			Xdotool("key " + key);
		}

		/// <summary>The local database's answer to sql once it is the one expected, else the last after 15 s.</summary>
		public string Poll(string sql, string expected)
		{
			string value = null;
			using (SQLDbConnection cnn = Db.Open())
				for (int i = 0; i < 60 && value != expected; i++)
				{
					if (i > 0) Thread.Sleep(250);
					value = cnn.GetString(sql);
				}
			return value;
		}

		/// <summary>The slips on LPT1 headed by that line, once there are as many as expected, else after 15 s.</summary>
		public int Slips(string heading, int expected)
		{
			string lpt1 = Path.Combine(Db.Dir, "LPT1");
			int slips = -1;
			for (int i = 0; i < 60 && slips != expected; i++)
			{
				if (i > 0) Thread.Sleep(250);
				slips = File.Exists(lpt1) ? Regex.Matches(File.ReadAllText(lpt1, Encoding.GetEncoding(936)), "^" + heading + "\r?$", RegexOptions.Multiline).Count : 0;
			}
			return slips;
		}

		/// <summary>Waits for the login after the splash, logs the cashier in and waits for the main window.</summary>
		public void LogIn()
		{
			Assert.True(Shows("收银员登录", 120), "no login window after the splash");
			Thread.Sleep(500);
			Enter("1001", "Tab");
			Enter("123");
			Assert.True(Shows("收银系统", 30), "no main window after the login");
			Thread.Sleep(1000);
		}

		/// <summary>Whether Maxpos ends within the seconds given.</summary>
		public bool Exits(int seconds) => _pos.WaitForExit(seconds * 1000);

		public void Dispose()
		{
			try { _pos.Kill(); _pos.WaitForExit(10000); } catch { }
			Db.Dispose();
		}
	}

	public class MaxposTests : IClassFixture<MaxposStore>
	{
		readonly MaxposStore _store;

		public MaxposTests(MaxposStore store)
		{
			_store = store;
		}

		[Fact]
		public void SplashDownloadsTheStoreAndTheCashierLogsIn()
		{
			using (var pos = new MaxposRun(_store))
			{
				Assert.True(pos.Shows("收银员登录", 120), "no login window after the splash");
				// The schema is upgraded and the store's data came from Puma.
				Assert.Equal("可乐", pos.Poll("select name from commodity where code='690001'", "可乐"));
				Assert.Equal("ue_key_total", pos.Poll("select program from keymap where keycode=117", "ue_key_total"));
				Assert.Equal("1001", pos.Poll("select group_concat(code) from receiver_pur", "1001"));
				Assert.Equal("1", _store.Puma.Connection().GetSQLResult("select count(*) from poslist where lastdate is not null").Trim());
				Thread.Sleep(500);
				pos.Enter("1001", "Tab");
				pos.Enter("999");
				Assert.False(pos.Shows("收银系统", 3), "a wrong password was let in");
				pos.Enter("123");
				Assert.True(pos.Shows("收银系统", 30), "no main window after the login");
			}
		}

		[Fact]
		public void AnItemSoldAndPaidInCashClosesTheSale()
		{
			using (var pos = new MaxposRun(_store))
			{
				pos.LogIn();
				pos.Enter("690001");
				Assert.Equal("3.50", pos.Poll("select sum_sell from salesitems where code='690001'", "3.50"));
				pos.Enter("10", "F5");
				Assert.Equal("10.00", pos.Poll("select sum_sell from salestender where payment='现金'", "10.00"));
				pos.Enter("", "F6");
				Assert.Equal("9", pos.Poll("select suspend from sales where receid='1001'", "9"));
				Assert.Equal("10.00", pos.Poll("select sum_sell from salestender_bak where payment='现金'", "10.00"));
				Assert.Equal("-6.50", pos.Poll("select sum_sell from sell_waste_day where type='找钱'", "-6.50"));
				Assert.Equal("0", pos.Poll("select count(*) from salestender", "0"));
			}
		}

		[Fact]
		public void TheTouchTerminalOpensItsTouchWindow()
		{
			var puma = _store.Puma.Connection();
			Assert.True(puma.ExecuteSQLTransaction("insert into posetup(posid,item,value) values('" + MaxposStore.PosId + "','computer_type','触屏收银机')"));
			try
			{
				using (var pos = new MaxposRun(_store))
				{
					pos.LogIn();
					// The touch window's browser (the stand-in is named by its page's address).
					Assert.True(pos.Shows(pos.Db.Dir + @"\html\Maxpos.Touch\index.htm", 15), "no touch window");
					Assert.False(pos.Exits(5), "Maxpos ended after its touch window opened");
				}
			}
			finally
			{
				puma.ExecuteSQLTransaction("delete from posetup where item='computer_type'");
			}
		}
	}
}
