using System;
using System.Collections.Generic;
using System.Linq;
using g;
using Stubs.Gateways;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A store Puma whose gateways setting points the haipay hosts (pay.sc.189.cn,
	/// openapi.isenruan.com) at the haipay stand-in and the Fubei hosts at the Fubei stand-in, with
	/// a provider row (as the cloud hands them out) for each class of the two families.
	/// </summary>
	public sealed class OnlinePayStore : IDisposable
	{
		public const string HaipayApp = "hp-app", HaipaySecret = "hp-secret", FubeiApp = "fb-app", FubeiSecret = "fb-secret";
		public readonly HaipayGateway Haipay = new HaipayGateway(HaipayApp, HaipaySecret);
		public readonly FubeiGateway Fubei = new FubeiGateway(FubeiApp, FubeiSecret);
		public readonly OnlinePayHost Host;

		/// <summary>The haipay labels (the class they build), with 立讯嗨付 holding a wrong secret.</summary>
		public static readonly string[] HaipayLabels = { "立讯嗨微付", "立讯嗨支付", "中国电信", "中国电信1", "中国电信2", "中国电信3", "中国电信4", "四川电信", "好码齐", "n_onlinepay_dx", "n_onlinepay_lxhf" };
		/// <summary>The Fubei labels, with 生活圈9 holding a wrong secret.</summary>
		public static readonly string[] FubeiLabels = { "付呗支付", "生活圈", "生活圈(对公)", "生活圈(对私)", "生活圈(微信)", "生活圈(支付宝)", "n_onlinepay_sz" };

		public OnlinePayStore() : this("")
		{
		}

		/// <param name="seed">More SQL for the store's database.</param>
		internal OnlinePayStore(string seed)
		{
			var rows = new List<xdic> { Row("正禾支付", "zh-app", "zh-secret"), Row("立讯嗨付", HaipayApp, "wrong"), Row("生活圈9", FubeiApp, "wrong"), Row("生活圈9门店", "", "") };
			rows.AddRange(HaipayLabels.Select(label => Row(label, HaipayApp, HaipaySecret)));
			// Each Fubei provider has its store's row (<label>门店), whose AgentID is the store_id.
			rows.AddRange(FubeiLabels.SelectMany(label => new[] { Row(label, FubeiApp, FubeiSecret), Row(label + "门店", "", "") }));
			Host = new OnlinePayHost("pay.sc.189.cn=" + Haipay.Url + ";openapi.isenruan.com=" + Haipay.Url + ";shq-api.51fubei.com=" + Fubei.Url + ";shq-fast.51fubei.com=" + Fubei.Url,
				new xdic("Weixin", "立讯嗨微付", "Alipay", "付呗支付"), rows, seed);
		}

		static xdic Row(string type, string appId, string secret) =>
			new xdic("corpid", OnlinePayHost.Corp, "organ", OnlinePayHost.Organ, "type", type, "AppID", appId, "SecretKey", secret, "OpenID", "T01", "AgentID", "S100");

		public void Dispose()
		{
			Host.Dispose();
			Haipay.Dispose();
			Fubei.Dispose();
		}
	}

	/// <summary>
	/// The payment commands as the POS calls them (OnlinePay, GetOnlinePayResult, OnlinePayCancel)
	/// through the providers of the haipay form and the Fubei families.
	/// </summary>
	public class OnlinePayTests : IClassFixture<OnlinePayStore>
	{
		readonly OnlinePayStore _f;

		public OnlinePayTests(OnlinePayStore f)
		{
			_f = f;
		}

		xdic Command(string command, xdic order) => _f.Host.Command(command, order);

		/// <summary>An order of 12.50 by the provider of that label; 支付宝 scans a code of 28, the others of 13.</summary>
		static xdic Order(string label, string payType, string bill = null)
		{
			var order = OnlinePayHost.PosOrder(payType, bill ?? OnlinePayHost.NewBill(), 12.5m, payType == "支付宝" ? "281234567890123456" : "134567890123456789");
			if (label != null) order["debittype"] = label;
			return order;
		}

		/// <summary>
		/// Pay answers waiting, and so does the query until the test pays the order at the gateway;
		/// then the query answers paid with the amount the POS reads (total_amount for 支付宝,
		/// SaleMoney for 微支付). Gives the order.
		/// </summary>
		xdic PaysOnceMarkedPaid(LoopbackGateway gw, string label, string payType)
		{
			xdic order = Order(label, payType);
			Assert.Equal(label + ":WAIT_BUYER_PAY", label + ":" + Command("OnlinePay", order).GetString("trade_status"));
			Assert.Equal(label + ":WAIT_BUYER_PAY", label + ":" + Command("GetOnlinePayResult", order).GetString("trade_status"));
			gw.MarkPaid(order.GetString("billid"));
			xdic paid = Command("GetOnlinePayResult", order);
			Assert.Equal(label + ":TRADE_SUCCESS", label + ":" + paid.GetString("trade_status"));
			Assert.Equal(12.5m, paid.GetDecimal(payType == "支付宝" ? "total_amount" : "SaleMoney"));
			return order;
		}

		/// <summary>An order left unpaid is cancelled as the POS does after its wait: code SUCCESS, closed at the gateway.</summary>
		void CancelsAnUnpaidOrder(LoopbackGateway gw, string label, string payType)
		{
			xdic order = Order(label, payType);
			Assert.Equal("WAIT_BUYER_PAY", Command("OnlinePay", order).GetString("trade_status"));
			Assert.Equal(label + ":SUCCESS", label + ":" + Command("OnlinePayCancel", order).GetString("code"));
			Assert.Equal(LoopbackGateway.OrderState.Closed, gw.Orders[order.GetString("billid")].State);
		}

		/// <summary>A paid order refunded (Func return, the gateway's order number as ScanPayNo).</summary>
		void Refunds(LoopbackGateway gw, string label, xdic order)
		{
			order["Func"] = "return";
			order["ScanPayNo"] = gw.Orders[order.GetString("billid")].TradeNo;
			Assert.Equal(label + ":TRADE_SUCCESS", label + ":" + Command("OnlinePay", order).GetString("trade_status"));
			Assert.Equal(12.5m, gw.Orders[order.GetString("billid")].Refunded);
		}

		/// <summary>A provider whose row holds the wrong secret: the gateway refuses it, the POS gets a failure, no order is kept.</summary>
		void RefusesAWrongSignature(LoopbackGateway gw, string label, string payType)
		{
			xdic order = Order(label, payType);
			xdic refused = Command("OnlinePay", order);
			Assert.Equal("ORDER_FAIL", refused.GetString("trade_status"));
			Assert.False(gw.Orders.ContainsKey(order.GetString("billid")));
		}

		[Fact]
		public void TheCloudsEncipheredProviderRowsLoad()
		{
			var loaded = xjson.to_object(_f.Host.Puma.Connection().GetServiceProperty("SYS_CONFIG", "正禾支付")) as xdic;
			Assert.Equal("zh-app", loaded.GetString("AppID"));
			Assert.Equal("zh-secret", loaded.GetString("SecretKey"));
		}

		[Fact]
		public void HaipayFamilyPaysWaitsUntilPaidAndCancels()
		{
			// the store's 微支付 provider (system_config Weixin: 立讯嗨微付, the lxhwf class)
			PaysOnceMarkedPaid(_f.Haipay, null, "微支付");
			CancelsAnUnpaidOrder(_f.Haipay, null, "微支付");
			RefusesAWrongSignature(_f.Haipay, "立讯嗨付", "微支付");
			Assert.Contains("签名错误", Command("OnlinePay", Order("立讯嗨付", "微支付")).GetString("sub_msg"));

			PaysOnceMarkedPaid(_f.Haipay, "立讯嗨支付", "支付宝");
			CancelsAnUnpaidOrder(_f.Haipay, "立讯嗨支付", "支付宝");
			PaysOnceMarkedPaid(_f.Haipay, "n_onlinepay_lxhf", "微支付");
			CancelsAnUnpaidOrder(_f.Haipay, "n_onlinepay_lxhf", "微支付");
			// the telecom classes (dx and its subclasses) refuse a cancel (好码齐不支持撤单) and refund
			foreach (string label in OnlinePayStore.HaipayLabels.Skip(2).Take(8))
			{
				Refunds(_f.Haipay, label, PaysOnceMarkedPaid(_f.Haipay, label, "支付宝"));
				Assert.Contains("好码齐不支持撤单", Command("OnlinePayCancel", Order(label, "支付宝")).GetString("error"));
			}
		}

		[Fact]
		public void FubeiFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			// the store's 支付宝 provider (system_config Alipay: 付呗支付, the fbpay class)
			Refunds(_f.Fubei, "付呗支付", PaysOnceMarkedPaid(_f.Fubei, null, "支付宝"));
			CancelsAnUnpaidOrder(_f.Fubei, null, "支付宝");
			RefusesAWrongSignature(_f.Fubei, "生活圈9", "支付宝");
			foreach (string label in OnlinePayStore.FubeiLabels.Skip(1))
			{
				Refunds(_f.Fubei, label, PaysOnceMarkedPaid(_f.Fubei, label, "支付宝"));
				CancelsAnUnpaidOrder(_f.Fubei, label, "支付宝");
			}
		}
	}
}
