/*
 * Turns typed arithmetic into a number by having DataTable.Compute evaluate it.
 */
using System;
using System.Data;
using System.Globalization;

namespace Jalmevik.Forest.Smart
{
	/// <summary>
	/// Arithmetic typed as a quantity ("3*6").
	/// </summary>
	public static class Expression
	{
		public static double ComputeExpression(string expression)
		{
			// The filter is empty, so "3*6" evaluates to 18 and is then converted with the
			// invariant culture.
			return Convert.ToDouble(new DataTable().Compute(expression, string.Empty), CultureInfo.InvariantCulture);
		}
	}
}
