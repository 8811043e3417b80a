using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Jalmevik.Forest;
using Jalmevik.Tests.Server;
using Xunit;

namespace Jalmevik.Tests.Smart
{
	/// <summary>
	/// A head office (Tiger) and a store Puma whose GenerateSmartData timer builds the store's
	/// handheld database from it: the items, the operators (personnel), the wholesale clients,
	/// the stock and a special price. Smart's settings are in the head office's puma.system_config,
	/// which the store copies (ReadServiceConfig).
	/// </summary>
	public sealed class SmartStore : IDisposable
	{
		public readonly PumaHost Hq, Store;

		public SmartStore()
		{
			Hq = new PumaHost("[Other]\r\n", "Tiger");
			Hq.StartDatabase(@"set sql_mode='';
insert into unpointx.system_config(corpid,code,message) values('SYSTEM','CORPID','500001');
insert into db500001.system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into db500001.sys_organ(code,name,centerid,branch_id,state,nature) values('0001','一号店','','0001','正常','1');
insert into db500001.sys_depart(corpid,organ,code,name,grade,nature,branch_id) values('500001','0001','01','食品','是','','0001');
insert into db500001.commodity(corpid,code,name,depart,sort,state,spell,price,nature,provider,style) values
	('500001','10000001','苹果','01','01','正常','PG',6,'经销','P01',0),('500001','10000002','梨','01','01','正常','L',4,'经销','P01',0);
-- 查询 shows what a scan is: the barcode typed beside the price and the stock (see QueryShows...)
insert into db500001.comm_barcode(corpid,barcode,code) values('500001','690001','10000001'),('500001','690002','10000002'),
	('500001','7','10000001'),('500001','12.00 / 12.00','10000001');
insert into db500001.sell_data(id,corpid,depart,code,organ,price,memprice,state) values('1','500001','01','10000001','0001',6,6,'正常'),('2','500001','01','10000002','0001',4,4,'正常');
insert into db500001.provider(corpid,code,name,jyfs) values('500001','P01','一号供应商','经销');
insert into db500001.personnel(corpid,code,name,password,type) values('500001','1001','张三','secret','用户');
insert into db500001.batch_client(corpid,code,name) values('500001','K01','一号客户');
insert into db500001.shop_stock(organ,depart,code,amount,sum_cost,kd) values('0001','01','10000001',12,60,'s1');
insert into db500001.pop_info(corpid,billid,organ,depart,code,spec_price,startdate,enddate,kd) values('500001','T1','0001','01','10000002',3.5,now() - interval 1 day,concat(year(now()),'-12-31'),'p1');
insert into puma.system_config(corpid,code,message,status) values('500001','MS','0001',1),('500001','DepartCode','500001',1),('500001','SmartShared','NO',1),
	('500001','SHOPSQL','delete from shop;insert into shop(corpid,code,name) values(''500001'',''0001'',''一号店'')',1);", "db500001");
			var hq = Hq.Connection();
			Hq.Poll(hq, () => hq.IsCompleted == 1);
			Store = new PumaHost("[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\n");
			// the store's own items (what 更新 refreshes from)
			Store.StartDatabase(@"set sql_mode='';
insert into commodity(corpid,code,name,depart,sort,state,spell,price,nature,provider,style) values
	('500001','10000001','苹果','01','01','正常','PG',6,'经销','P01',0),('500001','10000002','梨','01','01','正常','L',4,'经销','P01',0);");
			string sdb = Path.Combine(Store.Dir, "data", "0001.sdb");
			// the timer's first run follows the store's configuration, read from the head office (at most 3 minutes);
			// the database is read once the run has put its date in Smart.ini: a reader of the file while Puma
			// writes it makes Puma's write fail ("database is locked"), and the timer tries again 5 minutes later
			var ini = Path.Combine(Store.Dir, "config", "500001", "Smart.ini");
			for (int i = 0; i < 720 && !(DateTime.TryParse(new OptionCarry(ini).GetString("0001", "Lastdate", ""), out DateTime run) && run.Year > 2000); i++) System.Threading.Thread.Sleep(250);
			Assert.True(Built(sdb), "GenerateSmartData built the store's database");
		}

		static bool Built(string sdb)
		{
			try { return Local(sdb, "select count(*) from zglogin") == "1" && Local(sdb, "select count(*) from pop_info") == "1"; }
			catch { return false; }
		}

		/// <summary>The first value of sql in a SQLite file (Smart's or the one Puma built).</summary>
		public static string Local(string file, string sql)
		{
			using (var cnn = new SQLiteConnection("data source=" + file + ";Read Only=True"))
			{
				cnn.Open();
				var cmd = cnn.CreateCommand();
				cmd.CommandText = sql;
				return Convert.ToString(cmd.ExecuteScalar());
			}
		}

		public string HeadOffice(string sql) => Hq.Poll("db500001", sql);

		public void Dispose()
		{
			Store.Dispose();
			Hq.Dispose();
		}
	}

	/// <summary>
	/// Smart.exe run from a copy of bin/ against the store Puma, driven on the X display: the first
	/// run (server, store, the store database downloaded) and the operator's login.
	/// </summary>
	sealed class SmartRun : IDisposable
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "smart-" + Guid.NewGuid().ToString("N"));
		public readonly ProcessStartInfo Start;
		public readonly Process Smart;

