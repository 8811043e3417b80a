/*
 * Maps each RSAPadding ordinal to a case number in PaddingOrdinals: NoPadding 1, PKCS1Padding 2
 * and OAEPWithMGFAndSHA256Padding 3. The static constructor fills the table once, and any other
 * ordinal reads 0.
 */
using System.Runtime.CompilerServices;

using IKVM.Attributes;

using java.lang;

namespace io.soft.algorithm.api.v1
{
	[SourceFile("RSACipher.java")]
	[InnerClass(null, Modifiers.Static | Modifiers.Synthetic)]
	[Modifiers(Modifiers.Super | Modifiers.Synthetic)]
	[EnclosingMethod("io.soft.algorithm.api.v1.RSACipher", null, null)]
	internal sealed class RsaPaddingMap : Object
	{
		[LineNumberTable(33)]
		static RsaPaddingMap()
		{
			// There is one slot per RSAPadding constant. A NoSuchFieldError in any try leaves only
			// that slot at 0, and the rest of the table still fills.
			RsaPaddingMap.PaddingOrdinals = new int[RSAPadding.values().Length];
			try
			{
				RsaPaddingMap.PaddingOrdinals[RSAPadding.NoPadding.ordinal()] = 1;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				RsaPaddingMap.PaddingOrdinals[RSAPadding.PKCS1Padding.ordinal()] = 2;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				RsaPaddingMap.PaddingOrdinals[RSAPadding.OAEPWithMGFAndSHA256Padding.ordinal()] = 3;
			}
			catch (NoSuchFieldError)
			{
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public static void InitializeMap()
		{
		}

		[Modifiers(Modifiers.Static | Modifiers.Final | Modifiers.Synthetic)]
		internal static int[] PaddingOrdinals;
	}
}
