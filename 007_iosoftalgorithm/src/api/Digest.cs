/*
 * Picks a hash or HMAC routine for a DigestAlg constant through a table built once in a static
 * constructor. DigestAlg is an enum-style class with seven constants whose ordinals index that
 * table. Digest.digest and Digest.hmac read the table's number and pass the matching Algorithm to
 * MessageDigest or MAC. A table entry left at zero reaches the default branch, which throws
 * AlgorithmCallingException naming the constant.
 */
using System;

using io.soft.algorithm.api.v1;
using io.soft.algorithm.exception;
using io.soft.algorithm.util;

namespace io.soft.algorithm.api
{
	internal static class DigestAlgOrdinalMap
	{
		internal static int[] OrdinalMap;

		static DigestAlgOrdinalMap()
		{
			// Sized to the number of constants, so every ordinal from 0 to 6 is a valid index;
			// entries start at zero until assigned below.
			OrdinalMap = new int[DigestAlg.values().Length];
			// Each assignment has its own handler, so a NoSuchFieldError for one constant leaves
			// only that entry at zero and the rest still get filled.
			try
			{
				// Example: MD5 has ordinal 0, so OrdinalMap[0] = 1, which selects case 1 in digest
				// and hmac.
				OrdinalMap[DigestAlg.MD5.ordinal()] = 1;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[DigestAlg.SHA1.ordinal()] = 2;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				// SM3 has ordinal 6 but case number 3, so table position and case number do not
				// line up for it.
				OrdinalMap[DigestAlg.SM3.ordinal()] = 3;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[DigestAlg.SHA224.ordinal()] = 4;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[DigestAlg.SHA256.ordinal()] = 5;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[DigestAlg.SHA384.ordinal()] = 6;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
			try
			{
				OrdinalMap[DigestAlg.SHA512.ordinal()] = 7;
			}
			catch (java.lang.NoSuchFieldError)
			{
			}
		}
	}

	[Serializable]
	public sealed class DigestAlg : java.lang.Enum
	{
		public static DigestAlg MD5;

		public static DigestAlg SHA1;

		public static DigestAlg SM3;

		public static DigestAlg SHA224;

		public static DigestAlg SHA256;

		public static DigestAlg SHA384;

		public static DigestAlg SHA512;

		private static DigestAlg[] ENUM_VALUES;

		public static DigestAlg[] values()
		{
			// Returns a copy, so callers cannot reorder or overwrite the shared ENUM_VALUES array.
			return (DigestAlg[])ENUM_VALUES.Clone();
		}

		private DigestAlg(string name, int ordinal)
			: base(name, ordinal)
		{
			GC.KeepAlive(this);
		}

		public static DigestAlg valueOf(string name)
		{
			// Looks the constant up by its exact name; java.lang.Enum.valueOf throws
			// IllegalArgumentException for an unknown name.
			return (DigestAlg)java.lang.Enum.valueOf(ikvm.@internal.ClassLiteral<DigestAlg>.Value, name);
		}

		/// <summary>
		/// Ordinals follow the constructor calls here, not the field declaration order: SM3 is
		/// declared third but gets ordinal 6.
		/// </summary>
		static DigestAlg()
		{
			MD5 = new DigestAlg("MD5", 0);
			SHA1 = new DigestAlg("SHA1", 1);
			SHA224 = new DigestAlg("SHA224", 2);
			SHA256 = new DigestAlg("SHA256", 3);
			SHA384 = new DigestAlg("SHA384", 4);
			SHA512 = new DigestAlg("SHA512", 5);
			SM3 = new DigestAlg("SM3", 6);
			ENUM_VALUES = new DigestAlg[7]
			{
				MD5,
				SHA1,
				SHA224,
				SHA256,
				SHA384,
				SHA512,
				SM3
			};
		}
	}

	public sealed class Digest : java.lang.Object
	{
		public Digest()
		{
		}

		public static byte[] digest(byte[] data, DigestAlg alg)
		{
			// Rejected first, because alg.ordinal() on the next line would otherwise dereference
			// null.
			Checker.check(alg != null, "Illegal argument `alg`: alg must not be null.");
			// Example: SHA256 has ordinal 3, OrdinalMap[3] is 5, so case 5 hashes with
			// Algorithm.SHA256.
			switch (DigestAlgOrdinalMap.OrdinalMap[alg.ordinal()])
			{
			case 1:
			{
				return MessageDigest.getInstance(Algorithm.MD5).digest(data);
			}
			case 2:
			{
				return MessageDigest.getInstance(Algorithm.SHA1).digest(data);
			}
			case 3:
			{
				return MessageDigest.getInstance(Algorithm.SM3).digest(data);
			}
			case 4:
			{
				return MessageDigest.getInstance(Algorithm.SHA224).digest(data);
			}
			case 5:
			{
				return MessageDigest.getInstance(Algorithm.SHA256).digest(data);
			}
			case 6:
			{
				return MessageDigest.getInstance(Algorithm.SHA384).digest(data);
			}
			case 7:
			{
				return MessageDigest.getInstance(Algorithm.SHA512).digest(data);
			}
			// Reached only when a constant's table entry stayed at zero.
			default:
			{
				string message = "Can not support digest algorithm %s.";
				object[] args = new object[1] { alg.name() };
				throw new AlgorithmCallingException(message, args);
			}
			}
		}

		public static byte[] hmac(byte[] key, byte[] data, DigestAlg alg)
		{
			// Same dispatch as digest, but each case calls MAC.mac with the key and data; neither
			// is checked here.
			Checker.check(alg != null, "Illegal argument `alg`: alg must not be null.");
			switch (DigestAlgOrdinalMap.OrdinalMap[alg.ordinal()])
			{
			case 1:
			{
				return MAC.getInstance(Algorithm.MD5).mac(key, data);
			}
			case 2:
			{
				return MAC.getInstance(Algorithm.SHA1).mac(key, data);
			}
			case 3:
			{
				return MAC.getInstance(Algorithm.SM3).mac(key, data);
			}
			case 4:
			{
				return MAC.getInstance(Algorithm.SHA224).mac(key, data);
			}
			case 5:
			{
				return MAC.getInstance(Algorithm.SHA256).mac(key, data);
			}
			case 6:
			{
				return MAC.getInstance(Algorithm.SHA384).mac(key, data);
			}
			case 7:
			{
				return MAC.getInstance(Algorithm.SHA512).mac(key, data);
			}
			default:
			{
				string message = "Can not support HMAC algorithm %s.";
				object[] args = new object[1] { alg.name() };
				throw new AlgorithmCallingException(message, args);
			}
			}
		}
	}
}
