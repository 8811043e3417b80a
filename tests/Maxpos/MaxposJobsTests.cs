using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Jalmevik.Forest;
using Jalmevik.Tests.Server;
using Xunit;

namespace Jalmevik.Tests.Maxpos
{
	/// <summary>
	/// A head office (Puma.exe run as Tiger, database db500001) and a store Puma whose
	/// [ServerConfig] names it, holding a second item, a member card and the keys of the jobs
	/// below. Each test starts its own Maxpos on that store (the jobs leave the till in states
	/// the others do not start from: held bills, the count mode, a closed shift).
	/// </summary>
	public sealed class MaxposHeadOffice : IDisposable
	{
		public readonly PumaHost Hq = new PumaHost("[Other]\r\n", "Tiger");
		public MaxposStore Store;

		static string Keys(params object[] keys)
		{
			var sb = new StringBuilder("insert into keymap(id,corpid,posid,code,program,notes,keycode,type,state) values");
			for (int i = 0; i < keys.Length; i += 2)
				sb.AppendFormat("{0}('j{1}','500001','{2}','j{1}','{3}','',{4},'功能',0)", i > 0 ? "," : "", i, MaxposStore.PosId, keys[i], keys[i + 1]);
			return sb.Append(";").ToString();
		}

		public MaxposHeadOffice()
		{
			try
			{
				Hq.StartDatabase("set sql_mode='';\ninsert into unpointx.system_config(corpid,code,message) values('SYSTEM','CORPID','500001');", "db500001");
				var cnn = Hq.Connection();
				Hq.Poll(cnn, () => cnn.IsCompleted == 1);
				Store = new MaxposStore(new PumaHost("[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\n"), @"
update commodity set nature='单品';
insert into commodity(corpid,code,depart,name,spec,sort,unit,costprice,price,memprice,state,nature) values('500001','690002','000101','雪碧','500ml','01','瓶',2,4.00,4.00,'正常','单品');
insert into sell_data(id,corpid,depart,code,price,memprice) values('sd2','500001','000101','690002',4.00,4.00);
insert into vip_customers(id,name,mobile,state) values('U1','李四','13900000001','正常');
insert into vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,vip_type,organ,card_money,password,state) values('K1','C001','C0001','U1','储值卡','会员卡','01','0001',100,'1','正常');
insert into pos_config(corpid,organ,code,message) values('500001','ALL','VIP_STORE','YES'),('500001','ALL','PluCode','YES');
insert into sh_tld(corpid,plu,code) values('500001',12,'690002');
" + Keys("ue_key_suspend", 112, "ue_key_dataquery", 113, "ue_key_billrecur", 114, "ue_key_returngoods", 115, "ue_key_vipcard", 118,
					"ue_key_integral_query", 119, "ue_key_randcheck", 120, "ue_key_upload", 122, "ue_key_logout", 131184, "ue_key_printrepo", 131185,
					"ue_key_reprint_debit", 131186, "ue_key_check_save", 131189, "ue_key_maxposcheck", 131191));
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>The head office's answer to sql (in db500001) once it is the one expected, else the last after 30 s.</summary>
		public string PollHq(string sql, string expected) => Hq.Poll("db500001", sql, expected);

		public void Dispose()
		{
			Store?.Dispose();
			Hq.Dispose();
		}
	}

	/// <summary>
	/// The jobs of Maxpos.exe that open its dialogs, reprint, count stock and reach the head
	/// office, each run from its key as the cashier does.
	/// </summary>
	public class MaxposJobsTests : IClassFixture<MaxposHeadOffice>, IDisposable
	{
		readonly MaxposHeadOffice _f;
		readonly MaxposRun _pos;

		public MaxposJobsTests(MaxposHeadOffice f)
		{
			_f = f;
			_pos = new MaxposRun(f.Store);
			_pos.LogIn();
		}

		public void Dispose() => _pos.Dispose();

		string Printed => File.Exists(Path.Combine(_pos.Db.Dir, "LPT1")) ? File.ReadAllText(Path.Combine(_pos.Db.Dir, "LPT1"), Encoding.GetEncoding(936)) : "";

