/*
 * Pays a 5.00 card order through a store-side provider of type 正禾刷卡 whose parm points at the store
 * Puma's HTTP port. It then checks the head office card balance, the order query and the stored
 * order row. It also checks that a query for an unknown bill fails.
 */
using System;
using g;
using Xunit;

namespace Jalmevik.Tests.Server
{
	public partial class PumaCommandTests
	{
		/// <summary>
		/// zhsk (pay type 正禾刷卡): a second store Puma whose provider pays from the cards of this
		/// store's card platform (its PlatformAPI, the head office's card tables behind it).
		/// </summary>
		[Fact]
		public void ZhskPaysThroughAnotherServersPlatform()
		{
			// Seeds a second card, K2/C002, with 50 in its cash bag (nature 00), so the payment
			// below is traced as 50 - 5 = 45.00 without changing the fixture's card C001.
			Assert.True(_f.Hq.Sql("insert into vip_cards(book_id,card_id,card_face,customer_id,card_type,agent_type,organ,card_money,password,state) values('K2','C002','C0002','U1','储值卡','会员卡','0001',50,'1','正常');"
				+ "insert into vip_bags(book_id,nature,nature_name,unit,state,card_money,acceptid) values('K2','00','现金','元','正常',50,'')", "db500001"));
			var row = new xdic("corpid", OnlinePayHost.Corp, "organ", OnlinePayHost.Organ, "type", "正禾刷卡", "AppID", "ZH1", "SecretKey", "zh-key", "parm", "http://127.0.0.1:" + _f.Store.HttpPort);
			using (var zh = new OnlinePayHost("", new xdic(), new[] { row }))
			{
				// The millisecond time stamp makes each run's bill id unlikely to match a
				// vip_orders row left by an earlier run.
				string bill = "ZH" + DateTime.Now.ToString("yyMMddHHmmssfff");
				var order = new xdic("PayType", "正禾刷卡", "Func", "createandpay", "billid", bill, "organ", "0001", "posid", "P01", "receid", "1001", "receipt", "00000009",
					"card_id", "C002", "sum_pay", "5.00", "ReturnGoods", 1, "state", -1, "resume", "消费",
					"parm", new object[] { new xdic("card_id", "C002", "region", "00", "acceptid", "", "sum_pay", 5, "ReturnGoods", 1) });
				xdic paid = zh.Command("OnlinePay", order);
				Assert.Equal("TRADE_SUCCESS:5.00", paid.GetString("trade_status") + ":" + paid.GetString("SaleMoney"));
				Assert.Equal("45.00", Card("select card_money from vip_bags where book_id='K2'"));
				Assert.Equal("TRADE_SUCCESS", zh.Command("GetOnlinePayResult", order).GetString("trade_status"));
				Assert.Equal("1", Card("select status from vip_orders where billid='" + bill + "'"));
				// The same order with a bill id that was never paid makes the query answer
				// ORDER_FAIL.
				order["billid"] = "ZH-unknown";
				Assert.Equal("ORDER_FAIL", zh.Command("GetOnlinePayResult", order).GetString("trade_status"));
			}
		}
	}
}
