namespace Jalmevik.OnlinePay
{
	/// <summary>The VB line break lzyh builds its signing text with.</summary>
	internal static class vsCharAdd
	{
		public const string vbCrLf = "\r\n";
	}
}
