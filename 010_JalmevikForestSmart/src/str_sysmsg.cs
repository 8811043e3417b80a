namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// The system settings the forms share ([Main]CtrlAccept and ShowCostprice, from the server).
	/// </summary>
	public class str_sysmsg
	{
		public string accept_check = string.Empty;
		public string ShowCostprice = string.Empty;
	}
}
