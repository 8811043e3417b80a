/*
 * Maps Algorithm enum ordinals to small case numbers (SM4 to 1, DESede to 2, AES to 3), leaving
 * every other ordinal at 0. The attributes tie this class to Cmac.
 */
namespace io.soft.algorithm.api.v1
{
	[IKVM.Attributes.EnclosingMethod("io.soft.algorithm.api.v1.Cmac", (string)null, (string)null)]
	[IKVM.Attributes.InnerClass((string)null, IKVM.Attributes.Modifiers.Static | IKVM.Attributes.Modifiers.Synthetic)]
	[IKVM.Attributes.SourceFile("Cmac.java")]
	[IKVM.Attributes.Modifiers(IKVM.Attributes.Modifiers.Super | IKVM.Attributes.Modifiers.Synthetic)]
	internal sealed class AlgorithmOrdinalMap {
		/// <summary>
		/// Sized to the count of Algorithm values, so any ordinal is a valid index.
		/// </summary>
		[IKVM.Attributes.Modifiers(IKVM.Attributes.Modifiers.Static | IKVM.Attributes.Modifiers.Final | IKVM.Attributes.Modifiers.Synthetic)]
		internal static int[] OrdinalMap;

		/// <summary>
		/// Empty body, but calling it makes the static constructor run first.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public static void InitializeStatics()
		{
		}

		[IKVM.Attributes.LineNumberTable(22)]
		static AlgorithmOrdinalMap()
		{
			AlgorithmOrdinalMap.OrdinalMap = new int[io.soft.algorithm.api.v1.Algorithm.values().Length];
			// Each constant gets its own try, so a NoSuchFieldError for one leaves that slot 0 and
			// the rest are still filled.
			try
			{
				AlgorithmOrdinalMap.OrdinalMap[io.soft.algorithm.api.v1.Algorithm.SM4.ordinal()] = 1;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap.OrdinalMap[io.soft.algorithm.api.v1.Algorithm.DESede.ordinal()] = 2;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap.OrdinalMap[io.soft.algorithm.api.v1.Algorithm.AES.ordinal()] = 3;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
		}
	}
}
