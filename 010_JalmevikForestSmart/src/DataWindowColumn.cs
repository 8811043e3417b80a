namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// One item of a bill's information list: the column it shows and its title.
	/// </summary>
	public class DataWindowColumn
	{
		public string ColumnName = string.Empty;
		public string ColTitle = string.Empty;
	}
}
