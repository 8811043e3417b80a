namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Summary description for QueryForm.
	/// </summary>
	public class QueryForm : w_bill_detail
	{
		/// <summary>
		/// The detail form with its inherited behaviour, opened for the query function.
		/// </summary>
		public QueryForm()
		{
		}
	}
}
