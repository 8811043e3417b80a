using System;
using System.Collections.Generic;

namespace g
{
	/// <summary>
	/// A string-to-string map whose missing keys read as "".
	/// </summary>
	public class xdicstring : Dictionary<string, string>
	{
		public new string this[string key]
		{
			get
			{
				string v;
				return TryGetValue(key, out v) ? v ?? string.Empty : string.Empty;
			}
			set { base[key] = value; }
		}
	}
}
