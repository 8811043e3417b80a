/*
 * Seven cipher modes as an enum-style class; Cipher.getInstance requires NONE for SM2 and RSA and
 * rejects it for the block ciphers. Ordinals follow the constructor calls, not the field
 * declaration order, so GCM is 2. values returns a copy of ENUM_VALUES.
 */
using System;

namespace io.soft.algorithm.api.v1
{
	[Serializable]
	public sealed class Mode : java.lang.Enum
	{
		public static Mode ECB;

		public static Mode CBC;

		public static Mode OFB;

		public static Mode CFB;

		public static Mode CTR;

		public static Mode GCM;

		public static Mode NONE;

		private static Mode[] ENUM_VALUES;

		public static Mode[] values()
		{
			return (Mode[])ENUM_VALUES.Clone();
		}

		private Mode(string name, int ordinal)
			: base(name, ordinal)
		{
			GC.KeepAlive(this);
		}

		public static Mode valueOf(string name)
		{
			return (Mode)java.lang.Enum.valueOf(ikvm.@internal.ClassLiteral<Mode>.Value, name);
		}

		static Mode()
		{
			ECB = new Mode("ECB", 0);
			CBC = new Mode("CBC", 1);
			GCM = new Mode("GCM", 2);
			OFB = new Mode("OFB", 3);
			CFB = new Mode("CFB", 4);
			CTR = new Mode("CTR", 5);
			// NONE is constructed last and gets ordinal 6.
			NONE = new Mode("NONE", 6);
			ENUM_VALUES = new Mode[7]
			{
				ECB,
				CBC,
				GCM,
				OFB,
				CFB,
				CTR,
				NONE
			};
		}
	}
}
