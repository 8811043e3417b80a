using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using g;
using Stubs.Gateways;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A store Puma whose gateways setting points the hosts of the MD5 form/GET providers at the
	/// Md5FormGateway and those of the bank providers at the BankGateway (one path per dialect), with
	/// a provider row for each class: the store's private key (a PFX in Puma's folder where the class
	/// reads one), the gateways knowing its public key and the secrets.
	/// </summary>
	public sealed class Md5BankPayStore : IDisposable
	{
		public readonly Md5FormGateway Md5 = new Md5FormGateway();
		public readonly BankGateway Bank = new BankGateway();
		public readonly OnlinePayHost Host;

		static readonly string[] Md5Hosts = { "api.liantuofu.com=ltfu", "api.zhangyoo.cn=zyoo", "papi.020leader.com=ylzf", "webpaywg.bestpay.com.cn=yzf",
			"www.uutianfu.com=yyb", "203.0.113.10=yybjh", "payapi2.payment.example=zg", "api.jxnxs.com=xh", "api.sx.tlinx.com=xh", "api.ystpay.cn=yst",
			"stg1-qr.wpgjcs.com=scys", "gateway.lamic.cn=lamic", "vsp.allinpay.com=tlzf" };
		static readonly string[] BankHosts = { "pay.abchina.com=abc", "www.yadapayment.com=bjyd", "ibsbjstar.ccb.com.cn=ccb", "open.cqrcb.com=cqns",
			"payment-gateway.example=gznx", "open.hnnx.com=hnnx", "gw.open.icbc.com.cn=icbc", "open.bankcomm.com=jhxyd", "open.welrarex.com=sxe", "payapi.498.net=sxyz",
			"qrcode.ysepay.com=yszf", "search.ysepay.com=yszf", "openapi.ysepay.com=yszf", "api-mop.chinaums.com=ylsw", "test2.zgbank.com.cn=zgyh" };

		public Md5BankPayStore()
		{
			DialectGateway.CreateKeys(out string key, out string pub);
			foreach (string d in "lamic tlzf.rsa".Split()) Md5.Keys[d] = pub;
			foreach (string d in "abc bjyd bmp cqns gznx hnnx icbc jhxyd sxe yszf".Split()) Bank.Keys[d] = pub;
			foreach (var kv in new xdic("ltfu", "lt-secret", "zyoo", "zy-secret", "ylzf", "yl-secret", "yzf", "yz-secret", "yyb", "yyb-secret", "yybjh", "jh-secret",
				"zg", "zg-secret", "xh", "xh-open-key-0016", "yst", "yst-secret-00016", "yst.pass", "yst-pass", "scys", "ORG01", "tlzf", "tl-secret"))
				Md5.Keys[kv.Key] = (string)kv.Value;
			foreach (var kv in new xdic("ccb", "ccb-md5-key", "ccb.des", Bank.PublicKey, "ylsw", "ylsw-secret", "sxyz", "sx-pass", "sxyz.mcht", "SX001", "zgyh", "ZG001"))
				Bank.Keys[kv.Key] = (string)kv.Value;

			var rows = new List<xdic>
			{
				Row("联拓富", "AppID", "lt-app", "PartnerID", "LT001", "SecretKey", "lt-secret"),
				Row("n_onlinepay_ltfu1", "AppID", "lt-app", "PartnerID", "LT001", "SecretKey", "lt-secret"),
				Row("掌优支付", "AppID", "zy-client", "PartnerID", "ZY001", "SecretKey", "zy-secret"),
				Row("移领支付", "AgentID", "YL001", "SecretKey", "yl-secret"),
				Row("电信翼支付", "PartnerID", "YZ001", "AppID", "YZ001-1", "SecretKey", "yz-secret", "LogPass", "yz-pass"),
				Row("优友宝", "AppID", "yyb-app", "PartnerID", "YYB01", "SecretKey", "yyb-secret"),
				Row("优友宝聚合支付", "PartnerID", "JH001", "SecretKey", "jh-secret"),
				Row("正禾支付", "AppID", "ZG-CORP", "SecretKey", "zg-secret"),
				Row("n_onlinepay_xh", "AppID", "xh-open", "SecretKey", "xh-open-key-0016", "parm", Md5.Url + "/xh"),
				Row("江西农信", "AppID", "xh-open", "SecretKey", "xh-open-key-0016"),
				Row("陕西信合", "AppID", "xh-open", "SecretKey", "xh-open-key-0016"),
				Row("赢商通", "PartnerID", "YST01", "SecretKey", "yst-secret-00016", "LogPass", "yst-pass"),
				Row("四川易生", "PartnerID", "YS001", "AppID", "YS-MER", "OpenID", "T01", "AgentID", "ORG01", "parm", "ys-parm"),
				Row("莱米支付", "PRIVATE_KEY", key, "LogID", "LM001"),
				Row("农行金网", "PartnerID", "ABC01", "PRIVATE_KEY", key, "LogID", "abc.pfx", "OpenID", "T01", "LogPass", "abc-pass"),
				Row("北京亚大", "AppID", "BJ-BUS", "PartnerID", "BJ001", "AgentID", "T01", "PRIVATE_KEY", key),
				Row("农行BMP", "PartnerID", "BMP01", "AppID", "E01", "OpenID", "T01", "PRIVATE_KEY", key, "parm", Bank.Url + "/bmp/abcpay/gateway"),
				Row("重庆农商", "AppID", "CQ-APP", "PartnerID", "CQ001", "PRIVATE_KEY", key, "AgentID", "FEE01"),
				Row("贵州农信", "PartnerID", "GZ001", "OpenID", "GZ001-1", "AppID", "GZ-APP", "PRIVATE_KEY", key),
				Row("河南农信", "AgentID", "HN-APP", "OpenID", "BR01", "AppID", "HN001", "PartnerID", "HN001-1", "LogID", "hnnx.pfx", "LogPass", "hnnx-pass"),
				Row("交行新一代", "PartnerID", "JT001", "AppID", "JT-APP", "PRIVATE_KEY", key),
				Row("蜀信E", "AppID", "SXE01", "SecretKey", "sxe-secret", "PartnerID", "SXE-CLIENT", "LogID", "sxe.pfx", "LogPass", "sxe-pass"),
				Row("陕西邮政", "PartnerID", "SX001", "LogID", "sx-user", "LogPass", "sx-pass"),
				Row("银盛支付", "AppID", "YS-PARTNER", "PartnerID", "YS-SELLER", "AgentID", "B01", "LogID", "yszf.pfx", "LogPass", "yszf-pass"),
				Row("银联商务", "AppID", "ylsw-app", "SecretKey", "ylsw-secret", "PartnerID", "YLSW01", "LogID", "T01"),
				Row("自贡银行", "PartnerID", "ZG001"),
			};
			rows.AddRange(new[] { "通联支付", "通联支付1", "通联支付2", "通联支付3" }.Select(t => Row(t, "AppID", "tl-app", "PartnerID", "TL001", "SecretKey", "tl-secret")));
			rows.Add(Row("通联支付4", "AppID", "tl-app", "PartnerID", "TL001", "PRIVATE_KEY", key));
			rows.AddRange(new[] { "建行支付", "建行支付1", "建行支付2", "建行支付3", "建行支付4" }.Select(t => Row(t, "PartnerID", "CCB01", "AppID", "BR001", "AgentID", "POS01", "PUBLIC_KEY", Bank.PublicKey, "SecretKey", "ccb-md5-key")));
			rows.AddRange(new[] { "工行支付", "工行支付V2", "工行支付3", "工行支付4" }.Select(t => Row(t, "AppID", "ICBC-APP", "PartnerID", "ICBC01", "PRIVATE_KEY", key, "SecretKey", t == "工行支付4" ? "mybank" : "")));

			string gateways = string.Join(";", Md5Hosts.Select(h => h.Replace("=", "=" + Md5.Url + "/")).Concat(BankHosts.Select(h => h.Replace("=", "=" + Bank.Url + "/"))));
			Host = new OnlinePayHost(gateways, new xdic(), rows);
			// The certificates the classes read from Puma's folder: 农行金网 and 银盛 under Certificate, 蜀信e under certificate, 河南农信 beside Puma.
			foreach (string file in new[] { "Certificate/abc.pfx:abc-pass", "Certificate/yszf.pfx:yszf-pass", "certificate/sxe.pfx:sxe-pass", "hnnx.pfx:hnnx-pass" })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Host.Puma.Dir, file.Split(':')[0])));
				File.WriteAllBytes(Path.Combine(Host.Puma.Dir, file.Split(':')[0]), DialectGateway.Pfx(key, pub, file.Split(':')[1]));
			}
		}

		static xdic Row(string type, params object[] kv)
		{
			var row = new xdic(kv);
			row["corpid"] = OnlinePayHost.Corp;
			row["organ"] = OnlinePayHost.Organ;
			row["type"] = type;
			return row;
		}

		public void Dispose()
		{
			Host.Dispose();
			Md5.Dispose();
			Bank.Dispose();
		}
	}

	/// <summary>
	/// Puma's payment commands through each class of the MD5 form/GET and the bank (RSA/HMAC)
	/// families: pay by a scanned code, query (waiting, then paid once the test pays the order at the
	/// gateway, with the amount the POS reads), refund, cancel of another order, and a pay the
	/// gateway refuses because the store's key is not the one it holds.
	/// </summary>
	public class OnlinePayMd5BankTests : IClassFixture<Md5BankPayStore>
	{
		readonly Md5BankPayStore _f;

		public OnlinePayMd5BankTests(Md5BankPayStore f)
		{
			_f = f;
		}

		/// <summary>
		/// Label, pay type, and what the class does: cancel C (done: TRADE_SUCCESS), X (the order comes back
		/// closed, TRADE_CLOSED), E (refused, the order stays open); refund R (refunds), F (refused: the
		/// request names no original order or amount), - (none written); w: reads a refused request as
		/// still waiting; g: its refund is Func returngoods; i: its refund names the order by the store's number.
		/// </summary>
		static readonly string[][] Md5Classes =
		{
			new[] { "联拓富", "微支付", "CR" }, new[] { "n_onlinepay_ltfu1", "支付宝", "CR" }, new[] { "掌优支付", "支付宝", "CR" },
			new[] { "移领支付", "微支付", "C-" }, new[] { "移领支付", "电子钱包", "C-" }, new[] { "电信翼支付", "翼支付", "CRgw" },
			new[] { "优友宝", "邮政支付", "C-w" }, new[] { "优友宝聚合支付", "支付宝", "C-" }, new[] { "正禾支付", "微支付", "CRi" },
			new[] { "n_onlinepay_xh", "微支付", "CR" }, new[] { "江西农信", "支付宝", "CR" }, new[] { "陕西信合", "微支付", "CR" },
			new[] { "赢商通", "微支付", "CR" }, new[] { "赢商通", "支付宝", "CR" }, new[] { "四川易生", "支付宝", "C-" }, new[] { "莱米支付", "微支付", "C-" },
			new[] { "通联支付", "微支付", "CR" }, new[] { "通联支付", "支付宝", "CR" }, new[] { "通联支付1", "支付宝", "CR" },
			new[] { "通联支付2", "微支付", "CR" }, new[] { "通联支付3", "微支付", "CR" }, new[] { "通联支付4", "支付宝", "CR" },
		};

		static readonly string[][] BankClasses =
		{
			new[] { "农行金网", "微支付", "E-" }, new[] { "北京亚大", "支付宝", "CR" }, new[] { "农行BMP", "支付宝", "CR" },
			new[] { "建行支付", "微支付", "C-" }, new[] { "建行支付1", "支付宝", "C-" }, new[] { "建行支付2", "微支付", "C-" },
			new[] { "建行支付3", "微支付", "C-" }, new[] { "建行支付4", "支付宝", "C-" }, new[] { "重庆农商", "支付宝", "ER" },
			new[] { "贵州农信", "微支付", "ER" }, new[] { "河南农信", "微支付", "ERi" }, new[] { "工行支付", "支付宝", "XF" },
			new[] { "工行支付V2", "微支付", "XF" }, new[] { "工行支付3", "微支付", "XF" }, new[] { "工行支付4", "支付宝", "XF" },
			new[] { "交行新一代", "微支付", "X-" }, new[] { "蜀信E", "微支付", "CF" }, new[] { "陕西邮政", "支付宝", "CR" },
			new[] { "银盛支付", "微支付", "XR" }, new[] { "银联商务", "支付宝", "CR" }, new[] { "自贡银行", "微支付", "ER" },
		};

		[Fact]
		public void Md5FormFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			foreach (string[] c in Md5Classes) Runs(_f.Md5, c[0], c[1], c[2]);
		}

		[Fact]
		public void BankFamilyPaysWaitsUntilPaidCancelsAndRefunds()
		{
			foreach (string[] c in BankClasses) Runs(_f.Bank, c[0], c[1], c[2]);
		}

		/// <summary>建行: a query of an order still waiting three minutes after its busdate ends it as failed.</summary>
		[Fact]
		public void BankQueryOfAnOrderStillWaitingAfterThreeMinutesFails()
		{
			xdic order = Order("建行支付", "微支付");
			Assert.Equal("WAIT_BUYER_PAY", Command("OnlinePay", order).GetString("trade_status"));
			order["busdate"] = DateTime.Now.AddMinutes(-4).ToString("yyyy-MM-dd HH:mm:ss");
			Assert.Equal("ORDER_FAIL", Command("GetOnlinePayResult", order).GetString("trade_status"));
		}

		xdic Command(string command, xdic order) => _f.Host.Command(command, order);

		/// <summary>The POS's order of 12.50 by the provider of label; 支付宝 scans a code of 28, the others of 13.</summary>
		static xdic Order(string label, string payType)
		{
			string bill = OnlinePayHost.NewBill();
			xdic order = OnlinePayHost.PosOrder(payType, bill, 12.5m, payType == "支付宝" ? "281234567890123456" : "134567890123456789");
			order["debittype"] = label;
			return order;
		}

		static LoopbackGateway.Order Sent(DialectGateway gw, xdic order) => gw.Orders.Values.SingleOrDefault(o => o.Id.Contains(order.GetString("billid")));

		/// <summary>The reply's trade_status, or Puma's refusal, after the label.</summary>
		static string Status(string label, xdic reply) => label + ":" + reply.GetString("trade_status") + reply.GetString("error");

		void Runs(DialectGateway gw, string label, string payType, string does)
		{
			label += "/" + payType;
			xdic order = Order(label.Split('/')[0], payType);
			Assert.Equal(label + ":WAIT_BUYER_PAY", Status(label, Command("OnlinePay", order)));
			LoopbackGateway.Order sent = Sent(gw, order);
			Assert.True(sent.Amount == 12.5m, label + ": the gateway was asked for " + sent.Amount);
			Assert.Equal(label + ":WAIT_BUYER_PAY", Status(label, Command("GetOnlinePayResult", order)));
			gw.MarkPaid(sent.Id);
			xdic paid = Command("GetOnlinePayResult", order);
			Assert.Equal(label + ":TRADE_SUCCESS", Status(label, paid));
			Assert.True(paid.GetDecimal(payType == "支付宝" ? "total_amount" : "SaleMoney") == 12.5m, label + ":" + xjson.to_string(paid));

			if (does[1] != '-')
			{
				order["Func"] = does.Contains('g') ? "returngoods" : "return";
				// The gateway's number of the paid order in place of the scanned code (tlzfb reads it from dynamic_id).
				order["ScanPayNo"] = order["dynamic_id"] = does.Contains('i') ? sent.Id : sent.TradeNo;
				xdic refund = Command("OnlinePay", order);
				Assert.True(sent.Refunded == (does[1] == 'R' ? 12.5m : 0) && (does[1] == 'R') == (refund.GetString("trade_status") == "TRADE_SUCCESS"), label + ":" + xjson.to_string(refund));
			}

			xdic other = Order(label.Split('/')[0], payType);
			Assert.Equal(label + ":WAIT_BUYER_PAY", Status(label, Command("OnlinePay", other)));
			xdic cancel = Command("OnlinePayCancel", other);
			Assert.Equal(label + ":" + (does[0] == 'E' ? LoopbackGateway.OrderState.Waiting : LoopbackGateway.OrderState.Closed), label + ":" + Sent(gw, other).State);
			Assert.True(cancel.GetString("trade_status") == (does[0] == 'C' ? "TRADE_SUCCESS" : does[0] == 'X' ? "TRADE_CLOSED" : cancel.GetString("trade_status"))
				&& (does[0] != 'E' || cancel.GetString("Status") != "09" && cancel.GetString("trade_status") != "TRADE_SUCCESS"), label + ":" + xjson.to_string(cancel));

			// The gateway holds other keys for the store: the pay is refused and no order is kept.
			KeyValuePair<string, string>[] keys = gw.Keys.ToArray();
			foreach (var kv in keys) gw.Keys[kv.Key] = new string(kv.Value.Reverse().ToArray());
			try
			{
				xdic refused = Order(label.Split('/')[0], payType), reply = Command("OnlinePay", refused);
				Assert.Null(Sent(gw, refused));
				bool failed = reply.GetString("error") != "" || reply.GetString("trade_status") == "ORDER_FAIL" || reply.GetString("trade_status") == "TRADE_CLOSED";
				Assert.True(does.Contains('w') ? reply.GetString("trade_status") == "WAIT_BUYER_PAY" : failed, label + ":" + xjson.to_string(reply));
			}
			finally
			{
				foreach (var kv in keys) gw.Keys[kv.Key] = kv.Value;
			}
		}
	}
}
