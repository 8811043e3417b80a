/*
 * Holds a table from Algorithm ordinals to case numbers for SM2 (1), RSA (2) and ECC (3), filled
 * once by the static constructor. Every other Algorithm ordinal keeps the default 0. Each
 * assignment is guarded on its own, so a missing enum constant leaves only its slot unset.
 */
using IKVM.Attributes;
using System;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace io.soft.algorithm.api.v1
{
	[EnclosingMethod("io.soft.algorithm.api.v1.Signature", (string)null, (string)null)]
	[Modifiers(Modifiers.Super | Modifiers.Synthetic)]
	[InnerClass((string)null, Modifiers.Static | Modifiers.Synthetic)]
	[SourceFile("Signature.java")]
	internal sealed class SignatureAlgorithmMap : global::java.lang.Object
	{
		/// <summary>
		/// Case number per Algorithm ordinal; for example, the slot at ECC's ordinal holds 3.
		/// </summary>
		[Modifiers(Modifiers.Final | Modifiers.Static | Modifiers.Synthetic)]
		internal static int[] OrdinalIndexes;

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[System.Runtime.CompilerServices.SpecialName]
		public static void Preload()
		{
		}

		[LineNumberTable(12)]
		static SignatureAlgorithmMap()
		{
			// Sized to all Algorithm constants, so a lookup by any ordinal stays in range and
			// unlisted algorithms read 0.
			SignatureAlgorithmMap.OrdinalIndexes = new int[global::io.soft.algorithm.api.v1.Algorithm.values().Length];
			try
			{
				SignatureAlgorithmMap.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.SM2.ordinal()] = 1;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				SignatureAlgorithmMap.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.RSA.ordinal()] = 2;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
			try
			{
				SignatureAlgorithmMap.OrdinalIndexes[global::io.soft.algorithm.api.v1.Algorithm.ECC.ordinal()] = 3;
			}
			catch (global::java.lang.NoSuchFieldError)
			{
			}
		}

		internal SignatureAlgorithmMap()
		{
		}
	}
}