		/// <summary>What the printer got after the length given, once it holds the text, else after 15 s.</summary>
		string PrintedAfter(int length, string text)
		{
			string printed = "";
			for (int i = 0; i < 60 && !printed.Contains(text); i++)
			{
				if (i > 0) Thread.Sleep(250);
				printed = Printed.Substring(length);
			}
			return printed;
		}

		string Value(string sql)
		{
			using (SQLDbConnection cnn = _pos.Db.Open()) return cnn.GetString(sql);
		}

		/// <summary>Sells the item for the cash given and closes the sale; its receipt number.</summary>
		string Sell(string code, string cash, string key = null)
		{
			string closed = Value("select count(*) from sales where suspend=9");
			_pos.Enter(code);
			Assert.Equal("1", _pos.Poll("select count(*) from salesitems where code='" + code + "'", "1"));
			if (key != null) _pos.Enter("", key);
			_pos.Enter(cash, "F5");
			_pos.Enter("", "F6");
			Assert.Equal((int.Parse(closed) + 1).ToString(), _pos.Poll("select count(*) from sales where suspend=9", (int.Parse(closed) + 1).ToString()));
			return Value("select receipt from sales where suspend=9 order by id desc limit 1");
		}

		/// <summary>Sells 690001 (3.50) to the member C001, taken from the card key, for the cash given.</summary>
		void SellToMember(string cash)
		{
			_pos.Enter("690001");
			Assert.Equal("1", _pos.Poll("select count(*) from salesitems", "1"));
			_pos.Enter("", "F7");
			Assert.True(Shown("请刷卡或输入卡号"), "no card input");
			_pos.Enter("C001");
			Assert.Equal("C001", _pos.Poll("select cardid from sales where suspend<>9 order by id desc limit 1", "C001"));
			_pos.Enter(cash, "F5");
			_pos.Enter("", "F6");
		}

		/// <summary>Whether a window (or a control: Mono names each by its text) of that title shows.</summary>
		bool Shown(string title) => _pos.Shows(title, 15);

		[Fact]
		public void RecallChoosesOneOfTwoHeldBills()
		{
			_pos.Enter("690001");
			_pos.Enter("", "F1");
			Assert.Equal("1", _pos.Poll("select count(*) from sales where suspend=1", "1"));
			_pos.Enter("690002");
			_pos.Enter("", "F1");
			Assert.Equal("2", _pos.Poll("select count(*) from sales where suspend=1", "2"));

			_pos.Enter("", "F1");
			Assert.True(Shown("项目选择"), "no list of the held bills");
			_pos.Enter("", "2");
			_pos.Enter("", "8");
			_pos.Enter("");
			// the list runs newest first: 2 moves down to the first bill held, 8 back up to the second
			Assert.Equal("690001", _pos.Poll("select code from salesitems,sales where salesitems.id=sales.id and sales.suspend=1", "690001"));
			Assert.Equal("690002", _pos.Poll("select code from salesitems,sales where salesitems.id=sales.id and sales.suspend=0", "690002"));
			_pos.Enter("10", "F5");
			_pos.Enter("", "F6");
			Assert.Equal("0", _pos.Poll("select count(*) from sales where suspend=0", "0"));
			_pos.Enter("", "F1");
			Assert.Equal("0", _pos.Poll("select count(*) from sales where suspend=1", "0"));
			_pos.Enter("10", "F5");
			_pos.Enter("", "F6");
			Assert.Equal("0", _pos.Poll("select count(*) from salesitems", "0"));
		}

		/// <summary>A short PLU typed at the till sells the item of its scale row.</summary>
		[Fact]
		public void ATypedPluSellsTheItemOfItsScaleRow()
		{
			_pos.Enter("12");
			Assert.Equal("1", _pos.Poll("select count(*) from salesitems where code='690002'", "1"));
		}

