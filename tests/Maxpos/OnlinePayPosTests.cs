using System;
using System.Linq;
using System.Threading;
using Jalmevik.Tests.Server;
using Stubs.Gateways;
using Xunit;

namespace Jalmevik.Tests.Maxpos
{
	/// <summary>
	/// A store (MaxposStore) whose Puma is the online-payment store of OnlinePayStore: 微支付 by
	/// 立讯嗨微付 (haipay stand-in), 支付宝 by 付呗支付 (Fubei stand-in); the terminal has the
	/// 微支付 (F7), 支付宝 (F8) and 凭条补打 (Ctrl+F3) keys.
	/// </summary>
	public sealed class OnlinePayPos : IDisposable
	{
		public OnlinePayStore Pay;
		public readonly MaxposStore Store;

		public OnlinePayPos()
		{
			try
			{
				Store = new MaxposStore(seed => (Pay = new OnlinePayStore(seed + @"insert into keymap(id,corpid,posid,code,program,notes,keycode,type,state) values
 ('k07','500001','" + MaxposStore.PosId + @"','07','ue_key_weixin','微支付',118,'付款',0),
 ('k08','500001','" + MaxposStore.PosId + @"','08','ue_key_alipay','支付宝',119,'付款',0),
 ('k09','500001','" + MaxposStore.PosId + @"','09','ue_key_voucher_reprint','凭条补打',131186,'功能',0);")).Host.Puma);
			}
			catch
			{
				Pay?.Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			Store.Dispose();
			Pay.Dispose();
		}
	}

	/// <summary>The POS's own online payments: the key, the scanned code, the wait for the buyer, the tender.</summary>
	public class OnlinePayPosTests : IClassFixture<OnlinePayPos>
	{
		readonly OnlinePayPos _f;

		public OnlinePayPosTests(OnlinePayPos f)
		{
			_f = f;
		}

		/// <summary>
		/// Sells the item and pays it with the key and the scanned code, up to the POS's waiting
		/// dialog (shown while the gateway answers waiting); gives the order the gateway keeps.
		/// </summary>
		static LoopbackGateway.Order PayUntilWaiting(MaxposRun pos, LoopbackGateway gw, string key, string scanned)
		{
			pos.Enter("690001");
			Assert.Equal("3.50", pos.Poll("select sum_sell from salesitems where code='690001'", "3.50"));
			pos.Enter("", key);
			Assert.True(pos.Shows("w_invoice", 30), "no scan dialog");
			pos.Enter(scanned);
			Assert.True(pos.Shows("等待", 60), "no waiting dialog");
			LoopbackGateway.Order order = gw.Orders.Values.Single(o => o.State == LoopbackGateway.OrderState.Waiting);
			Assert.Equal(3.5m, order.Amount);
			return order;
		}

		[Fact]
		public void WeixinAndAlipaySalesWaitUntilTheBuyerPaysAndClose()
		{
			using (var pos = new MaxposRun(_f.Store))
			{
				pos.LogIn();
				foreach (var (key, gw, scanned, payment) in new[] { ("F7", (LoopbackGateway)_f.Pay.Haipay, "134567890123456789", "微支付"), ("F8", _f.Pay.Fubei, "281234567890123456", "支付宝") })
				{
					LoopbackGateway.Order order = PayUntilWaiting(pos, gw, key, scanned);
					Assert.Equal("0", pos.Poll("select count(*) from salestender", "0"));
					gw.MarkPaid(order.Id);
					pos.Enter("");      // the waiting dialog's 确定: the POS asks for the result again
					Assert.Equal("3.50", pos.Poll("select sum_sell from salestender where payment='" + payment + "'", "3.50"));
					pos.Enter("", "F6");
					Assert.Equal("3.50", pos.Poll("select sum_sell from salestender_bak where payment='" + payment + "'", "3.50"));
					Assert.Equal("0", pos.Poll("select count(*) from salestender", "0"));
					// its slip at the sale, and again from 凭条补打 (today's payments, newest first)
					Assert.Equal(1, pos.Slips(payment + "凭条", 1));
					pos.Enter("", "ctrl+F3");
					Assert.True(pos.Shows("项目选择", 30), "no list of the payments");
					Thread.Sleep(300);
					pos.Enter("");
					Assert.Equal(2, pos.Slips(payment + "凭条", 2));
				}
			}
		}

		[Fact]
		public void AnUnpaidSaleIsCancelledAfterThePosWaits()
		{
			using (var pos = new MaxposRun(_f.Store))
			{
				pos.LogIn();
				LoopbackGateway.Order order = PayUntilWaiting(pos, _f.Pay.Haipay, "F7", "134567890123456789");
				pos.Enter("");
				TimedJobs.WaitFor(() => order.State == LoopbackGateway.OrderState.Closed, "the order cancelled after the POS's wait");
				Assert.Equal("0", pos.Poll("select count(*) from salestender", "0"));
			}
		}
	}
}
