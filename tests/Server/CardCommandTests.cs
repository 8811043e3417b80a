/*
 * Runs the store Puma's card, coupon, member and file commands and checks their effects in the
 * head office's card tables and the store's own database. Reply and Parm wrap the shared Call
 * helper: Parm turns alternating keys and values into the JSON string a command takes as its parm,
 * and Reply parses the command's JSON answer. Card reads one value from the head office's
 * db500001. The tests share one card (C001, book K1), so each balance check is measured against
 * values read within the same test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using g;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// The card commands of the store Puma: they go through the stored-value card provider (储值卡)
	/// to the card tables of the head office (db500001, reached over Veldavio as [CardServerInfo]).
	/// </summary>
	public partial class PumaCommandTests
	{
		/// <summary>
		/// The "as" cast gives null when the answer is not a JSON object.
		/// </summary>
		xdic Reply(string command, params object[] kv) => xjson.to_object(Call(command, kv)) as xdic;

		/// <summary>
		/// kv alternates key, value, key, value.
		/// </summary>
		string Parm(params object[] kv) => xjson.to_string(new xdic(kv));

		/// <summary>
		/// Each call opens and disposes its own head-office connection, so no database switch leaks
		/// into other queries on it.
		/// </summary>
		string Card(string sql)
		{
			using (var hq = _f.Hq.Connection())
			{
				// The card tables live in db500001, not in the connection's default database.
				hq.Database = "db500001";
				return hq.GetString(sql);
			}
		}

		[Fact]
		public void CardBalancePaymentAndItsResult()
		{
			// as the POS asks: no nature (its purses 00 and 01), its card DataWindow's select, whose rows come back as Result
			var card = Reply("GetCardMoney", "parm", Parm("card_id", "C001", "nature", "",
				"sql", "select vip_cards.card_face,sum(vip_bags.card_money) from vip_cards,vip_bags where vip_bags.book_id=vip_cards.book_id and vip_cards.card_id='C001' group by vip_cards.card_face"));
			Assert.Equal("C0001", card.GetString("card_face"));
			decimal money = card.GetDecimal("card_money");
			// Result is the select's row with tab-separated columns and the money at two decimals;
			// for example C0001 with 150 gives "C0001\t150.00".
			Assert.Equal("C0001\t" + money.ToString("0.00"), card.GetString("Result").Trim());

			// what the POS sends: the bill's card tenders settled at the total (key_function.Checkout) or one card paid at once
			// (key_function.CardPayment), neither with the purses; the purses that cover the amount are taken from the card
			string today = DateTime.Now.ToString("yyyyMMddHHmmss");
			var settled = Reply("OnlinePay", "parm", Parm("paytype", "储值卡", "billid", today + "A", "debittype", "储值卡", "payment", "提货卡", "state", -1,
				"card_id", "C001", "card_face", "C0001", "sum_pay", 10, "parm", xjson.to_string(new object[] { new xdic("payment", "储值卡", "card_id", "C001", "card_face", "C0001", "sum_pay", 10) })));
			// This settlement takes 10 from the card as well.
			Assert.Equal(1m, settled.GetDecimal("status"));
			var order = new xdic("PayType", "储值卡", "billid", today + "B", "organ", "0001", "posid", "P01", "receid", "R01", "receipt", "00000002",
				"card_id", "C001", "card_face", "C0001", "returngoods", "1", "sum_pay", "10.00", "resume", "消费", "state", "-1", "nature", "");
			var paid = xjson.to_object(Call("OnlinePay", "parm", xjson.to_string(order))) as xdic;
			Assert.Equal("00", ((xjson.to_object(paid.GetString("proresult")) as object[])[0] as xdic).GetString("nature"));
			// Two debits of 10 have been taken, the settlement and bill B: if card_money read
			// 150.00, purse 00 must now read 130.00.
			Assert.Equal((money - 20).ToString("0.00"), Card("select card_money from vip_bags where book_id='K1' and nature='00'"));
			// The journal keeps the amount positive and the sign in state, so a debit (state -1)
			// reads -10.00.
			Assert.Equal("-10.00", Card("select money*state from vip_card_jns where orderid='" + today + "B'"));
			order["billid"] = today + "C";
			order["sum_pay"] = money;
			// Bill C asks for the whole balance read before the 20 was taken, which the card no
			// longer holds.
			Refused("OnlinePay", "不足完成本次交易", "parm", xjson.to_string(order));

			order["billid"] = today + "B";
			// The query goes back to bill B, the one that was paid, and must list its single
			// card-account entry.
			var result = Reply("GetOnlinePayResult", "parm", xjson.to_string(order));
			Assert.Equal("TRADE_SUCCESS", result.GetString("trade_status"));
			Assert.Single(result["account_card"] as object[]);
			Assert.Equal("TRADE_SUCCESS", Reply("GetOnlineSupplyResult", "parm", xjson.to_string(order)).GetString("trade_status"));
			// An unknown bill id answers ORDER_FAIL rather than an error.
			Assert.Equal("ORDER_FAIL", Reply("GetOnlinePayResult", "parm", Parm("billid", "nope")).GetString("trade_status"));
		}

		[Fact]
		public void RechargeRulesAndRecharge()
		{
			var rules = xjson.to_object(Call("GetSupplyRule", "jsstr", Parm("organ", "0001"))) as object[];
			Assert.Equal("充百送十", (rules[0] as xdic).GetString("name"));
			// An empty organ is refused by name.
			Refused("GetSupplyRule", "门店无效!", "jsstr", Parm("organ", ""));

			// what the POS sends for a recharge (key_function.Checkout): the order and its lines as SupplyInfo; up_supply_verify posts it
			decimal before = decimal.Parse(Card("select card_money from vip_bags where book_id='K1' and nature='00'"));
			var so = new xdic("paytype", "储值卡", "billid", "S" + DateTime.Now.Ticks, "organ", "0001", "posid", "P01", "receid", "R01", "receipt", "00000003",
				"debittype", "储值卡", "payment", "储值卡", "card_id", "C001", "card_face", "C0001", "sum_pay", 100, "state", 1, "resume", "续款",
				"SupplyInfo", new object[] { new xdic("code", "28888888", "card_id", "C001", "card_face", "C0001", "amount", 1, "sum_sell", 100, "sum_price", 100) });
			Assert.Equal("1", Reply("OnlineSupply", "parm", xjson.to_string(so)).GetString("status"));
			// The newest supply_chi row for the card is this recharge; its id links the journal
			// row and the order header.
			string id = Card("select id from supply_chi where card_id='C001' order by nd desc limit 1");
			Assert.Equal((before + 100).ToString("0.00"), Card("select card_money from vip_bags where book_id='K1' and nature='00'"));
			Assert.Equal("100.00", Card("select money from vip_card_jns where billid='" + id + "' and nature='00'"));
			// A non-empty ver_date shows the order was posted, not only stored.
			Assert.NotEqual("", Card("select ver_date from supply_fath where id='" + id + "'"));
		}

		[Fact]
		public void CouponsGivenListedAndPushed()
		{
			var fq = new xdic("selldate", DateTime.Now, "posid", "P01", "receipt", "00000004", "organ", "0001", "card_id", "C001", "ReturnGoods", 1,
				"Result", new object[] { new xdic("send_money", 20, "ttype", "Q1"), new xdic("send_money", 10, "ttype", "Q1") });
			Assert.Equal("OK", Reply("ExecuteFQ", "data", xjson.to_string(fq)).GetString("ReturnCode"));
			// two rows of one receipt: three coupons, each under its own number
			Assert.Equal("3", Card("select count(distinct card_num) from wkq_list where card_id='C001' and card_face='C0001'"));
			fq["selldate"] = DateTime.Now.AddDays(-3);
			// A sale date three days back is refused with 收银日期无效.
			Refused("ExecuteFQ", "收银日期无效!", "data", xjson.to_string(fq));

			var coupons = Reply("GetCouponList", "jsstr", Parm("card_face", "C0001"));
			// The three coupons from ExecuteFQ come back when listing by card face.
			Assert.Equal(3, (coupons["Result"] as object[]).Length);
			Assert.Equal("十元券", ((coupons["Result"] as object[])[0] as xdic).GetString("title"));

			var wkq = new xdic("busdate", DateTime.Now, "card_id", "C001", "card_face", "C0001", "card_num", "W0001", "card_type", "Q1", "nature", "",
				"acceptid", "", "money", 10, "state", 1, "organ", "0001", "posid", "P01", "receipt", "00000005", "kd", "k-w0001");
			// kd is the row's key, so the state check below can find this coupon by its number.
			Assert.Equal("OK", Reply("ServiceInvoke", "Func", "WkqProcess", "parm", Parm("data", new object[] { wkq })).GetString("ReturnCode"));
			Assert.Equal("正常", Card("select state from wkq_list where card_num='W0001'"));
			// Listing by WkqNum narrows the answer to the named coupon.
			var listed = Reply("GetCouponList", "jsstr", Parm("WkqNum", new object[] { "W0001" }))["Result"] as object[];
			Assert.Equal("W0001", (listed.Single() as xdic).GetString("card_num"));

			// PushReceiptInfo answers an empty string; the two pushes below answer "1" and leave a
			// row keyed by their kd.
			Assert.Equal("", Call("ServiceInvoke", "Func", "PushReceiptInfo", "parm", Parm("billid", "B1")));
			Assert.Equal("1", Call("ServiceInvoke", "Func", "PushIntegralInfo", "parm", Parm("data", new object[] {
				new xdic("busdate", DateTime.Now, "book_id", "K1", "card_id", "C001", "card_face", "C0001", "billid", "B1", "resume", "消费", "sum_price", 50, "integral", 5, "state", 1, "kd", "k-i1") })));
			Assert.Equal("5.00", Card("select integral from account_integral where kd='k-i1'"));
			Assert.Equal("1", Call("ServiceInvoke", "Func", "PushAccountCardInfo", "parm", Parm("data", new object[] {
				new xdic("busdate", DateTime.Now, "book_id", "K1", "card_id", "C001", "card_face", "C0001", "billid", "B1", "nature", "00", "acceptid", "", "money", 5, "state", 1, "kd", "k-c1") })));
			Assert.Equal("5.00", Card("select money from account_card where kd='k-c1'"));
		}

		[Fact]
		public void MembersAndTheirTraffic()
		{
			// The member is found by card_face and updated in vip_customers, here the row U1.
			var changed = Reply("ServiceInvoke", "Func", "UpdateCustomerInfo", "parm", Parm("list", new object[] { new xdic("card_face", "C0001", "name", "李四", "mobile", "13900000002", "sex", "女") }));
			Assert.Equal("OK", changed.GetString("ReturnCode"));
			Assert.Equal("李四", Card("select name from vip_customers where id='U1'"));
			// A call that carries no member list is refused.
			Refused("ServiceInvoke", "无会员信息传入!", "Func", "UpdateOrAddCustomerInfo", "parm", Parm("Func", "AddtiveVipCardInfo"));

			// the store's card journal goes up, the head office's cards come down
			Assert.True(_cnn.ExecuteSQLTransaction("insert into account_card(busdate,book_id,card_id,card_face,billid,nature,acceptid,money,state,kd) values(now(),'K1','C001','C0001','B7','00','',3,-1,'k-up')"));
			// as at the first upward sync (no mark of one yet): the older journal goes up too
			Assert.True(_cnn.ExecuteSQLTransaction("delete from ms_updown where type='up';insert into account_card(busdate,book_id,card_id,card_face,billid,nature,acceptid,money,state,kd,moditime) values(now(),'K1','C001','C0001','B6','00','',2,-1,'k-old',now() - interval 2 day)"));
			// With no up mark in ms_updown, the sync sends the store's journal rows however old,
			// so k-old (moditime two days back) reaches the head office along with k-up.
			Call("ServiceInvoke", "Func", "VipInfoTraffic", "parm", Parm("lastdate", ""));
			Assert.Equal("3.00", Card("select money from account_card where kd='k-up'"));
			Assert.Equal("2.00", Card("select money from account_card where kd='k-old'"));
			// The downward half: the head office's card now exists in the store's own vip_cards.
			Assert.Equal("C0001", _cnn.GetString("select card_face from vip_cards where card_id='C001'"));
		}

		[Fact]
		public void FilesForOutsideApps()
		{
			Directory.CreateDirectory(Path.Combine(_f.Store.Dir, "data"));
			File.WriteAllText(Path.Combine(_f.Store.Dir, "data", "0001.sdb"), "sdb");
			using (var web = new WebClient())
			{
				web.Headers["FileName"] = "data/0001.sdb";
				// The FileName header gives the path under the store's folder; the answer body is
				// the file's content.
				Assert.Equal("sdb", web.UploadString("http://127.0.0.1:" + _f.Store.HttpPort + "/Server/Token/Open_GetFile", "{}"));
			}
			// Serving the file leaves no copy of it in temp.
			Assert.Empty(Directory.GetFiles(Path.Combine(_f.Store.Dir, "temp"), "*.sdb"));

			Directory.CreateDirectory(Path.Combine(_f.Store.Dir, "Package", "Label"));
			File.WriteAllText(Path.Combine(_f.Store.Dir, "Package", "Label", "a.txt"), "label");
			// GetPackageFolder zips Package/Label into Label.dll beside the application; the test
			// reads that zip and then deletes it.
			string zip = Path.Combine(NoName.ApplicationPath, "Label.dll");
			Assert.True(_cnn.GetPackageFolder("Label"));
			using (var z = Ionic.Zip.ZipFile.Read(zip)) Assert.Equal("a.txt", z.Entries.First().FileName);
			File.Delete(zip);
			// A folder that does not exist returns false and sets ErrorMessage.
			Assert.False(_cnn.GetPackageFolder("Nothing"));
			Assert.Contains("更新包不存在", _cnn.ErrorMessage);
		}
	}
}