		public SmartRun()
		{
			Directory.CreateDirectory(Dir);
			foreach (string file in Directory.GetFiles(PumaHost.Bin))
				if (!file.EndsWith(".ini")) File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
			Start = new ProcessStartInfo("mono", "Smart.exe") { WorkingDirectory = Dir, UseShellExecute = false };
			Start.EnvironmentVariables["MONO_IOMAP"] = "all";
			Smart = Process.Start(Start);
			XDisplay.Program = Smart;
		}

		/// <summary>服务器设置 and 选择门店 answered; the login window.</summary>
		public string FirstRun(int port)
		{
			string w = XDisplay.Find("服务器设置");
			Assert.NotNull(w);
			XDisplay.Click(w, 100, 20);
			XDisplay.Type("127.0.0.1");
			XDisplay.Click(w, 100, 55);
			XDisplay.Type(port.ToString());
			XDisplay.Key("Return");
			w = XDisplay.Find("选择门店");
			Assert.NotNull(w);
			XDisplay.Click(w, 100, 20);
			XDisplay.Key("Return");
			string login = XDisplay.Find("操作员登录");
			Assert.NotNull(login);
			return login;
		}

		public void Login(string login, string code, string password)
		{
			XDisplay.Click(login, 100, 20);
			XDisplay.Type(code);
			XDisplay.Click(login, 100, 55);
			XDisplay.Type(password);
			XDisplay.Key("Return");
		}

		/// <summary>The first run, then 1001 logs in; waits for the main window.</summary>
		public void SignIn(int port)
		{
			string login = FirstRun(port);
			Login(login, "1001", "secret");
			Assert.False(XDisplay.IsShown(login, false), "the operator was refused");
			Assert.NotNull(XDisplay.Find("更新"));
		}

		/// <summary>A value of Smart's own files: DBFile/500001/&lt;name&gt;.</summary>
		public string Local(string name, string sql) => SmartStore.Local(Path.Combine(Dir, "DBFile", "500001", name), sql);

		/// <summary>Waits for the message box (the program's title 盘点机) and closes it.</summary>
		public static void Message()
		{
			string message = XDisplay.Find("盘点机");
			Assert.NotNull(message);
			XDisplay.Key("Return");
			Assert.False(XDisplay.IsShown(message, false), "the message stays");
		}

		/// <summary>Presses the button and waits for the window it opens.</summary>
		public static string Open(string button, string window)
		{
			string b = XDisplay.Find(button);
			Assert.NotNull(b);
			XDisplay.Click(b, 20, 10);
			string w = XDisplay.Find(window);
			Assert.NotNull(w);
			return w;
		}

		/// <summary>Esc in the window's box at (x, y), pressed again while the window stays.</summary>
		public static void Close(string window, int x, int y)
		{
			for (int i = 0; i < 3; i++)
			{
				XDisplay.Click(window, x, y);
				XDisplay.Key("Escape");
				if (!XDisplay.IsShown(window, false)) return;
			}
			Assert.True(false, "the window stays");
		}

		public void Dispose()
		{
			try { Smart.Kill(); Smart.WaitForExit(10000); } catch { }
			try { Directory.Delete(Dir, true); } catch { }
		}
	}