		[Fact]
		public void ItemLookupTakesTheItemsCode()
		{
			_pos.Enter("", "F2");
			Assert.True(Shown("w_data_query"), "no item lookup");
			// the item grid (the window's upper half) as drawn before a code, once it no longer changes
			byte[] empty = null, shown = _pos.Picture("w_data_query", 150);
			for (int i = 0; i < 60 && (empty == null || !shown.SequenceEqual(empty)); i++)
			{
				Thread.Sleep(250);
				empty = shown;
				shown = _pos.Picture("w_data_query", 150);
			}
			_pos.Enter("690001");
			for (int i = 0; i < 60 && shown.SequenceEqual(empty); i++)
			{
				Thread.Sleep(250);
				shown = _pos.Picture("w_data_query", 150);
			}
			Assert.False(shown.SequenceEqual(empty), "the item's row does not show");
			Assert.False(_pos.Shows("Error", 2));
			// a backslash typed after the code is looked for as typed: no item, and the till stays up
			_pos.Enter("690001", "backslash");
			_pos.Enter("");
			_pos.Enter("", "Escape");
			Assert.True(_pos.Shows("收银系统", 5));
		}

		[Fact]
		public void ReprintByReceiptNumberAndByList()
		{
			string receipt = Sell("690001", "5");
			// the list's total is the sale's (3.50), not the cash handed over (5)
			string list = Regex.Match(File.ReadAllText(Path.Combine(PumaHost.Bin, "tomlibrary.json")), "\"dw_sales_list\"[^}]*\"select\": \"([^\"]*)\"").Groups[1].Value;
			Assert.Equal("3.50", Value("select total from (" + list + ") l limit 1"));
			int printed = Printed.Length;
			_pos.Enter(receipt, "F3");
			Assert.True(Shown("项目选择"), "no list of the receipt");
			_pos.Enter("");
			string reprint = PrintedAfter(printed, "[重打]");
			Assert.Contains("[重打]", reprint);
			Assert.Contains("单号:" + receipt, reprint);

			printed = Printed.Length;
			_pos.Enter("", "F3");
			Assert.True(Shown("项目选择"), "no list of today's receipts");
			_pos.Enter("");
			Assert.Contains("[重打]", PrintedAfter(printed, "[重打]"));
		}

