using System.IO;
using System.Net.Sockets;
using System.Text;
using Jalmevik.Forest;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>A request Puma's listener cannot hand on; the card server's bill numbers and card passwords.</summary>
	public partial class PumaCommandTests
	{
		[Fact]
		public void ABodilessRequestIsAnsweredAndTheNextCommandStillWorks()
		{
			// a POST without a body or Content-Length, as curl -X POST sends it
			using (var client = new TcpClient("127.0.0.1", _f.Store.HttpPort))
			{
				byte[] request = Encoding.ASCII.GetBytes("POST /Server/Token/TestHome HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
				client.GetStream().Write(request, 0, request.Length);
				Assert.StartsWith("HTTP/1.1 411", new StreamReader(client.GetStream()).ReadLine());
			}
			Assert.Equal("OK", Call("TestHome"));
			Assert.Equal("OK", Call("TestHome"));
		}

		[Fact]
		public void BillNumbersComeFromTheCounterAtTheConfiguredLengthSkippingNumbersInUse()
		{
			using (var hq = _f.Hq.Connection())
			{
				hq.Database = "db500001";
				Assert.True(hq.ExecuteSQLTransaction("insert into system_config(corpid,code,status,message,automatism_len,table_name,table_column) values('500001','bill_901',1,'',12,'replacecard_fath','id');"
					+ "insert into replacecard_fath(id,busdate) values('000000000003',now()),('000000000005',now())"));
				string first = hq.GetServerBillid("500001", "bill_901"), second = hq.GetServerBillid("500001", "bill_901");
				Assert.Equal("000000000001", first);
				Assert.Equal("000000000002", second);
				Assert.Equal("000000000004", hq.GetServerBillid("500001", "bill_901"));
				Assert.Equal("QF00000001", hq.GetServerBillid("500001", "bill_902", "QF", 10));
				using (var direct = new SQLDbConnection { ServerIP = "127.0.0.1:" + _f.Hq.DbPort, Logid = "puma", LogPass = "puma", Database = "db500001" })
				{
					direct.Open();	// the values as parameters
					Assert.Equal("000000000006", direct.GetServerBillid("500001", "bill_901"));
				}
			}
		}

		[Fact]
		public void ASwipedCardsPasswordIsCheckedOnTheCardServer()
		{
			// as the POS's card password key sends it: the card as swiped (";track?")
			Refused("ChangePassword", "旧密码校验失败!", "table", "vip_cards", "id", ";C001?", "old", "wrong", "new", "5");
			Refused("ChangePassword", "信息读取失败", "table", "vip_cards", "id", ";C999?", "old", "1", "new", "5");
		}
	}
}
