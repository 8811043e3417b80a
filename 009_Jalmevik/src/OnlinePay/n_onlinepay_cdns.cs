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

	// 成都农商1-4: the numbered channels, each cdns with a row of its own (as ycyh1-4 are).
	public class n_onlinepay_cdns1 : n_onlinepay_cdns { }
	public class n_onlinepay_cdns2 : n_onlinepay_cdns { }
	public class n_onlinepay_cdns3 : n_onlinepay_cdns { }
	public class n_onlinepay_cdns4 : n_onlinepay_cdns { }
}