		/// <summary>The total of the cashier's report printed after the length given (the receipt of a sale may still come before it).</summary>
		double ReportTotal(int printed)
		{
			Match total = Match.Empty;
			for (int i = 0; i < 60 && !total.Success; i++, Thread.Sleep(250))
			{
				string text = Printed.Substring(printed);
				total = Regex.Match(text.Substring(Math.Max(0, text.LastIndexOf("收银日报"))), "收银日报[^合]*合计\\s+(-?[0-9.]+)");
			}
			Assert.True(total.Success, "no cashier's report printed");
			return double.Parse(total.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
		}

		[Fact]
		public void CashierReportLessTheReturn()
		{
			Sell("690001", "5");
			int printed = Printed.Length;
			_pos.Enter("", "ctrl+F2");
			Assert.Equal(3.5, ReportTotal(printed), 2);      // 5 handed over, 1.50 back

			_pos.Enter("690002");
			Assert.Equal("1", _pos.Poll("select count(*) from salesitems where code='690002'", "1"));
			_pos.Enter("", "F4");
			Assert.Equal("-1", _pos.Poll("select returngoods from sales where suspend<>9 order by id desc limit 1", "-1"));
			_pos.Enter("4", "F5");
			_pos.Enter("", "F6");
			Assert.Equal("0", _pos.Poll("select count(*) from salesitems", "0"));

			printed = Printed.Length;
			_pos.Enter("", "ctrl+F2");
			Assert.Equal(-0.5, ReportTotal(printed), 2);
		}

		[Fact]
		public void DaySalesUploadedToTheHeadOffice()
		{
			string receipt = Sell("690002", "5");
			_pos.Enter("", "F11");
			Assert.Equal("4.00", _f.PollHq("select sum(sum_sell) from sell_waste_day where receipt='" + receipt + "' and code='690002'", "4.00"));
			Assert.Equal("0", _pos.Poll("select count(*) from sell_waste_day", "0"));
		}

		[Fact]
		public void RandomCountSavedAtTheHeadOffice()
		{
			Sell("690001", "5");
			_pos.Enter("", "F9");
			Assert.True(Shown("商品随机抽盘"), "no random count");
			Assert.True(Shown("(&S)保存"), "no rows to count");
			// saved as listed (an uncounted row counts 0) with 保存 (Alt+S)
			_pos.Enter("", "alt+s");
			Assert.Equal("抽盘", _pos.Poll("select region from sales where region='抽盘' and suspend<>5", "抽盘"));
			Assert.Equal("690001", _pos.Poll("select code from salesitems", "690001"));

			// pressed again when the count has not arrived: a key typed while the count window's
			// focus has not yet gone back to the main window is lost (the upload replaces its rows)
			string command = null;
			for (int i = 0; i < 3 && command != "抽盘"; i++)
			{
				_pos.Enter("", "ctrl+F6");
				command = _f.PollHq("select command from datachange_fath f where exists(select 1 from datachange_proclog p where p.id=f.id)", "抽盘");
			}
			Assert.Equal("抽盘", command);
			Assert.Equal("690001", _f.PollHq("select code from datachange_chi", "690001"));
			Assert.Equal("0", _pos.Poll("select count(*) from salesitems", "0"));
			// back to selling: the count mode is left with its key
			_pos.Enter("", "ctrl+F8");
			_pos.Enter("");
		}

		[Fact]
		public void PointsQueryShowsTheMembersPoints()
		{
			// the store's points rule: a point a yuan
			using (SQLDbConnection cnn = _pos.Db.Open())
				Assert.True(cnn.ExecuteSQLTransaction("insert into vip_integral_set(organ,sort,integral_line,integral,state) values('0001','默认规则',1,1,'正常')"));
			SellToMember("3.5");
			Assert.Equal("1", _pos.Poll("select count(*) from account_integral where card_id='C001'", "1"));
			Assert.Equal("3.50", Value("select integral from account_integral where card_id='C001'"));
			// a double-points promotion for the card's type from a minute ago to the day's end
			using (SQLDbConnection cnn = _pos.Db.Open())
				Assert.True(cnn.ExecuteSQLTransaction("insert into pop_info(corpid,billid,code,agio,startdate,starttime,enddate,endtime,bill_type,kd) select '500001','P1','01',200,curdate(),date_format(now() - interval 1 minute,'%H:%i'),curdate(),'23:59','会员卡加倍积分单','P1'"));
			SellToMember("3.5");
			Assert.Equal("2", _pos.Poll("select count(*) from account_integral where card_id='C001'", "2"));
			Assert.Equal("7.00", Value("select max(integral) from account_integral where card_id='C001'"));
			_pos.Enter("", "F8");
			Assert.True(Shown("请刷卡或输入卡号"), "no card input");
			_pos.Enter("C001");
			Assert.True(Shown("卡信息"), "no points shown");
			_pos.Enter("", "Escape");
		}

		[Fact]
		public void ChangeStoredOnTheMembersCardReachesTheHeadOffice()
		{
			SellToMember("5");
			// change 1.50: the 0.50 it suggests goes onto the card, 1.00 back in cash
			Assert.True(Shown("修改存零金额(按Q或两次ESC放弃存零),并确认.(按会员卡键修改存入卡号)"), "no question about the change");
			_pos.Enter("");
			// the sale closes at once: its tenders are in salestender_bak
			Assert.Equal("-0.50", _pos.Poll("select sum_sell from salestender_bak where payment='收银存零'", "-0.50"));
			Assert.Equal("100.50", _pos.Poll("select card_money from vip_cards where card_id='C001'", "100.50"));
			Assert.Equal("0.50", _f.PollHq("select money from account_card where card_id='C001' and resume='收银存零'", "0.50"));
			Assert.Equal("1", _pos.Poll("select statu from account_card where resume='收银存零'", "1"));
		}

		[Fact]
		public void ShiftCloseUploadsAndPrintsItsSlip()
		{
			string receipt = Sell("690001", "5");
			int printed = Printed.Length;
			_pos.Enter("", "ctrl+F1");
			Assert.True(Shown("询问"), "no question before the shift closes");
			_pos.Enter("");
			Assert.Contains("交班", PrintedAfter(printed, "交班"));
			Assert.Equal(3.5, ReportTotal(printed), 2);
			Assert.Equal("3.50", _f.PollHq("select sum(sum_sell) from sell_waste_day where receipt='" + receipt + "' and code='690001'", "3.50"));
			Assert.NotEqual("0", _f.PollHq("select count(*) from sell_waste_day where type='交班'", "1"));
			_pos.LogIn();
		}
	}
}
