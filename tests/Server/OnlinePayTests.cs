using g;
using Xunit;

namespace Jalmevik.Tests.Server
{
	/// <summary>The payment providers' rows: handed out enciphered by the vendor's cloud, opened by Puma.</summary>
	public class OnlinePayCredentialTests
	{
		[Fact]
		public void TheCloudsEncipheredProviderRowsLoad()
		{
			var row = new xdic("corpid", OnlinePayHost.Corp, "organ", OnlinePayHost.Organ, "type", "正禾支付", "AppID", "zh-app", "SecretKey", "zh-secret");
			using (var host = new OnlinePayHost("", new xdic(), new[] { row }))
			{
				var loaded = xjson.to_object(host.Puma.Connection().GetServiceProperty("SYS_CONFIG", "正禾支付")) as xdic;
				Assert.Equal("zh-app", loaded.GetString("AppID"));
				Assert.Equal("zh-secret", loaded.GetString("SecretKey"));
			}
		}
	}
}
