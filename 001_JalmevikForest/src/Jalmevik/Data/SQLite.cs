namespace Jalmevik.Data
{
	/// <summary>
	/// The local SQLite store under the name the handheld client derives from.
	/// </summary>
	public class SQLite : Jalmevik.Forest.SQLiteDBConnection
	{
	}
}
