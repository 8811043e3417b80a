/*
 * Starts two Puma hosts once per test class. The head office runs as Tiger with db500001, unpointx
 * and puma seeded, and the store's ServerConfig and CardServerInfo sections point at the head
 * office's HTTP port. Each test calls commands on the store over one HttpConnection and checks the
 * replies, the rows written to either database, and the error text of refused calls. Relayed
 * commands are checked by reading the head office database over its own connection. The tests
 * share the fixture, so rows one test writes remain for the others.
 */
using System;
using System.IO;
using System.Linq;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A head office (Puma.exe run as Tiger, database db500001 and unpointx) and a store Puma whose
	/// [ServerConfig] and [CardServerInfo] name it, both with data of their own.
	/// </summary>
	public sealed class HeadOfficeAndStore : IDisposable
	{
		public readonly PumaHost Hq, Store;

		public HeadOfficeAndStore()
		{
			Hq = new PumaHost("[Other]\r\n", "Tiger");
			// sql_mode is cleared before the inserts, which leave many columns unset. The rows
			// give card C001 a balance of 100 and order B1 a sum of 10. The puma rows are what the
			// head office answers to requests that name no database.
			Hq.StartDatabase(@"set sql_mode='';
insert into unpointx.system_config(corpid,code,message) values('SYSTEM','CORPID','500001');
insert into db500001.system_config(corpid,code,message,status) values('500001','MS','0001',1),('500001','RemoveItem',',none,',1);
insert into db500001.sys_organ(code,name,centerid,branch_id,state,nature) values('0001','一号店','','0001','正常','1');
insert into db500001.sys_depart(corpid,organ,code,name,grade) values('500001','0001','01','食品','是');
insert into db500001.commodity(corpid,code,name,depart,state,spell) values('500001','10000001','苹果','01','正常','PG');
insert into db500001.sell_waste_day(selldate,posid,receipt,code,barcode,amount,sum_sell,price,type,depart,billid)
	values(now(),'P01','00000001','10000001','690001',2,10,5,'单品销售','01','B1');
insert into db500001.vip_orders(busdate,paytype,status,billid,organ,posid,receipt,card_id,sum_pay,resume,parm)
	values(now(),'储值卡',0,'B1','0001','P01','00000001','C001',10,'消费','');
insert into db500001.vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,organ,card_money,password,state) values('K1','C001','C0001','U1','储值卡','会员卡','0001',100,'1','正常');
insert into db500001.vip_hmcx(kd,code) values('K1','10000001');
insert into db500001.vip_customers(id,name,mobile,state) values('U1','张三','13900000001','正常');
insert into db500001.vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid) values('K1','00','现金','元','正常',100,'');
insert into db500001.wkq_type(id,name,nature,card_money,sum_sell,startdate,enddate,type,state) values('Q1','十元券','代金券',10,50,now(),'2099-12-31','系统卡券','正常');
insert into db500001.supply_info(code,name,organ,type,sum_sell,rate,startdate,enddate) values('S1','充百送十','0001','赠送',100,10,now() - interval 1 day,'2099-12-31');
insert into db500001.poslist(corpid,posid,ipaddress,mac,guid,type,statu,serverid) values('500001','S01','127.0.0.1','m','g','Puma','正常',''),('500001','P01','127.0.0.2','m','g','LINPOS','正常','S01');
-- what the head office answers to a request that names no database (the store's configuration, its servers) is in its own puma
insert into puma.system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into puma.poslist(corpid,posid,ipaddress,mac,guid,type,statu) values('500001','S01','127.0.0.1','m','g','Puma','正常');
", "db500001");
			// Both sections name the head office's port, so relayed commands and card requests
			// reach the same host. CardServerInfo also names db500001 as the card database.
			Store = new PumaHost("[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\n[CardServerInfo]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\nDatabase=db500001\r\n");
			// Cashier R01's password 111 is used by ChangePasswordOfACashier, and web order W1
			// with 3 of item 10000001 is used by ServiceInvokeHandlers.
			Store.StartDatabase(@"set sql_mode='';
insert into receiver(corpid,code,name,password) values('500001','R01','收银员','111');
insert into system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into commodity(corpid,code,name,depart,state) values('500001','10000001','苹果','01','正常');
insert into sys_organ(code,name,state) values('0001','一号店','正常');
insert into weborder_fath(webid,orderid,busdate) values(1,'W1',now());
insert into weborder_chi(id,code,amount) values(1,'10000001',3);
");
			// Each host must accept a connection before any test runs; the assertion carries the
			// connection's error message if it did not.
			foreach (PumaHost host in new[] { Hq, Store })
			{
				var cnn = host.Connection();
				host.Poll(cnn, () => cnn.IsCompleted == 1);
				Assert.True(cnn.IsCompleted == 1, cnn.ErrorMessage);
			}
		}

		public void Dispose()
		{
			// The store is disposed before the head office it relays to.
			Store.Dispose();
			Hq.Dispose();
		}
	}

	public partial class PumaCommandTests : IClassFixture<HeadOfficeAndStore>
	{
		readonly HeadOfficeAndStore _f;
		/// <summary>
		/// Call and Refused read IsCompleted and ErrorMessage from this connection after each
		/// Invoke, so both describe the most recent call.
		/// </summary>
		readonly HttpConnection _cnn;

		public PumaCommandTests(HeadOfficeAndStore f)
		{
			_f = f;
			_cnn = f.Store.Connection();
		}

		/// <summary>
		/// kv holds alternating keys and values. The test fails, naming the command, unless the
		/// connection reports completion.
		/// </summary>
		string Call(string command, params object[] kv)
		{
			string reply = _cnn.Invoke(command, new xdic(kv));
			Assert.True(_cnn.IsCompleted == 1, command + ": " + _cnn.ErrorMessage);
			return reply;
		}

		/// <summary>
		/// Expects IsCompleted 0 and an error containing message. An empty message matches any
		/// error text.
		/// </summary>
		void Refused(string command, string message, params object[] kv)
		{
			_cnn.Invoke(command, new xdic(kv));
			Assert.Equal(0, _cnn.IsCompleted);
			Assert.Contains(message, _cnn.ErrorMessage);
		}

		[Fact]
		public void SqlCommandsRunOnTheStoreDatabase()
		{
			// R02 is inserted here, renamed inside a transaction, and read back three ways.
			Assert.Equal("True", Call("ExecuteSQL", "sql", "insert into receiver(corpid,code,name) values('500001','R02','二号')"));
			Assert.True(_cnn.ExecuteSQLTransaction("update receiver set name='二号收银' where code='R02'"));
			Assert.Equal("二号收银", Call("GetSQLString", "sql", "select name from receiver where code='R02'"));
			Assert.Equal("二号收银", _cnn.GetString("select name from receiver where code='R02'"));
			Assert.Contains("二号收银", _cnn.GetSQLResult("select code,name from receiver order by code"));
			Assert.Equal("R01", _cnn.GetSQLJSon("select code from receiver order by code")[0].GetString("code"));
			// The statement check refuses truncate with its illegal-statement message.
			Refused("ExecuteSQL", "非法操作语句", "sql", "truncate table receiver");

			string file = Path.Combine(_f.Store.Dir, "x.txt");
			// With File as the third argument, the reply carries a server file name in the File
			// column; the fetched file holds the selected rows as JSON.
			var files = (System.Collections.Generic.List<xdic>)_cnn.GetSQLJSon("select code from receiver where code='R01'", null, "File");
			Assert.True(_cnn.GetFile(files[0].GetString("File"), file));
			Assert.Equal("R01", ((xjson.to_object(File.ReadAllText(file)) as object[])[0] as xdic).GetString("code"));

			// For SQLITE the script deletes the keyed rows first and then uses insert or replace,
			// so running it twice still leaves one row per code.
			string sql = _cnn.SQLToDeleteAndInsertIntoTable("select code,name from receiver where code='R01'", "SQLITE", "zglogin", "code");
			Assert.StartsWith("delete from zglogin where code in ('R01');", sql);
			Assert.Contains("insert or replace into zglogin", sql);

			// Only the trailing comma of the reply is checked.
			string names = Call("SQLBuildMariaDBInsertFile", "sql", "select * from receiver", "table", "receiver", "option", "replace", "rows", "100", "dropcolumn", "");
			Assert.EndsWith(",", names);
		}

		[Fact]
		public void BillsGoToTheHeadOfficeAndArePosted()
		{
			// A receiving bill (商品验收) for 4 of item 10000001. The head office answers each bill
			// with a ReturnCode and the targetid it stored the bill under.
			var bill = new xdic("id", "D1", "billid", "B9", "command", "商品验收", "organ", "0001",
				"detail", new object[] { new xdic("id", "D1", "line_no", 1, "code", "10000001", "barcode", "690001", "amount", 4, "costprice", 2.5) });
			string reply = Call("UpdataToServer", "App", "maxpos", "data", xjson.to_string(new object[] { bill }));
			var row = (xjson.to_object(reply) as object[])[0] as xdic;
			Assert.True(row.GetString("ReturnCode") == "true", reply);
			Assert.Equal("D1", row.GetString("targetid"));

			using (var hq = _f.Hq.Connection())
			{
				hq.Database = "db500001";
				// The amount comes back as text in the column's decimal format, so 4 reads as
				// 4.0000.
				Assert.Equal("4.0000", hq.GetString("select amount from datachange_chi where id='D1'"));
				Assert.Equal("商品验收", hq.GetString("select command from datachange_proclog where id='D1'"));

				// Here the raw insert goes to the head office, and DataExchangeProcess then posts
				// D2 by its id, which logs it in datachange_proclog.
				Assert.True(_cnn.UpdataToServer("insert into datachange_fath(id,billid,command) values('D2','B10','盘点')"));
				Assert.True(_cnn.DataExchangeProcess("D2"));
				Assert.Equal("盘点", hq.GetString("select command from datachange_proclog where id='D2'"));
			}
			// A missing billid is refused, and so is one that names no bill.
			Refused("DataExchangeProcess", "单据编号不能为空");
			Refused("DataExchangeProcess", "单据不存在", "billid", "nope");

			// Expects true, that is, the reply to the window_config upload contains the code
			// AutoPrintLabel.
			Assert.Equal("[{\"a\":1}]".Length > 0, Call("UpdataToServer", "Item", "window_config", "Data", xjson.to_string(new xdic("corpid", "500001", "window", "w_print_main", "code", "AutoPrintLabel", "message", "no"))).Contains("AutoPrintLabel"));
			// The empty message accepts any error text.
			Refused("Open_UpdataToServer", "", "id", "D3");
		}

		[Fact]
		public void ServicePropertiesAndTime()
		{
			// Both clock readings must be within one minute of the test machine's clock, since the
			// hosts run locally.
			Assert.True(DateTime.Now - DateTime.Parse(_cnn.GetDateTimeFromServer()) < TimeSpan.FromMinutes(1));
			Assert.True(DateTime.Now - DateTime.Parse(_cnn.GetServiceProperty("SERVERDATETIME")) < TimeSpan.FromMinutes(1));
			Assert.Equal("500001", _cnn.GetServiceProperty("DIC", "corpid"));
			Assert.Equal("500001", _cnn.GetServiceProperty("Corpid"));
			Assert.Equal("0001", _cnn.GetServiceProperty("SYS_CONFIG", "MS"));
			// ORGANLIST returns a JSON array; the only organ seeded is 0001, 一号店.
			Assert.Equal("一号店", ((xjson.to_object(_cnn.GetServiceProperty("ORGANLIST")) as object[])[0] as xdic).GetString("name"));
			Assert.Equal("OK", Call("TestHome"));
			Refused("NoSuchCommand", "无效的命令");
		}

		[Fact]
		public void HeadOfficeQueries()
		{
			// Order B1 of card C001 was seeded only in the head office, so these answers come from
			// there.
			var orders = xjson.to_object(Call("GetOrderList", "parm", xjson.to_string(new xdic("card_id", "C001")))) as xdic;
			Assert.Equal("B1", ((orders["Result"] as object[])[0] as xdic).GetString("billid"));
			// Organ S01 is the store server's posid in the head office poslist. The range is today
			// because the sale row was seeded with now().
			var receipts = xjson.to_object(Call("GetReceiptList", "parm", xjson.to_string(new xdic("organ", "S01", "receipt", "00000001",
				"startdate", DateTime.Today.ToString("yyyy-MM-dd"), "enddate", DateTime.Today.ToString("yyyy-MM-dd"))))) as xdic;
			Assert.Equal("苹果", ((receipts["Result"] as object[])[0] as xdic).GetString("name"));
			// a number that is no receipt number finds the receipts that sold that barcode
			receipts = xjson.to_object(Call("GetReceiptList", "parm", xjson.to_string(new xdic("organ", "S01", "txtInfo", "690001",
				"startdate", DateTime.Today.ToString("yyyy-MM-dd"), "enddate", DateTime.Today.ToString("yyyy-MM-dd"))))) as xdic;
			Assert.Equal("00000001", ((receipts["Result"] as object[])[0] as xdic).GetString("receipt"));
			// The code is passed with its own quotes. The sold amount 2 is the seeded sale row.
			var sold = xjson.to_object(Call("ServiceInvoke", "Func", "GetSellWasteDay", "parm", xjson.to_string(new xdic("organ", "0001", "code", "'10000001'")))) as object[];
			Assert.Equal(2m, (sold[0] as xdic).GetDecimal("sell_amou"));
			var hmcx = xjson.to_object(Call("GetHmcxInfo", "sql", "select count(*) from vip_hmcx")) as xdic;
			Assert.Equal("1", hmcx.GetString("Result"));
			var servers = xjson.to_object(Call("GetServerList")) as object[];
			Assert.Equal("S01", (servers[0] as xdic).GetString("posid"));
			var items = xjson.to_object(Call("GetOrderItems", "parm", xjson.to_string(new xdic("card_id", "C001", "billid", "B1", "busdate", DateTime.Today, "receipt", "00000001", "posid", "P01")))) as xdic;
			Assert.Equal("OK", items.GetString("ReturnCode"));
			Assert.Equal("10000001", ((items["salesitems"] as object[])[0] as xdic).GetString("code"));
		}

		[Fact]
		public void ServiceInvokeHandlers()
		{
			var web = xjson.to_object(Call("ServiceInvoke", "Func", "GetWebOrderInfo", "parm", xjson.to_string(new xdic("orderid", "W1")))) as object[];
			Assert.Equal(3m, (((web[0] as xdic)["detail"] as object[])[0] as xdic).GetDecimal("amount"));
			// The POS address is written to the store's u_poslist and read back below.
			Assert.Equal("True", Call("ServiceInvoke", "Func", "UpPosProcess", "parm", xjson.to_string(new xdic("posid", "P01", "ipaddress", "10.0.0.9", "mac", "m", "guid", "g"))));
			Assert.Equal("10.0.0.9", _cnn.GetString("select ipaddress from u_poslist where posid='P01'"));
			// With where 1=0 the relayed update matches no card, so only its acceptance is
			// checked.
			Assert.Equal("True", Call("ServiceInvoke", "Func", "UpdataToCardServer", "parm", xjson.to_string(new xdic("sql", "update vip_cards set remark='x' where 1=0"))));
			// An empty parm and an empty JSON object are both refused as invalid input.
			Refused("ServiceInvoke", "无效的传入参数", "Func", "UpPosProcess", "parm", "");
			Refused("ServiceInvoke", "无效的传入参数", "Func", "UpPosProcess", "parm", "{}");
			// An unknown device id comes back in state 待审核.
			var dev = xjson.to_object(Call("AuthenDevice", "devid", "H1", "appname", "smart")) as xdic;
			Assert.Equal("待审核", dev.GetString("state"));
			Refused("AuthenDevice", "设备编号不能为空");
		}

		[Fact]
		public void FilesSettingsAndPackages()
		{
			// The file placed under Package/PrnStyle is what the PrnStyle package zip must
			// contain.
			Directory.CreateDirectory(Path.Combine(_f.Store.Dir, "Package", "PrnStyle"));
			File.WriteAllText(Path.Combine(_f.Store.Dir, "Package", "PrnStyle", "Normal.txt"), "style");
			string zip = Path.Combine(_f.Store.Dir, "p.zip");
			Assert.True(_cnn.GetUpdatePackage("PrnStyle", zip));
			Assert.Equal("Normal.txt", Ionic.Zip.ZipFile.Read(zip).Entries.First().FileName);
			Refused("GetUpdatePackage", "更新包不存在", "item", "Nothing");
			Assert.Equal("0001", _cnn.ServerProFileString("", "Main", "Organ", ""));
			// A missing key returns the default passed in, here d.
			Assert.Equal("d", _cnn.ServerProFileString("", "Main", "Nothing", "d"));
			// moditime is the file's last write time formatted to the second.
			Assert.Equal(File.GetLastWriteTime(Path.Combine(_f.Store.Dir, "Package", "PrnStyle", "Normal.txt")).ToString("yyyy-MM-dd HH:mm:ss"),
				_cnn.GetServerFileInfo("Package", "PrnStyle/Normal.txt", "moditime"));

			// The reply is the name of a file in the temp folder that holds the store's item data.
			string name = Call("GetSmartDataChange", "ShopCode", "0001", "lastdate", "2000-01-01");
			Assert.Contains("苹果", File.ReadAllText(Path.Combine(_f.Store.Dir, "temp", name)));
			Assert.True(_cnn.GetFile("temp", name, Path.Combine(_f.Store.Dir, "got.txt")));
			Assert.Equal("", Call("DeleteTempFile", "data", xjson.to_string(new xdic("ServerFile", name))));
			// The check uses Temp, while the file was read from temp. On a case-insensitive file
			// system both names refer to the same folder.
			Assert.False(File.Exists(Path.Combine(_f.Store.Dir, "Temp", name)));
		}

		[Fact]
		public void ChangePasswordOfACashier()
		{
			// The first change succeeds with R01's seeded password 111. After that, 111 no longer
			// matches, so the second change fails with a message.
			Assert.True(_cnn.ChangePassword("receiver", "R01", "111", "222"));
			Assert.Equal("222", _cnn.GetString("select password from receiver where code='R01'"));
			Assert.False(_cnn.ChangePassword("receiver", "R01", "111", "333"));
			Assert.Contains("旧密码校验失败", _cnn.ErrorMessage);
		}

		[Fact]
		public void CardServerAndRelayedCommands()
		{
			// The card password change is relayed to the head office, which stores the password
			// encoded, hence the comparison with EncodePassword.
			Assert.Equal("OK", (xjson.to_object(Call("ChangePassword", "table", "vip_cards", "id", "C0001", "old", "1", "new", "2")) as xdic).GetString("status"));
			using (var hq = _f.Hq.Connection())
			{
				hq.Database = "db500001";
				Assert.Equal(Maxvip.VipCard.EncodePassword("2"), hq.GetString("select password from vip_cards where card_face='C0001'"));
				// ServerInfo ServerConfig sends UpPosProcess to the head office in db500001, so
				// the P09 row appears in the head office database.
				Assert.Equal("True", Call("GetServiceResult", "parm", xjson.to_string(new xdic("ServerInfo", "ServerConfig", "Database", "db500001", "Func", "UpPosProcess", "posid", "P09", "mac", "m", "guid", "g"))));
				Assert.Equal("500001", hq.GetString("select corpid from u_poslist where posid='P09'"));
			}
			Refused("GetCardMoney", "无效的卡号输入", "parm", "{\"nature\":\"1\"}");
			Refused("GetServiceResult", "ServerInfo参数无效", "parm", "{}");
			Refused("PlatformAPI", "无效的接口", "card_id", "C001");
			// Authen answers a bad key with a message text rather than an error, so Call succeeds
			// and the text is compared.
			Assert.Equal("访问令牌无效。", Call("Authen", "ApplicationKey", "x"));
		}
	}
}
