/*
 * Builds a table, indexed by an Algorithm constant's ordinal, that gives eight digest algorithms
 * the case numbers 1 to 8. ECCSignature's constructor switches on these numbers to choose its
 * digest. The static constructor fills the table once, before first use. Every other Algorithm
 * ordinal keeps the default 0, which matches no case in that switch.
 */
using IKVM.Attributes;
using System;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace io.soft.algorithm.api.v1
{
	[EnclosingMethod("io.soft.algorithm.api.v1.ECCSignature", (string)null, (string)null)]
	[Modifiers(Modifiers.Super | Modifiers.Synthetic)]
	[InnerClass((string)null, Modifiers.Static | Modifiers.Synthetic)]
	[SourceFile("ECCSignature.java")]
	internal sealed class AlgorithmOrdinalMap2 : global::java.lang.Object
	{
		/// <summary>
		/// Case number per Algorithm ordinal; for example, the slot at SHA256's ordinal holds 5 and
		/// the slot at MD5's holds 8.
		/// </summary>
		[Modifiers(Modifiers.Final | Modifiers.Static | Modifiers.Synthetic)]
		internal static int[] OrdinalIndexes;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public static void Preload()
		{
		}

		[LineNumberTable(32)]
		static AlgorithmOrdinalMap2()
		{
			// Sized to the count of all Algorithm constants, so any ordinal is a valid index;
			// slots not assigned below stay 0.
			AlgorithmOrdinalMap2.OrdinalIndexes = new int[global::io.soft.algorithm.api.v1.Algorithm.values().Length];
			// Each assignment is wrapped on its own, so a NoSuchFieldError for one constant leaves
			// only that slot at 0 while the later ones are still filled.
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.NONE.ordinal()] = 1;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SM3.ordinal()] = 2;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SHA1.ordinal()] = 3;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SHA224.ordinal()] = 4;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SHA256.ordinal()] = 5;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SHA384.ordinal()] = 6;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SHA512.ordinal()] = 7;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				AlgorithmOrdinalMap2.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.MD5.ordinal()] = 8;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
		}

		internal AlgorithmOrdinalMap2()
		{
		}
	}
}
