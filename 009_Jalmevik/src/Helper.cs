using g;

namespace Jalmevik
{
	/// <summary>Addresses and checks of the vendor's cloud API (ServerInfo.ApiHost).</summary>
	public static class Helper
	{
		/// <summary>The check value a cloud call carries: the MD5 of the text.</summary>
		public static string hash(string text)
		{
			return xapi.md5(text);
		}

		/// <summary>The cloud API address of action for a WeChat account; extra is more query.</summary>
		public static string createapiurlv3(string wxid, string action, string extra)
		{
			return ServerInfo.ApiHost + "/lion/?Action=" + action + "&wxid=" + wxid + "&hash=" + hash(wxid)
				+ (string.IsNullOrEmpty(extra) ? string.Empty : "&" + extra);
		}

		public static string createapiurlv3ex(string wxid, string action, string extra = null)
		{
			return createapiurlv3(wxid, action, extra);
		}
	}
}
