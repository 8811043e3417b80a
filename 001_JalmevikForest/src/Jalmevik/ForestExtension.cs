namespace Jalmevik
{
	/// <summary>
	/// The g JSON extensions under namespace Jalmevik, for the files that call them without
	/// importing g: code in a Jalmevik.* namespace finds these before any imported ones, so
	/// files that also import g see no ambiguity.
	/// </summary>
	public static class ForestExtension
	{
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