	public class SmartTests : IClassFixture<SmartStore>
	{
		const string Detail = " 当前用户:[1001]张三";
		readonly SmartStore _f;
		/// <summary>The bills uploaded: id, command.</summary>
		readonly Dictionary<string, string> _bills = new Dictionary<string, string>();

		public SmartTests(SmartStore f)
		{
			_f = f;
		}

		[Fact]
		public void OnFirstRunSmartTakesTheDatabasePumaBuiltAndLetsInAnOperatorOfTheHeadOfficeOnceAndSavesItsServer()
		{
			using (var smart = new SmartRun())
			{
				string login = smart.FirstRun(_f.Store.HttpPort);
				Assert.Equal("张三", smart.Local("0001.sdb", "select name from zglogin where code='1001'"));
				smart.Login(login, "1001", "wrong");
				SmartRun.Message();
				Assert.True(XDisplay.IsShown(login, true, 2), "a wrong password got in");
				smart.Login(login, "1001", "secret");
				Assert.False(XDisplay.IsShown(login, false), "the operator was refused");
				Assert.NotNull(XDisplay.Find("盘点", 5));
				Process second = Process.Start(smart.Start);
				Assert.True(second.WaitForExit(20000), "a second copy runs beside the first");
				Assert.False(smart.Smart.HasExited);
				var ini = new OptionCarry(Path.Combine(smart.Dir, "Smart.ini"));
				Assert.Equal("127.0.0.1", ini.GetString("Main", "Server"));
				Assert.Equal(_f.Store.HttpPort.ToString(), ini.GetString("Main", "Port"));

				// 设置: another server for the next start
				string button = XDisplay.Find("设置");
				XDisplay.Click(button, 20, 10);
				Assert.False(XDisplay.IsShown(button, false), "设置 does not open");
				string options = XDisplay.Find("设置");
				XDisplay.Click(options, 100, 20);
				XDisplay.Type("localhost");
				XDisplay.Click(options, 100, 55);
				XDisplay.Type("7300");
				XDisplay.Click(XDisplay.Find("保存"), 20, 10);
				Assert.NotNull(XDisplay.Find("盘点"));
				ini = new OptionCarry(Path.Combine(smart.Dir, "Smart.ini"));
				Assert.Equal("localhost", ini.GetString("Main", "Server"));
				Assert.Equal("7300", ini.GetString("Main", "Port"));
			}
		}

		/// <summary>
		/// A bill from its header: the party (supplier, client, receiving department) and the
		/// order or remark typed, two items scanned, the bill uploaded; its id.
		/// </summary>
		string HeaderBill(SmartRun smart, string function, string party, string order, Action<string> scan)
		{
			string header = SmartRun.Open(function, function + "区域");
			int row = party == null ? 73 : 103;          // the order or remark box, under the party's
			if (party != null)
			{
				XDisplay.Click(header, 150, 73);
				XDisplay.Type(party);
			}
			XDisplay.Click(header, 150, row);
			if (order != null) XDisplay.Type(order);
			string detail = SmartRun.Open((function.Length >= 4 ? "" : "开始") + function, function + Detail);
			string lines = "select count(*) from datachange_chi where id=(select max(id) from datachange_fath where command='" + function + "')";
			scan("690001");
			TimedJobs.WaitFor(() => smart.Local("SmartData.sdb", lines) == "1", function + ": the first line");
			scan("10000002");
			TimedJobs.WaitFor(() => smart.Local("SmartData.sdb", lines) == "2", function + ": the second line");
			string id = smart.Local("SmartData.sdb", "select max(id) from datachange_fath where command='" + function + "'");
			XDisplay.Key("Escape");
			Assert.False(XDisplay.IsShown(detail, false), "the lines stay open");
			XDisplay.Click(XDisplay.Find("上传数据"), 20, 10);
			SmartRun.Message();
			SmartRun.Close(header, 150, row);
			_bills[id] = function;
			return id;
		}

		static Action<string> Quantity(string amount) => code =>
		{
			XDisplay.Type(code);
			XDisplay.Key("Return");
			XDisplay.Type(amount);
			XDisplay.Key("Return");
		};

