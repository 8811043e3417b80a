/*
 * Maps each Algorithm constant's ordinal to a case number from 1 to 7: SM3 1, MD5 2, SHA1 3,
 * SHA224 4, SHA256 5, SHA384 6 and SHA512 7. Code can then switch on
 * AlgorithmOrdinals[algorithm.ordinal()]. The static constructor fills the table once, before the
 * first use of any static member, so calling the empty InitializeMap is enough to build it. Slots
 * for any other constants stay 0.
 */
using System.Runtime.CompilerServices;

using IKVM.Attributes;

using java.lang;

namespace io.soft.algorithm.api.v1
{
	[SourceFile("MessageDigest.java")]
	[InnerClass(null, Modifiers.Static | Modifiers.Synthetic)]
	[Modifiers(Modifiers.Super | Modifiers.Synthetic)]
	[EnclosingMethod("io.soft.algorithm.api.v1.MessageDigest", null, null)]
	internal sealed class MessageDigestAlgorithmMap : Object
	{
		[LineNumberTable(15)]
		static MessageDigestAlgorithmMap()
		{
			// The array has one slot per constant, so every ordinal is a valid index. Each
			// assignment has its own try, so a NoSuchFieldError leaves only that one slot at 0.
			MessageDigestAlgorithmMap.AlgorithmOrdinals = new int[Algorithm.values().Length];
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SM3.ordinal()] = 1;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.MD5.ordinal()] = 2;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SHA1.ordinal()] = 3;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SHA224.ordinal()] = 4;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SHA256.ordinal()] = 5;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SHA384.ordinal()] = 6;
			}
			catch (NoSuchFieldError)
			{
			}
			try
			{
				MessageDigestAlgorithmMap.AlgorithmOrdinals[Algorithm.SHA512.ordinal()] = 7;
			}
			catch (NoSuchFieldError)
			{
			}
		}

		[Modifiers(Modifiers.Static | Modifiers.Final | Modifiers.Synthetic)]
		internal static int[] AlgorithmOrdinals;

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SpecialName]
		public static void InitializeMap()
		{
		}
	}
}
