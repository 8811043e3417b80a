using System;

namespace g
{
	/// <summary>
	/// The text that xapi.get_title shows for an enum value.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class TitleAttribute : Attribute
	{
		public string Title { get; private set; }

		public TitleAttribute(string title)
		{
			Title = title;
		}
	}
}
