/*
 * Runs each payment or cloud client against a gateway served on loopback by a disposable object
 * whose Url the client is pointed at. Each test walks an order or record through its states, using
 * MarkPaid between calls to change what the gateway reports. It then breaks the secret or key to
 * see how each client reports a refused signature: as an exception, an error message field or a
 * code. The last class checks which properties of a card entity are written to JSON.
 */
using System;
using System.Net;
using g;
using g.alipay;
using g.aliyun;
using g.weixin.card.entity;
using Stubs.Gateways;
using Xunit;

namespace Jalmevik.Tests.Web
{
	/// <summary>
	/// 003's payment and cloud clients against their gateway stand-ins on loopback.
	/// </summary>
	public class FubeiTests
	{
		[Fact]
		public void PaysQueriesAndClosesAnOrder()
		{
			using (var gw = new FubeiGateway("app1", "secret1"))
			{
				// The gateway address and credentials are static on szpay, so they stay set for
				// any later code in the process.
				szpay.gateway = gw.Url + "/gateway";
				szpay.init("app1", "secret1");
				xdic order = szpay.create("M001", 1, 12.5m, "water");
				Assert.Equal(12.5m, order.GetDecimal("total_fee"));
				// Before MarkPaid, the gateway reports the new order as still waiting for the
				// payer.
				Assert.Equal("USERPAYING", szpay.query(order.str("order_sn")).str("trade_state"));
				gw.MarkPaid("M001");
				Assert.Equal("SUCCESS", szpay.query(order.str("order_sn")).str("trade_state"));
				// Closing a paid order is refused with an error message instead of a closed state,
				// while an unpaid order created on the next line does close.
				Assert.Contains("订单已支付", szpay.close(order.str("order_sn")).str("errmsg"));
				Assert.Equal("CLOSED", szpay.close(szpay.create("M002", 1, 3m, "tea").str("order_sn")).str("trade_state"));
				// An order the gateway does not know yet is still being scanned.
				Assert.Equal("SCANNING", szpay.query("FB404").str("trade_state"));

				szpay.init("app1", "wrong");
				// With the wrong secret, query throws with the gateway's message and code, whereas
				// close returns the error in errmsg.
				Assert.Contains("签名错误(1010)", Assert.Throws<Exception>(() => szpay.query(order.str("order_sn"))).Message);
				Assert.Contains("签名错误", szpay.close(order.str("order_sn")).str("errmsg"));
			}
		}
	}

	public class AlipayTests
	{
		[Fact]
		public void BarcodePayQueryRefundAndCancel()
		{
			// The app's key pair is made here. The gateway gets only the public half to check
			// requests, and the client checks replies with the gateway's own public key.
			AlipayGateway.CreateKeys(out string appPrivate, out string appPublic);
			using (var gw = new AlipayGateway("2021001", appPublic))
			{
				AlipayApi.gateway = gw.Url + "/gateway.do";
				AlipayApi.private_key = appPrivate;
				AlipayApi.public_key = gw.PublicKey;
				var api = new AlipayApi("2021001");

				var paid = api.pay("280000000001", "T001", "9.90", "water", p => p.Add("store_id", "S1"));
				Assert.Equal("10003", paid["code"]);
				Assert.Equal("WAIT_BUYER_PAY", api.query("T001")["trade_status"]);
				// Refunding 5.00 of an unpaid 9.90 trade is refused with this sub code. After
				// MarkPaid the same refund succeeds, and a second 5.00 is refused again.
				Assert.Equal("ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", api.refund((string)paid["trade_no"], "5.00")["sub_code"]);
				gw.MarkPaid("T001");
				Assert.Equal("TRADE_SUCCESS", api.query("T001")["trade_status"]);
				Assert.Equal("5.00", api.refund((string)paid["trade_no"], "5.00")["refund_fee"]);
				Assert.Equal("ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", api.refund((string)paid["trade_no"], "5.00")["sub_code"]);
				// Cancelling a paid trade refunds it, after which the trade queries as closed by
				// its trade number; cancelling the unpaid T002 closes it instead.
				Assert.Equal("refund", api.cancel("T001")["action"]);
				Assert.Equal("TRADE_CLOSED", api.query(null, (string)paid["trade_no"])["trade_status"]);
				api.pay("280000000002", "T002", "1.00", "tea", p => { });
				Assert.Equal("close", api.cancel("T002")["action"]);

				// A reply signed by another key, or a request the gateway refuses, is code -1.
				AlipayApi.public_key = appPublic;
				// Checking replies with the app's own public key fails, and signing with a fresh
				// private key the gateway does not know fails too; both come back as code -1.
				Assert.Equal("-1", api.query("T001")["code"]);
				AlipayApi.public_key = gw.PublicKey;
				AlipayGateway.CreateKeys(out string otherPrivate, out _);
				AlipayApi.private_key = otherPrivate;
				Assert.Equal("-1", api.query("T001")["code"]);
			}
		}
	}

