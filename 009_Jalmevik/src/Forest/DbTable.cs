namespace Jalmevik.Forest
{
	/// <summary>
	/// A table of the local schema: the SQL that checks it and the SQL that creates it.
	/// </summary>
	public class DbTable
	{
		public string name;
		public string CreateSQL;
	}
}
