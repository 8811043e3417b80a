/*
 * Runs each platform SDK end to end against an in-process platform stub served by LoopbackHttp.
 * The stub holds the key material and answers with the dictionary its lambda builds from the
 * request, and the test checks that the SDK decodes that answer. The first test hands the stub's
 * keys to the SDK directly. The second sets the static Config fields instead, which changes
 * process-wide state.
 */
using com.welrarex.opensdk;
using g;
using Jalmevik.open.cdrcb;
using Stubs.Platforms;
using Xunit;
using Hex = Org.BouncyCastle.Utilities.Encoders.Hex;

namespace Jalmevik.Tests.Crypto
{
	/// <summary>The two open-platform SDKs against loopback stand-ins of their platforms.</summary>
	public class PlatformTests
	{
		[Fact]
		public void WelrarexSdkCallIsSignedEncryptedAndAnswered()
		{
			string secret = "0123456789abcdef0123456789abcdef0123";
			// The lambda echoes txAmt back as paid, so the asserts below prove the amount survived
			// the encrypted request and the response.
			var platform = new WelrarexPlatform(secret, body => new xdic("respCode", "00", "paid", body.GetString("txAmt")));
			using (var http = new LoopbackHttp(platform.Handle))
			{
				// The SDK gets the platform's public halves and the app's private halves of the
				// encryption and signing pairs, all as hex.
				var sdk = WelrarexSdk.getInstance("app1", secret, Hex.ToHexString(platform.PlatformEnc.pub), Hex.ToHexString(platform.AppDec.priv),
					Hex.ToHexString(platform.PlatformSign.pub), Hex.ToHexString(platform.AppSign.priv));
				sdk.setDomainName(http.Url);
				var hm = new java.util.HashMap();
				hm.put("txAmt", "12.50");
				var response = sdk.call("/qrcodepay/OPC321560202000100000000", new WelrarexRequest(hm), "1.0.0");
				Assert.Equal("0000000000", response.getErrorCode());
				Assert.Equal("12.50", response.getBody().get("paid"));
				// The response's ToString is JSON whose body holds the stub's reply, so respCode
				// is read from there.
				var whole = (xdic)xjson.to_object(response.ToString());
				Assert.Equal("00", ((xdic)whole["body"]).GetString("respCode"));
			}
		}

		[Fact]
		public void CdrcbSendApprovesTheDeviceAndOpensTheAnswer()
		{
			var platform = new CdrcbPlatform((path, body) => new xdic("path", path, "amt", body.GetString("amt")));
			using (var http = new LoopbackHttp(platform.Handle))
			{
				// These are static fields, so they stay set for anything else in the process.
				Config.PUBLIC_URL = http.Url;
				Config.PUBLIC_KEY = platform.PublicKey;
				// The stub echoes the path it was called on, and "pay" and "A001" come back joined
				// as /pay/A001.
				var answer = (xdic)xjson.to_object(OpenSDK.send("pay", "A001", new xdic("amt", "3.00")));
				Assert.Equal("/pay/A001", answer.GetString("path"));
				Assert.Equal("3.00", answer.GetString("amt"));
			}
		}
	}
}
