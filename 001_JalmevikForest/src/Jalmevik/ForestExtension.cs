namespace Jalmevik
{
	/// <summary>
	/// The g JSON extensions under namespace Jalmevik, for the files that call them without
	/// importing g: code in a Jalmevik.* namespace finds these before any imported ones, so
	/// files that also import g see no ambiguity.
	/// </summary>
	public static class ForestExtension
	{
		/// <summary>SHA-256 of the UTF-8 text, lower-case hex.</summary>
		public static string sha256(this string text)
		{
			using (var sha = System.Security.Cryptography.SHA256.Create())
				return g.xapi.hex(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty)));
		}

		public static object to_object(this string json)
		{
			return g.xjson.to_object(json);
		}

		public static string to_string(this object obj)
		{
			return g.xjson.to_string(obj);
		}
	}
}
