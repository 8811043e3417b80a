using System;
using System.Threading;
using Jalmevik.Tests.Server;
using Xunit;

namespace Jalmevik.Tests.Maxpos
{
	/// <summary>
	/// A head office whose card server holds the cards (a Tiger: db500001, its vip_cards and
	/// vip_bags) and a store (MaxposStore) whose Puma names it [ServerConfig] and
	/// [CardServerInfo], with the card keys on this terminal: F7 card pay, F8 recharge, F9 card
	/// replacement, F11 card password, F12 reprint of a card slip, Ctrl+F3 凭条补打. C001's vip
	/// type 55 is one the POS pays as 储值卡.
	/// </summary>
	public sealed class MaxposCardStore : IDisposable
	{
		public readonly PumaHost Hq = new PumaHost("[Other]\r\n", "Tiger");
		public readonly MaxposStore Store;

		public MaxposCardStore()
		{
			try
			{
				Hq.StartDatabase(@"set sql_mode='';
insert into unpointx.system_config(corpid,code,message) values('SYSTEM','CORPID','500001');
insert into db500001.system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into puma.system_config(corpid,code,message,status) values('500001','MS','0001',1);
insert into db500001.vip_customers(id,name,mobile,state) values('U1','张三','13900000001','正常'),('U3','王五','13900000003','正常');
insert into db500001.vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,organ,card_money,integral_all,password,state,valitime) values
 ('K1','C001','C0001','U1','储值卡','会员卡','0001',100,0,'1','正常',now()),
 ('K3','C003','C0003','U3','储值卡','会员卡','0001',30,8,'1','正常',now()),
 ('K4','C004','C0004','','储值卡','会员卡','0001',0,0,'','正常',null);
update db500001.vip_cards set vip_type='55' where card_id='C001';
insert into db500001.vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid) values('K1','00','现金','元','正常',100,''),('K3','00','现金','元','正常',30,'');
", "db500001");
				var hq = Hq.Connection();
				Hq.Poll(hq, () => hq.IsCompleted == 1);
				Assert.True(hq.IsCompleted == 1, hq.ErrorMessage);
				string pos = "','500001','" + MaxposStore.PosId + "','";
				Store = new MaxposStore(new PumaHost("[ServerConfig]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\n[CardServerInfo]\r\nServer=127.0.0.1\r\nPort=" + Hq.HttpPort + "\r\nDatabase=db500001\r\n"),
					"insert into keymap(id,corpid,posid,code,program,notes,keycode,type,state) values ('k04" + pos + "04','ue_key_debitcard','储值卡',118,'付款',0),"
					+ "('k05" + pos + "05','ue_key_debitcard_supply','续款',119,'功能',0),('k06" + pos + "06','ue_key_replacecard','换卡',120,'功能',0),"
					+ "('k07" + pos + "07','ue_key_debitcard_password','卡密码',122,'功能',0),('k08" + pos + "08','ue_key_reprint_debit','补打',123,'功能',0),"
					+ "('k09" + pos + "09','ue_key_voucher_reprint','凭条补打',131186,'功能',0);");
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>The card server's answer to sql once it is the one expected, else the last after 30 s.</summary>
		public string Card(string sql, string expected = null) => Hq.Poll("db500001", sql, expected);

		public void Dispose()
		{
			Store?.Dispose();
			Hq.Dispose();
		}
	}

	public class MaxposCardTests : IClassFixture<MaxposCardStore>
	{
		readonly MaxposCardStore _f;

		public MaxposCardTests(MaxposCardStore f)
		{
			_f = f;
		}

		/// <summary>Waits for a window of that title other than the one answered last, then types the answer and Return into it.</summary>
		static void Answer(MaxposRun pos, string title, string text, ref string last)
		{
			string ids = string.Empty;
			for (int i = 0; i < 120 && (ids == string.Empty || ids == last); i++)
			{
				Thread.Sleep(250);
				ids = pos.Xdotool("search --name \"^" + title + "$\"").Trim();
			}
			Assert.True(ids != string.Empty && ids != last, "no new window " + title);
			last = ids;
			Thread.Sleep(300);
			pos.Enter(text);
		}

		/// <summary>Answers the card window with Return (the amount it shows) and waits until it is gone and the main window has the keys again.</summary>
		static void TakeCard(MaxposRun pos)
		{
			Assert.True(pos.Shows("会员卡信息", 30), "the card was not shown");
			Thread.Sleep(300);
			pos.Enter("");
			for (int i = 0; i < 120 && ("\n" + pos.Xdotool("search --name . getwindowname %@")).Contains("\n会员卡信息\n"); i++) Thread.Sleep(250);
			Thread.Sleep(500);
		}

		/// <summary>The card swiped (a magnetic track: ;data?) into the card dialog.</summary>
		static void Swipe(MaxposRun pos, string card)
		{
			Assert.True(pos.Shows("请刷卡或输入卡号", 30), "no card dialog");
			Thread.Sleep(300);
			pos.Enter(";" + card + "?");
		}

