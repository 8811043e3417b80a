using g;
using Jalmevik;

/// <summary>
/// The handlers ServiceInvoke and AuthenDevice hand on to, which no file holds. Their work
/// belongs to Puma's commands (issue 8): until it is written each refuses with a warning, so a
/// caller learns the function is missing instead of getting an empty answer.
/// </summary>
internal partial class Action
{
	private static ServerWarningException NotWritten(string name)
	{
		return new ServerWarningException(name + ": 功能尚未实现");
	}

	private void VipInfoTraffic(xdic parm) { throw NotWritten("VipInfoTraffic"); }
	private void PushReceiptInfo() { throw NotWritten("PushReceiptInfo"); }
	private void GetWebOrderInfo() { throw NotWritten("GetWebOrderInfo"); }
	private void PushIntegralInfo() { throw NotWritten("PushIntegralInfo"); }
	private void PushAccountCardInfo() { throw NotWritten("PushAccountCardInfo"); }
	private void UpPosProcess() { throw NotWritten("UpPosProcess"); }
	private void UpdataToCardServer() { throw NotWritten("UpdataToCardServer"); }
	private void WkqProcess() { throw NotWritten("WkqProcess"); }
	private void UpdateOrAddCustomerInfo() { throw NotWritten("UpdateOrAddCustomerInfo"); }
	private void UpdateCustomerInfo() { throw NotWritten("UpdateCustomerInfo"); }
	private void RegisterDeviceInfo() { throw NotWritten("RegisterDeviceInfo"); }
}
