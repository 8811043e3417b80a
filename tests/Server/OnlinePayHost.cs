using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using g;
using Jalmevik.Forest;
using Stubs.Vendor;

namespace Jalmevik.Tests.Server
{
	/// <summary>
	/// A store Puma (corp 500001, store 0001) whose payment providers come as the program gets
	/// them: rows the vendor's cloud (stand-in) hands out enciphered, which Puma's
	/// ReadSystemMessage timer opens; its system_config names the provider of each pay type and its
	/// xcfg.json's gateways setting points the gateways the providers name at stand-ins.
	/// </summary>
	public sealed class OnlinePayHost : IDisposable
	{
		public const string Corp = "500001", Organ = "0001", Secret = "corp-secret";
		public readonly VendorCloud Cloud = new VendorCloud();
		public readonly PumaHost Puma;

		/// <param name="gateways">The gateways setting: "host=base;..;*=base" (a stand-in's Url as base).</param>
		/// <param name="config">system_config codes and messages: the provider of each pay type (Weixin, Alipay, yzf, ..).</param>
		/// <param name="providers">The provider rows (type = the provider's label, AppID, SecretKey, ..).</param>
		/// <param name="seed">More SQL for the store's database.</param>
		public OnlinePayHost(string gateways, xdic config, IEnumerable<xdic> providers, string seed = "")
		{
			Cloud.Secrets[Corp] = Secret;
			Cloud.AddProviders(Corp, Organ, providers.ToArray());
			Puma = new PumaHost(xcfg: xjson.to_string(new xdic("vendor", new xdic("api", Cloud.Url, "apihost", Cloud.Url, "update", "127.0.0.1:1;"), "gateways", gateways)));
			try
			{
				Puma.StartDatabase("set sql_mode='';\ninsert into system_config(corpid,code,message,status) values('" + Corp + "','MS','" + Organ + "',1),('" + Corp + "','AppSecrect','" + Secret + "',1)"
					+ string.Concat(config.Select(kv => ",('" + Corp + "','" + kv.Key + "','" + kv.Value + "',1)")) + ";\n" + seed);
				var cnn = Puma.Connection();
				TimedJobs.WaitFor(() => cnn.GetString("select count(*) from sys_token where type='SYSTEM'") == "1", "the cloud's provider rows at the store");
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		/// <summary>
		/// A payment command (OnlinePay, GetOnlinePayResult, OnlinePayCancel) on the order, sent as
		/// the POS sends it (HttpConnection); the reply, or {error} when Puma refuses.
		/// </summary>
		public xdic Command(string command, xdic order)
		{
			using (HttpConnection cnn = Puma.Connection())
			{
				string reply = cnn.Invoke(command, new xdic("parm", xjson.to_string(order)));
				return cnn.IsCompleted != 1 ? new xdic("error", cnn.ErrorMessage) : xjson.to_object(reply) as xdic ?? new xdic("reply", reply);
			}
		}

		static int _bills;

		/// <summary>A bill number no other order of the run has: the time and a counter.</summary>
		public static string NewBill() => DateTime.Now.ToString("yyMMddHHmmss") + Interlocked.Increment(ref _bills).ToString("D8");

		/// <summary>The order the POS's 微支付 or 支付宝 key sends (key_function.ThirdPartyPayments): a scanned code and the amount.</summary>
		public static xdic PosOrder(string payType, string billid, decimal amount, string scanned = "134567890123456789")
		{
			string fee = amount.ToString("0.00");
			var order = new xdic("Func", "createandpay", "product_code", "BARCODE_PAY_OFFLINE", "dynamic_id_type", "bar_code", "dynamic_id", scanned,
				"ScanPayNo", scanned, "subject", "", "out_trade_no", billid, "total_fee", fee, "sum_pay", fee, "PayType", payType, "payment", payType,
				"name", "一号店", "AppName", "Maxpos", "organ", Organ, "billid", billid, "posid", "P01", "receid", "1001", "receipt", "00000001",
				"card_id", scanned, "card_face", scanned, "returngoods", "1", "resume", "消费", "state", "-1");
			if (payType == "支付宝") order["Total"] = fee;
			else order["order_sn"] = billid;
			return order;
		}

		public void Dispose()
		{
			Puma?.Dispose();
			Cloud.Dispose();
		}
	}
}