		[Fact]
		public void TheCardsBalanceIsReadAndPaysPartOfASale()
		{
			string purse = "select card_money from vip_bags where book_id='K1' and nature='00'";
			decimal before = decimal.Parse(_f.Card(purse));
			// the slip is reprinted from the card server's order
			using (var pos = new MaxposRun(_f.Store, "[CardServerInfo]\r\nServer=127.0.0.1\r\nPort=" + _f.Hq.HttpPort + "\r\nDatabase=db500001\r\n"))
			{
				pos.LogIn();
				pos.Enter("690001");
				Assert.Equal("3.50", pos.Poll("select sum_sell from salesitems where code='690001'", "3.50"));
				pos.Enter("2", "F7");
				Swipe(pos, "C001");
				TakeCard(pos);
				Assert.Equal((before - 2).ToString("0.00"), _f.Card(purse, (before - 2).ToString("0.00")));
				Assert.Equal("-2.00", _f.Card("select money*state from vip_card_jns where card_id='C001' and resume='消费' order by nd desc limit 1", "-2.00"));
				Assert.Equal("2.00", pos.Poll("select sum(sum_sell) from salestender where cardid='C001' and payment='储值卡'", "2.00"));
				Assert.Equal(1, pos.Slips("储值卡", 1));
				pos.Enter("1.5", "F5");
				Assert.Equal("1.50", pos.Poll("select sum_sell from salestender where payment='现金'", "1.50"));
				pos.Enter("", "F6");
				Assert.Equal("9", pos.Poll("select suspend from sales where receid='1001' order by id desc limit 1", "9"));
				// the card slip printed again from the list of today's payments (凭条补打) and of today's card sales
				int printed = 1;
				foreach (string key in new[] { "ctrl+F3", "F12" })
				{
					pos.Enter("", key);
					Assert.True(pos.Shows("项目选择", 30), "no list of the card sales");
					Thread.Sleep(300);
					pos.Enter("");
					printed++;
					Assert.Equal(printed, pos.Slips("储值卡", printed));
				}
			}
		}

		[Fact]
		public void TheCardIsRecharged()
		{
			string purse = "select card_money from vip_bags where book_id='K1' and nature='00'";
			decimal before = decimal.Parse(_f.Card(purse));
			using (var pos = new MaxposRun(_f.Store))
			{
				pos.LogIn();
				pos.Enter("50", "F8");
				Swipe(pos, "C001");
				TakeCard(pos);
				Assert.Equal("50.00", pos.Poll("select sum_sell from salesitems where code='28888888'", "50.00"));
				pos.Enter("", "F6");
				Assert.Equal((before + 50).ToString("0.00"), _f.Card(purse, (before + 50).ToString("0.00")));
				Assert.Equal("50.00", _f.Card("select money from vip_card_jns where card_id='C001' and resume='续款' order by nd desc limit 1", "50.00"));
				Assert.Equal("9", pos.Poll("select suspend from sales where receid='1001' order by id desc limit 1", "9"));
			}
		}

		[Fact]
		public void TheNewCardCarriesTheReplacedCardsBalance()
		{
			using (var pos = new MaxposRun(_f.Store))
			{
				pos.LogIn();
				pos.Enter("", "F9");
				string last = string.Empty;
				foreach (string face in new[] { "C0003", "C0003", "C0004", "C0004" })
					Answer(pos, "w_invoice", face, ref last);
				Assert.True(pos.Shows("打 印", 30), "no voucher before the replacement");
				Thread.Sleep(300);
				pos.Enter("");
				Assert.Equal("30.00", _f.Card("select card_money from vip_cards where card_id='C004'", "30.00"));
				Assert.Equal("30.00", _f.Card("select card_money from vip_bags where book_id='K4' and nature='00'", "30.00"));
				Assert.Equal("U3", _f.Card("select customer_id from vip_cards where card_id='C004'", "U3"));
				Assert.Equal("禁用", _f.Card("select state from vip_cards where card_id='C003'", "禁用"));
				Assert.True(pos.Shows("提示", 30), "no message after the replacement");
			}
		}

		[Fact]
		public void AWrongCardPasswordIsRefused()
		{
			using (var pos = new MaxposRun(_f.Store))
			{
				pos.LogIn();
				pos.Enter("", "F11");
				Swipe(pos, "C001");
				Assert.True(pos.Shows("修改卡密码", 30), "no password dialog");
				Thread.Sleep(300);
				pos.Enter("9", "Tab");
				pos.Enter("5");
				Assert.True(pos.Shows("旧密码校验失败!", 30), "the refusal was not shown");
				Assert.Equal("1", _f.Card("select password from vip_cards where card_id='C001'"));
			}
		}
	}
}
