namespace Open.Usual
{
	/// <summary>
	/// Jalmevik.Forest.base_function under the name the exchange tools call it by.
	/// </summary>
	public static class base_function
	{
		public static bool IsDateTime(string s)
		{
			return Jalmevik.Forest.base_function.IsDateTime(s);
		}
	}
}