		[Fact]
		public void EachHeaderBillScansTwoItemsAndLandsAtTheHeadOfficeProcessed()
		{
			using (var smart = new SmartRun())
			{
				smart.SignIn(_f.Store.HttpPort);
				string check = HeaderBill(smart, "盘点", null, "A-01", code =>
				{
					if (code == "690001")
					{
						XDisplay.Type("99999999");
						XDisplay.Key("Return");
						SmartRun.Message();     // 没有找到相关商品
					}
					Quantity("3")(code);
				});
				string accept = HeaderBill(smart, "验收", "P01", "D8", Quantity("5"));
				string receipt = HeaderBill(smart, "验收", "P01", null, Quantity("5"));
				HeaderBill(smart, "订货", null, null, Quantity("2"));
				string wholesale = HeaderBill(smart, "批发", "K01", "C1", Quantity("2"));
				string move = HeaderBill(smart, "配送", "[01]", null, Quantity("2"));
				string back = HeaderBill(smart, "退货", "P01", null, Quantity("#1"));
				string meter = HeaderBill(smart, "抄表", null, null, code =>
				{
					XDisplay.Type(code);
					XDisplay.Key("Return");       // each scan counts one
				});
				string label = HeaderBill(smart, "价签", null, null, code =>
				{
					XDisplay.Type(code);
					XDisplay.Key("Return");
					XDisplay.Click(XDisplay.Find("打印价签"), 20, 10);
				});
				string reprice = HeaderBill(smart, "商品调价", null, null, Quantity("9"));

				foreach (var bill in _bills)
				{
					Assert.Equal("2", _f.HeadOffice("select count(*) from datachange_chi where id='" + bill.Key + "'"));
					Assert.Equal(bill.Value, _f.HeadOffice("select command from datachange_proclog where id='" + bill.Key + "'"));
					Assert.Equal("0", smart.Local("SmartData.sdb", "select count(*) from datachange_chi where id='" + bill.Key + "'"));
				}
				Assert.Equal(10, _bills.Count);
				Assert.Equal("A-01", _f.HeadOffice("select billid from datachange_fath where id='" + check + "'"));
				Assert.Equal("D8/P01", _f.HeadOffice("select concat(billid,'/',client) from datachange_fath where id='" + accept + "'"));
				Assert.Equal("/P01", _f.HeadOffice("select concat(billid,'/',client) from datachange_fath where id='" + receipt + "'"));
				Assert.Equal("C1/K01", _f.HeadOffice("select concat(billid,'/',client) from datachange_fath where id='" + wholesale + "'"));
				Assert.Equal("01", _f.HeadOffice("select import from datachange_fath where id='" + move + "'"));
				Assert.Equal("-1.0000", _f.HeadOffice("select amount from datachange_chi where id='" + back + "' and code='10000002'"));
				Assert.Equal("1.0000", _f.HeadOffice("select min(amount) from datachange_chi where id='" + meter + "'"));
				Assert.Equal("1.0000", _f.HeadOffice("select max(amount) from datachange_chi where id='" + label + "'"));
				Assert.Equal("9.0000", _f.HeadOffice("select amount from datachange_chi where id='" + reprice + "' and code='10000001'"));   // the new price
			}
		}

		/// <summary>
		/// Whether two rows of the item list show the same value: the list is drawn, not made of
		/// windows, so its rows are compared as pictures (the titles column gives the rows).
		/// </summary>
		static bool SameValue(Bitmap list, int row1, int row2)
		{
			var starts = new List<int>();
			bool before = false;
			for (int y = 0; y < list.Height; y++)
			{
				bool ink = false;
				for (int x = 8; x < 60 && !ink; x++)
				{
					Color c = list.GetPixel(x, y);
					ink = c.R + c.G + c.B < 300;
				}
				if (ink && !before) starts.Add(y);
				before = ink;
			}
			// the first line is the box's title 条码:, then the list's rows, evenly spaced
			int top = starts[1] - 3, pitch = (int)Math.Round((starts[starts.Count - 1] - starts[1]) / (double)(starts.Count - 2));
			for (int y = 0; y < pitch; y++)
				for (int x = 62; x < list.Width - 12; x++)
					if (list.GetPixel(x, top + row1 * pitch + y) != list.GetPixel(x, top + row2 * pitch + y)) return false;
			return true;
		}

