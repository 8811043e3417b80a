namespace Jalmevik.Forest
{
	/// <summary>
	/// The 成都凌凯 SMS provider that SMSInterface.GetInterFace selects. Its API is not in the
	/// code, so it keeps the base's SendSMS, which sends nothing and answers false.
	/// </summary>
	public class SMSInterface_LKData : SMSInterface
	{
	}
}
