/*
 * Fixed set of algorithm constants built as a java.lang.Enum subclass, each holding a name and an
 * ordinal from 0 to 14 assigned in the static constructor. valueOf looks a constant up by name
 * through java.lang.Enum, and values returns a copy of the ordered list.
 */
using System;

namespace io.soft.algorithm.api.v1 {

	/// <summary>
	/// 算法类型
	/// </summary>
	[Serializable]
	public sealed class Algorithm : java.lang.Enum {
		public static readonly Algorithm NONE;
		public static readonly Algorithm SM2;
		public static readonly Algorithm ECC;
		public static readonly Algorithm RSA;
		public static readonly Algorithm SM9;
		public static readonly Algorithm SM4;
		public static readonly Algorithm AES;
		public static readonly Algorithm DESede;
		public static readonly Algorithm SM3;
		public static readonly Algorithm MD5;
		public static readonly Algorithm SHA1;
		public static readonly Algorithm SHA224;
		public static readonly Algorithm SHA256;
		public static readonly Algorithm SHA384;
		public static readonly Algorithm SHA512;

		/// <summary>
		/// Keeps the constants in ordinal order; values hands out copies of it.
		/// </summary>
		private static readonly Algorithm[] allValues;

		static Algorithm()
		{
			NONE = new Algorithm("NONE", 0);
			SM2 = new Algorithm("SM2", 1);
			ECC = new Algorithm("ECC", 2);
			RSA = new Algorithm("RSA", 3);
			SM9 = new Algorithm("SM9", 4);
			SM4 = new Algorithm("SM4", 5);
			AES = new Algorithm("AES", 6);
			DESede = new Algorithm("DESede", 7);
			SM3 = new Algorithm("SM3", 8);
			MD5 = new Algorithm("MD5", 9);
			SHA1 = new Algorithm("SHA1", 10);
			SHA224 = new Algorithm("SHA224", 11);
			SHA256 = new Algorithm("SHA256", 12);
			SHA384 = new Algorithm("SHA384", 13);
			SHA512 = new Algorithm("SHA512", 14);
			allValues =
				new Algorithm[]
					{
						NONE, SM2, ECC, RSA, SM9, SM4, AES, DESede, SM3, MD5, SHA1, SHA224, SHA256,
						SHA384, SHA512
					};
		}

		/// <summary>
		/// Private, so the fifteen constants built in the static constructor are the only
		/// instances.
		/// </summary>
		private Algorithm(string s, int i) : base(s, i)
		{
		}

		public static Algorithm valueOf(string name)
		{
			return (Algorithm)java.lang.Enum.valueOf(typeof(Algorithm), name);
		}

		public static Algorithm[] values()
		{
			// Clone gives each caller a new array, so changing it leaves allValues untouched.
			return (Algorithm[])allValues.Clone();
		}
	}
}