		/// <summary>
		/// 查询 scans a barcode that reads as the value it should show (the item's barcodes 7 and
		/// "12.00 / 12.00"): its 国际条码 row (1) then looks like the 售价 (6) or 存货数量 (8) row.
		/// </summary>
		Bitmap Query(string code)
		{
			string query = SmartRun.Open("查询", "查询" + Detail);
			XDisplay.Type(code);
			XDisplay.Key("Return");
			// until the whole item shows: its 存货数量 (8), filled after the rest, no longer as empty as 规格单位 (3)
			Bitmap shown = XDisplay.Capture(query);
			for (DateTime end = DateTime.Now.AddSeconds(30); SameValue(shown, 8, 3) && DateTime.Now < end; System.Threading.Thread.Sleep(250))
				shown = XDisplay.Capture(query);
			SmartRun.Close(query, 100, 15);
			return shown;
		}

		[Fact]
		public void QueryShowsPriceAndStockAndUpdateBringsAChangedPriceFromPuma()
		{
			using (var smart = new SmartRun())
			{
				smart.SignIn(_f.Store.HttpPort);
				string price = "select price from commodity where code='10000001'";
				// the refresh at the start has run (it sets the time of the store's data)
				TimedJobs.WaitFor(() => string.CompareOrdinal(SmartStore.Local(Path.Combine(smart.Dir, "DBFile", "DBConfig.sdb"), "select lastdate||'' from snakeserver"), "2001") > 0, "the first refresh");
				Assert.Equal(6m, decimal.Parse(smart.Local("0001.sdb", price)));
				Assert.True(SameValue(Query("12.00 / 12.00"), 1, 8), "查询 shows no stock of 12");
				Assert.False(SameValue(Query("7"), 1, 6), "查询 shows a price of 7 before it is 7");

				Assert.True(_f.Store.Sql("update commodity set price=7 where code='10000001'"));
				XDisplay.Click(XDisplay.Find("更新"), 20, 10);
				SmartRun.Message();           // 数据更新成功
				Assert.Equal(7m, decimal.Parse(smart.Local("0001.sdb", price)));
				Assert.True(SameValue(Query("7"), 1, 6), "查询 shows no price of 7");
			}
		}

		[Fact]
		public void SaleIsWrittenAndUploadedFromItsList()
		{
			using (var smart = new SmartRun())
			{
				smart.SignIn(_f.Store.HttpPort);
				string sale = SmartRun.Open("销售", "销售" + Detail);
				string lines = "select count(*) from datachange_chi where id=(select max(id) from datachange_fath where command='销售')";
				foreach (string code in new[] { "690001", "690002" })
				{
					XDisplay.Type(code);
					XDisplay.Key("Return");
				}
				TimedJobs.WaitFor(() => smart.Local("SmartData.sdb", lines) == "2", "the sale's lines");
				string id = smart.Local("SmartData.sdb", "select max(id) from datachange_fath where command='销售'");
				XDisplay.Key("F12");                          // 总计: the next sale
				XDisplay.Click(XDisplay.Find("....."), 10, 10);
				string menu = XDisplay.Find("Menu PopUp");
				XDisplay.Click(menu, 30, XDisplay.Bounds(menu).Height - 12);     // 浏览, the last
				string list = XDisplay.Find("票据列表");
				Assert.NotNull(list);
				XDisplay.Click(XDisplay.Find("全选"), 20, 10);
				XDisplay.Click(XDisplay.Find("上传数据"), 20, 10);
				SmartRun.Message();                           // 数据上传完毕!

				Assert.Equal("销售", _f.HeadOffice("select command from datachange_proclog where id='" + id + "'"));
				using (var store = _f.Store.Connection())
					Assert.Equal(decimal.Parse(store.GetString("select price from commodity where code='10000001'")),
						decimal.Parse(_f.HeadOffice("select price from datachange_chi where id='" + id + "' and code='10000001'")));
				Assert.Equal("3.50", _f.HeadOffice("select price from datachange_chi where id='" + id + "' and code='10000002'"));   // the special price
				Assert.Equal("0", smart.Local("SmartData.sdb", "select count(*) from datachange_fath where id='" + id + "'"));
			}
		}
	}
}
