namespace Jalmevik.OnlinePay
{
	/// <summary>
	/// 成都农商 (cdrcb) payments: the credentials Init fills in. The payment calls over 011's
	/// cdrcb OpenSDK are not written yet, so its jobs answer as the base class does (null).
	/// </summary>
	public class n_onlinepay_cdns : n_onlinepay
	{
		public string appId = string.Empty;
		public string MrchNo = string.Empty;
		public string public_Key = string.Empty;
		public string private_Key = string.Empty;
		public string client_cert = string.Empty;
		public string AddressInfo = string.Empty;
	}
}