	public class AliyunTests
	{
		[Fact]
		public void AddsAndListsADnsRecordAndRefusesAWrongSecret()
		{
			using (var gw = new AliyunDnsGateway("key1", "secret1"))
			{
				// The nonce and timestamp are fixed when the client is built and are shared by all
				// three calls below.
				var api = new AliyunApi
				{
					Host = gw.Url, AccessKeyId = "key1", AccessKeySecret = "secret1", Format = ResultType.JSON, Version = "2015-01-09",
					SignatureMethod = "HMAC-SHA1", SignatureVersion = "1.0", SignatureNonce = Guid.NewGuid().ToString(),
					Timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
				};
				var added = api.invoke(new AddDomainRecord("example.com", "www", "127.0.0.2"));
				Assert.Equal(HttpStatusCode.OK, added.StatusCode);
				string id = xjson.to_dic(added.Body).str("RecordId");
				var listed = xjson.to_dic(api.invoke(new DescribeDomainRecords { DomainName = "example.com" }).Body);
				// The first listed record must carry the id the add returned; a first entry that
				// is not an xdic yields null and fails the check.
				Assert.Equal(id, (((xdic)listed["DomainRecords"])["Record"] as object[])[0] is xdic r ? r.str("RecordId") : null);

				// Only the secret changes, so the delete is refused for its signature with status
				// 400.
				api.AccessKeySecret = "wrong";
				var refused = api.invoke(new DeleteDomainRecord { RecordId = id });
				Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
				Assert.Contains("SignatureDoesNotMatch", refused.Body);
			}
		}
	}

	public class WxCardTests
	{
		public class card
		{
			[WxEntity(Required = true, MaxLength = 9)] public string title { get; set; }
			[WxEntity] public wxcodetype code_type { get; set; }
			[WxEntity] public int quantity { get; set; }
			[WxEntity] public string notice { get; set; }
			/// <summary>
			/// memo has no WxEntity mark, so despite its default value it never appears in the
			/// JSON.
			/// </summary>
			public string memo { get; set; } = "not written";
		}

		[Fact]
		public void WritesMarkedPropertiesAndRefusesAMissingRequiredField()
		{
			var c = new card { title = "Coffee", code_type = wxcodetype.CODE_TYPE_QRCODE, quantity = 5 };
			// The null notice is left out, and the enum is written by its name.
			Assert.Equal("{\"title\":\"Coffee\",\"code_type\":\"CODE_TYPE_QRCODE\",\"quantity\":5}", c.json());
			// title is required, so a card without it throws. A ten-character title exceeds
			// MaxLength 9 and throws out of range.
			Assert.Throws<ArgumentNullException>(() => new card().json());
			Assert.Throws<ArgumentOutOfRangeException>(() => new card { title = "0123456789" }.json());
		}
	}
}
