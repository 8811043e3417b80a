/*
 * Runs a supplied delegate when the garbage collector finalizes the wrapper object.
 */
namespace g
{
	public class xcleaner
	{
		public delegate void cleaner_delegate();
		
		protected xcleaner(cleaner_delegate d)
		{
			_d = d;
		}
		
		~xcleaner()
		{
			_d.Invoke();
		}
		
		public static xcleaner Create(cleaner_delegate d)
		{
			return new xcleaner(d);
		}

		cleaner_delegate _d;
	}
}
