using System;
using System.Collections.Generic;
using System.Linq;
using g;
using Stubs.Gateways;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A store Puma with a provider row (as the cloud hands them out) for each class of the
	/// SwiftPass XML, lcsw, epay and signed JSON families, its gateways setting pointing their hosts
	/// at the families' stand-ins (the JSON one takes every other host; qfkj, fbd and bjjl name it
	/// in their parm).
	/// </summary>
	public sealed class OnlinePayFamilyStore : IDisposable
	{
		public readonly SwiftPassGateway SwiftPass = new SwiftPassGateway();
		public readonly LcswGateway Lcsw = new LcswGateway();
		public readonly EpayGateway Epay = new EpayGateway();
		public readonly JsonGateway Json = new JsonGateway();
		public readonly OnlinePayHost Host;

		public OnlinePayFamilyStore()
		{
			SwiftPass.PublicKeys["gdyt-mch"] = SwiftPassGateway.CreateKey(out string gdytKey);
			SwiftPass.PublicKeys["wft-rsa"] = SwiftPassGateway.CreateKey(out string wftKey);
			foreach (string id in new[] { "hwc-mch", "zgyl-mch", "wft-md5", "wx-mch" }) SwiftPass.Keys[id] = id + "-key";
			for (int i = 0; i < 5; i++) Lcsw.Keys["sb-mch" + i] = "sb-key" + i;
			Epay.Keys["kd-mch"] = "kd-key";
			foreach (string id in new[] { "dlb-access", "jd-access", "jdf-store", "fy-mch", "sh-app", "zy-mch", "wlk-isv", "lk-store", "qf-app", "fbd-user", "bj-mid", "gy-user", "zs-user", "dy-client" })
				Json.Keys[id] = id + "-key";
			var rows = new List<xdic> {
				Row("汇旺财", "appid", "hwc-mch", "SecretKey", "hwc-mch-key"),
				Row("广电运通", "AppID", "gdyt-mch", "PRIVATE_KEY", gdytKey),
				Row("中国银联", "AppID", "zgyl-mch", "SecretKey", "zgyl-mch-key"),
				Row("微付通", "AppID", "wft-rsa", "PRIVATE_KEY", wftKey),
				Row("威富通", "AppID", "wft-md5", "SecretKey", "wft-md5-key"),
				Row("微信", "OpenID", "wx-mch", "SecretKey", "wx-mch-key"),
				Row("口袋零钱", "PartnerID", "kd-mch", "SecretKey", "kd-key", "OpenID", "SYS1", "AgentID", "WX", "AppID", "kd-login"),
				Row("n_onlinepay_zgyl21", "PartnerID", "kd-mch", "SecretKey", "kd-key", "OpenID", "SYS1", "AgentID", "WX", "AppID", "kd-login"),
				Row("哆啦宝", "PartnerID", "dlb-access", "SecretKey", "dlb-access-key", "AppID", "C100", "OpenID", "M01", "AgentID", "A100"),
				Row("哆啦宝门店", "AgentID", "S100"),
				Row("京东支付", "PartnerID", "jd-access", "SecretKey", "jd-access-key", "AppID", "C200", "OpenID", "M02", "AgentID", "A200"),
				Row("京东支付门店", "AgentID", "S200"),
				Row("金抖付", "AppID", "jdf-store", "SecretKey", "jdf-store-key", "OpenID", "jdf-mch", "PartnerID", "D01"),
				Row("上海富友", "PartnerID", "fy-mch", "SecretKey", "fy-mch-key", "appid", "fy-ins", "OpenID", "T01"),
				Row("上海杉昊", "appId", "sh-app", "SecretKey", "sh-app-key", "PartnerID", "sh-mch", "OpenID", "T01", "agentid", "CFG1"),
				Row("掌银支付", "PartnerID", "zy-mch", "SecretKey", "zy-mch-key", "appid", "zy-app", "AgentID", "ST1"),
				Row("网联客", "AgentID", "wlk-isv", "SecretKey", "wlk-isv-key", "PartnerID", "wlk-mch", "appid", "wlk-shop", "OpenID", "9093",
					"LogID", "DEV1", "LogPass", "89350001", "parm", "一号店", "lrc", "00000001"),
				Row("联科快付", "PartnerID", "lk-store", "parm", "BAG1"),
				Row("千帆科技", "AppID", "qf-app", "SecretKey", "qf-app-key", "PartnerID", "POS1", "OpenID", "I1", "parm", Json.Url),
				Row("富必达", "openid", "fbd-user", "SecretKey", "fbd-user-key", "PartnerID", "P1", "appid", "S1", "parm", Json.Url),
				Row("北京嘉利", "PartnerID", "bj-mid", "SecretKey", "bj-mid-key", "agentID", "T1", "Parm", Json.Url),
				Row("古彝公司", "LogID", "gy-user", "LogPass", "gy-user-key", "PartnerID", "GY1"),
				Row("中商云", "LogID", "zs-user", "LogPass", "zs-user-key", "PartnerID", "ZS1"),
				Row("n_onlinepay_dy", "appid", "dy-client", "SecretKey", "dy-client-key", "PartnerID", "ACC1", "openid", "POI1") };
			rows.AddRange(new[] { "扫呗支付", "扫呗支付1", "扫呗支付2", "扫呗支付3", "扫呗支付4" }.Select((label, i) =>
				Row(label, "PartnerID", "sb-mch" + i, "SecretKey", "sb-key" + i, "OpenID", "T0" + i, "LogPass", "一号店")));
			Host = new OnlinePayHost(string.Join(";", new[] { "pay.hstypay.com", "api-nxy.grgbanking.com", "qra.95516.com", "pay.swiftpass.cn" }.Select(h => h + "=" + SwiftPass.Url))
				+ ";pay.lcsw.cn=" + Lcsw.Url + ";www.koudailingqian.com=" + Epay.Url + ";*=" + Json.Url, new xdic(), rows);
		}

		static xdic Row(string type, params object[] kv) => new xdic(new object[] { "corpid", OnlinePayHost.Corp, "organ", OnlinePayHost.Organ, "type", type }.Concat(kv).ToArray());

		public void Dispose()
		{
			Host.Dispose();
			foreach (IDisposable gw in new IDisposable[] { SwiftPass, Lcsw, Epay, Json }) gw.Dispose();
		}
	}

	/// <summary>
	/// The payment commands from Puma (OnlinePay, GetOnlinePayResult, OnlinePayCancel) through each
	/// class of a family, against the family's stand-in. Each label's case: what a pay answers while
	/// the buyer has not paid, and letters for what else runs: q the query (waiting, then paid once
	/// the test pays the order at the gateway; without q the pay is sent again), a the amount the
	/// POS reads (SaleMoney, total_amount), c a cancel (code SUCCESS, closed at the gateway), u an
	/// unknown order's query fails, s a pay the gateway refuses (a wrong key there) fails, r a refund
	/// of the paid order (Func return, the gateway's order number as ScanPayNo; with f its reply is
	/// not read, only the gateway's refund), R then a refund query (Func return_query) is answered.
	/// </summary>
	public class OnlinePayFamilyTests : IClassFixture<OnlinePayFamilyStore>
	{
		readonly OnlinePayFamilyStore _f;

		public OnlinePayFamilyTests(OnlinePayFamilyStore f)
		{
			_f = f;
		}

		const string Wait = "WAIT_BUYER_PAY", Fail = "ORDER_FAIL";

		static xdic Order(string label)
		{
			var order = OnlinePayHost.PosOrder("微支付", OnlinePayHost.NewBill(), 12.5m);
			order["debittype"] = label;
			if (label == "n_onlinepay_dy") order["parm"] = "DY" + order.GetString("billid");   // the coupon's code
			return order;
		}

		xdic Command(string command, xdic order) => _f.Host.Command(command, order);

		static bool Failed(xdic reply) => reply.GetString("error") != "" || reply.GetString("trade_status") == Fail || reply.GetString("trade_status") == "TRADE_CLOSED";

		void Runs(string label, LoopbackGateway gw, Dictionary<string, string> keys, string key, string unpaid, string ops)
		{
			xdic order = Order(label);
			string bill = order.GetString("billid");
			Assert.Equal(label + ":" + unpaid, label + ":" + Command("OnlinePay", order).GetString("trade_status"));
			if (ops.Contains('q')) Assert.Equal(label + ":" + (unpaid == "" ? Wait : unpaid), label + ":" + Command("GetOnlinePayResult", order).GetString("trade_status"));
			gw.MarkPaid(bill);
			xdic paid = Command(ops.Contains('q') ? "GetOnlinePayResult" : "OnlinePay", order);
			Assert.Equal(label + ":TRADE_SUCCESS", label + ":" + paid.GetString("trade_status"));
			if (ops.Contains('a')) Assert.Equal(label + ":12.50:12.50", label + ":" + paid.GetDecimal("SaleMoney").ToString("0.00") + ":" + paid.GetDecimal("total_amount").ToString("0.00"));
			if (ops.Contains('r'))
			{
				order["Func"] = "return";
				order["ScanPayNo"] = gw.Orders[bill].TradeNo;
				string refunded = Command("OnlinePay", order).GetString("trade_status");
				if (!ops.Contains('f')) Assert.Equal(label + ":TRADE_SUCCESS", label + ":" + refunded);
				Assert.Equal(12.5m, gw.Orders[bill].Refunded);
				if (ops.Contains('R'))
				{
					order["Func"] = "return_query";
					Assert.False(Failed(Command("GetOnlinePayResult", order)), label + ": a refund query");
				}
			}
			if (ops.Contains('c'))
			{
				order = Order(label);
				Command("OnlinePay", order);
				Assert.Equal(label + ":SUCCESS", label + ":" + Command("OnlinePayCancel", order).GetString("code"));
				Assert.Equal(LoopbackGateway.OrderState.Closed, gw.Orders[order.GetString("billid")].State);
			}
			if (ops.Contains('u')) Assert.True(Failed(Command("GetOnlinePayResult", Order(label))), label + ": an unknown order");
			if (ops.Contains('s'))
			{
				string right = keys[key];
				keys[key] = "wrong";
				try
				{
					order = Order(label);
					Assert.True(Failed(Command("OnlinePay", order)), label + ": a refused signature");
					Assert.False(gw.Orders.ContainsKey(order.GetString("billid")), label + ": kept a refused order");
				}
				finally
				{
					keys[key] = right;
				}
			}
		}

		[Fact]
		public void SwiftPassXmlFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			var gw = _f.SwiftPass;
			Runs("汇旺财", gw, gw.Keys, "hwc-mch", Wait, "qacusrf");
			Runs("广电运通", gw, null, null, Wait, "qacurfR");
			Runs("中国银联", gw, gw.Keys, "zgyl-mch", Wait, "qacsrf");
			Runs("微付通", gw, null, null, Wait, "qacrf");
			Runs("威富通", gw, gw.Keys, "wft-md5", Wait, "qacsrf");
			// weixin writes no query and no cancel: its pay, sent again, answers the paid order
			Runs("微信", gw, gw.Keys, "wx-mch", Wait, "asrf");
			// 0.29 yuan reaches the gateway as 29 fen, not cut to 28 by the double's error
			xdic small = OnlinePayHost.PosOrder("微支付", OnlinePayHost.NewBill(), 0.29m);
			small["debittype"] = "微信";
			Command("OnlinePay", small);
			Assert.Equal(0.29m, gw.Orders[small.GetString("billid")].Amount);
		}

		[Fact]
		public void LcswFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			var gw = _f.Lcsw;
			for (int i = 0; i < 5; i++) Runs(i == 0 ? "扫呗支付" : "扫呗支付" + i, gw, gw.Keys, "sb-mch" + i, Wait, i == 0 ? "qacusr" : "qac");
		}

		[Fact]
		public void EpayFamilyPaysWaitsUntilPaidAndRefunds()
		{
			var gw = _f.Epay;
			// kdlq's cancel posts another gateway's fields, all empty; an unknown order's query answers waiting
			Runs("口袋零钱", gw, gw.Keys, "kd-mch", Wait, "qasr");
			// zgyl21 sends a pay with neither merchant nor payment code: the gateway refuses it
			xdic order = Order("n_onlinepay_zgyl21");
			Assert.Equal(Fail, Command("OnlinePay", order).GetString("trade_status"));
			Assert.False(gw.Orders.ContainsKey(order.GetString("billid")));
		}

		[Fact]
		public void SignedJsonFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			var gw = _f.Json;
			foreach (var c in new[] { ("哆啦宝", "dlb-access", Wait, "qacusrR"), ("京东支付", "jd-access", Wait, "qac"), ("金抖付", "jdf-store", Wait, "qacus"),
				("上海富友", "fy-mch", Wait, "qacusr"), ("上海杉昊", "sh-app", Wait, "qacusr"), ("掌银支付", "zy-mch", Wait, "qacusr"), ("网联客", "wlk-isv", Wait, "qacusr"),
				("联科快付", "lk-store", Wait, "qacur"), ("古彝公司", "gy-user", Wait, "qacusr"), ("n_onlinepay_zsy", "zs-user", Wait, "qac"),
				// card payments with no waiting state (no cancel written): unpaid they fail, the query finds them paid
				("千帆科技", "qf-app", Fail, "qaus"), ("富必达", "fbd-user", Fail, "qau"),
				// bjjl writes no query: its pay, sent again, answers the paid order
				("北京嘉利", "bj-mid", Fail, "acsr"),
				// dy verifies a coupon: the reply is Douyin's own, without a trade state or an amount
				("n_onlinepay_dy", "dy-client", "", "qs") })
				Runs(c.Item1, gw, gw.Keys, c.Item2, c.Item3, c.Item4);
			// shzf charges this payment's amount (cur_pay), not the sale's sum_pay
			xdic part = Order("上海杉昊");
			part["cur_pay"] = "12.50";
			part["sum_pay"] = "20.00";
			Command("OnlinePay", part);
			Assert.Equal(12.5m, gw.Orders[part.GetString("billid")].Amount);
		}
	}
}
