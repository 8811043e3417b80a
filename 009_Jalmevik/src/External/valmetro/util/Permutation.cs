using System;
using System.Linq;
using g;

namespace Jalmevik.External.valmetro.util
{
	/// <summary>The fields a Chongqing bank request signs (cqyh): an xdic whose text Permutation.Sort gives.</summary>
	public class xdiccqbank : xdic
	{
	}

	public static class Permutation
	{
		/// <summary>The signing text: key=value of the non-empty items in ordinal key order, joined by &amp;.</summary>
		public static string Sort(xdic fields)
		{
			return string.Join("&", fields.Where(kv => fields.GetString(kv.Key).Length > 0)
				.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + fields.GetString(kv.Key)));
		}
	}
}
