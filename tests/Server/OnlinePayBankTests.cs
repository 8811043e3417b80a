using System;
using System.IO;
using System.Linq;
using g;
using Org.BouncyCastle.Pkcs;
using Stubs.Gateways;
using Stubs.Platforms;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// The bank providers that sign with SM2/SM3 and seal with SM4 through the SMx DLLs (F9), and
	/// those with a local signing server or a vendor client library (F10), run from Puma's payment
	/// commands against their gateways' stand-ins.
	/// </summary>
	public class OnlinePayBankTests
	{
		/// <summary>
		/// For each (provider label, pay type, gateway): a pay and a query wait for the buyer, the
		/// buyer pays (the test's own call) and the query answers paid; a second order is cancelled
		/// as the POS cancels on timeout (Status 09, the providers' mark of a cancelled order; lzyh refuses to close). Then the banks take
		/// new merchant keys and a pay signed with the old ones fails.
		/// </summary>
		static void PayQueryCancel(OnlinePayHost host, Action changeKeys, params (string label, string payType, LoopbackGateway gw)[] cases)
		{
			string stamp = DateTime.Now.ToString("HHmmssfff");
			Func<string, string, string, xdic> order = (label, payType, bill) =>
			{
				xdic o = OnlinePayHost.PosOrder("微支付", bill, 12.50m);
				o["debittype"] = label;
				o["PayType"] = payType;
				return o;
			};
			for (int i = 0; i < cases.Length; i++)
			{
				var (label, payType, gw) = cases[i];
				string bill = "P" + i.ToString("D2") + stamp, bill2 = "C" + i.ToString("D2") + stamp;
				xdic reply = host.Command("OnlinePay", order(label, payType, bill));
				Assert.True(reply.GetString("trade_status") == "WAIT_BUYER_PAY", label + " pay: " + xjson.to_string(reply));
				Assert.Equal(12.50m, gw.Orders[bill].Amount);
				Assert.Equal("WAIT_BUYER_PAY", host.Command("GetOnlinePayResult", order(label, payType, bill)).GetString("trade_status"));
				gw.MarkPaid(bill);
				reply = host.Command("GetOnlinePayResult", order(label, payType, bill));
				Assert.True(reply.GetString("trade_status") == "TRADE_SUCCESS", label + " query: " + xjson.to_string(reply));
				Assert.Equal("WAIT_BUYER_PAY", host.Command("OnlinePay", order(label, payType, bill2)).GetString("trade_status"));
				reply = host.Command("OnlinePayCancel", order(label, payType, bill2));
				if (label == "泸州银行") Assert.Equal("泸州银行不支持关闭订单!", reply.GetString("error"));
				else Assert.True(reply.GetString("Status") == "09" && gw.Orders[bill2].State == LoopbackGateway.OrderState.Closed, label + " cancel: " + xjson.to_string(reply));
			}
			changeKeys();
			for (int i = 0; i < cases.Length; i++)
			{
				xdic reply = host.Command("OnlinePay", order(cases[i].label, cases[i].payType, "F" + i.ToString("D2") + stamp));
				Assert.True(reply.ContainsKey("error") || new[] { "ORDER_FAIL", "TRADE_CLOSED" }.Contains(reply.GetString("trade_status")), cases[i].label + " bad signature: " + xjson.to_string(reply));
			}
		}

		static string Hex(byte[] b) => xapi.hex(b);

		[Fact]
		public void SmBanks()
		{
			using (var gw = new SmBankGateway())
			{
				var w = gw.Welrarex;
				var rows = new[] {
					new xdic("type", "重庆银行", "PartnerID", "CQ001", "AgentID", "T01", "appid", "APP01", "LogID", "SN01", "SecretKey", "cqyh.key", "private_key", gw.Sm4Key),
					new xdic("type", "商通支付", "PartnerID", "HX001", "appid", "S01", "SecretKey", gw.Sm3Key),
					new xdic("type", "三江汇海", "AgentID", "和信通", "PartnerID", "YK001", "appid", "S02", "SecretKey", gw.Md5Key, "private_key", gw.AesKey),
					new xdic("type", "赣州银行", "PartnerID", "XY001", "SecretKey", "K01", "OpenID", "V01", "appid", "D01", "AgentID", "https://iacs.bankgz.com",
						"PUBLIC_KEY", Hex(gw.Xyd.pub.Take(32).ToArray()), "parm", Hex(gw.Xyd.pub.Skip(32).ToArray()), "PRIVATE_KEY", Hex(gw.Xyd.priv)),
					new xdic("type", "云南农信", "PartnerID", "YN001", "OpenID", "T01", "public_key", "04" + Hex(gw.Evlara.pub), "PRIVATE_KEY", Hex(gw.Evlara.priv),
						"SecretKey", "04" + Hex(gw.EvlaraBank.pub), "parm", "client-cert"),
					new xdic("type", "泸州银行", "PartnerID", "LZ001", "SecretKey", gw.LzyhSecret, "LogID", "T01", "OpenID", "S01", "LogPass", "104.06,30.67", "private_key", Hex(gw.Lzyh.priv)),
				}.Concat(new[] { "", "1", "2", "3", "4" }.SelectMany(n => new[] {
					new xdic("type", "邮储银行" + n, "PartnerID", "YC00" + n, "AppID", "P01", "LogID", "C01", "LogPass", "104.06,30.67", "AgentID", "R01", "OpenID", "00000001",
						"private_key", Hex(gw.Ycyh.priv), "public_key", Hex(gw.Ycyh.pub.Take(32).ToArray()), "parm", Hex(gw.Ycyh.pub.Skip(32).ToArray())),
					new xdic("type", "四川农信SDK" + n, "AppID", "app1", "PartnerID", "SC00" + n, "SecretKey", SmBankGateway.WelrarexSecret, "AgentID", "u1",
						"PUBLIC_KEY", Hex(w.PlatformEnc.pub), "PRIVATE_KEY", Hex(w.AppDec.priv), "parm", Hex(w.PlatformSign.pub), "OpenID", Hex(w.AppSign.priv)) }));
			string gateways = string.Join(";", new[] { "api.cqcbank.com/cqyh", "cashierapi.hexinpass.com/hxt", "fushop.qihaofu.cn/ykt", "iacs.bankgz.com/xyd",
					"nap.psbc.com/ycyh", "ebank.velmeno.com/evlara", "lzshhglpttet.lzccb.cn/lzyh", "open.welrarex.com/scnx" }.Select(h => h.Replace("/", "=" + gw.Url + "/")));
				using (var host = new OnlinePayHost(gateways, new xdic(), rows))
				{
					File.WriteAllBytes(Path.Combine(host.Puma.Dir, "cqyh.key"), PrivateKeyInfoFactory.CreatePrivateKeyInfo(Sm.Private(gw.Cqyh.priv)).GetDerEncoded());
					// 三江汇海 (ykt) refunds a paid order named by refund_sn, under a refund number of its own
					string paidBill = "Y" + DateTime.Now.ToString("HHmmssfff");
					xdic sale = OnlinePayHost.PosOrder("微支付", paidBill, 12.50m);
					sale["debittype"] = "三江汇海";
					sale["PayType"] = "和信通";
					host.Command("OnlinePay", sale);
					gw.MarkPaid(paidBill);
					sale["Func"] = "return";
					sale["refund_sn"] = paidBill;
					sale["order_sn"] = "R" + paidBill;
					host.Command("OnlinePay", sale);
					Assert.Equal(LoopbackGateway.OrderState.Closed, gw.Orders[paidBill].State);
					// a pay without a code the gateway refuses (900892): it has failed, it is not waiting
					sale = OnlinePayHost.PosOrder("微支付", "Z" + paidBill, 12.50m);
					sale["debittype"] = "三江汇海";
					sale["PayType"] = "和信通";
					sale["ScanPayNo"] = "";
					Assert.Equal("TRADE_CLOSED", host.Command("OnlinePay", sale).GetString("trade_status"));
					PayQueryCancel(host, gw.ChangeMerchantKeys, new[] { ("重庆银行", "微支付"), ("和信通", "微支付"), ("三江汇海", "和信通"), ("赣州银行", "微支付"), ("云南农信", "微支付"), ("泸州银行", "微支付") }
						.Concat(new[] { "", "1", "2", "3", "4" }.SelectMany(n => new[] { ("邮储银行" + n, "微支付"), ("四川农信SDK" + n, "微支付") }))
						.Select(c => (c.Item1, c.Item2, (LoopbackGateway)gw)).ToArray());
				}
			}
		}

		[Fact]
		public void LocalSignerAndClientLibrary()
		{
			// jhzf's signing server listens on the port the provider names.
			using (var jhzf = new JhzfGateway("merchant", 8891))
			using (var tzyh = new TzyhGateway())
			using (var host = new OnlinePayHost("mapi.95559.com.cn=" + jhzf.Url + ";ebanktest.tzcb.com=" + tzyh.Url, new xdic(), new[] {
				new xdic("type", "交通银行", "AppID", "MER001", "LogID", "merchant.pfx"),
				new xdic("type", "台州银行", "PartnerID", "TZ001", "SecretKey", tzyh.AppSecret, "LogID", "T01", "OpenID", tzyh.AppKey, "private_key", tzyh.MerchantKey) }))
				PayQueryCancel(host, () => { jhzf.ChangeMerchantKeys(); tzyh.ChangeMerchantKeys(); }, ("交通银行", "微支付", jhzf), ("台州银行", "微支付", tzyh));
		}
	}
}
