/*
 * Holds an SM2 private scalar d and gives it out as a 32-byte big-endian raw encoding or as hex
 * text. getEncoded and getPvkHex both pass d through padding, so d must be set first, either by
 * the BigInteger constructor or by setD. Serialization goes through ikvm.internal.Serialization in
 * both directions.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using IKVM.Attributes;
using IKVM.Runtime;

using io.soft.algorithm.util;

using java.io;
using java.lang;
using java.math;
using java.security;

namespace io.soft.algorithm.crypto.asymmetric
{
	[Implements(new string[]
	{
		"java.security.PrivateKey"
	})]
	[Serializable]
	public class SM2PrivateKey : java.lang.Object, Serializable.__Interface, ISerializable, Key, PrivateKey
	{
		[LineNumberTable(new byte[]
		{
			159,
			161,
			232,
			59,
			235,
			70,
			103
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SM2PrivateKey(BigInteger d)
		{
			this.ALGORITHM = "SM2";
			this.d = d;
		}

		[LineNumberTable(28)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual byte[] getEncoded()
		{
			// toByteArray gives two's-complement big-endian bytes and may add a leading sign byte.
			// padding turns that into exactly 32 bytes.
			return this.padding(this.d.toByteArray(), 32);
		}

		public virtual BigInteger getD()
		{
			return this.d;
		}

		// Fits key to length bytes and keeps the low-order end. At equal length it returns key
		// itself. A longer key keeps its last length bytes, and a shorter one gets zeros in front.
		// Example: a 33-byte array of 00 followed by 32 bytes keeps those 32 bytes, and a 30-byte
		// array becomes two zero bytes followed by the 30 bytes.
		[LineNumberTable(new byte[]
		{
			159,
			190,
			104,
			98,
			104,
			103,
			109,
			130,
			103,
			108,
			36,
			166,
			110
		})]
		public virtual byte[] padding(byte[] key, int length)
		{
			if (key.Length == length)
			{
				return key;
			}
			if (key.Length > length)
			{
				byte[] truncated = new byte[length];
				ByteCodeHelper.arraycopy_primitive_1(key, key.Length - length, truncated, 0, length);
				return truncated;
			}
			byte[] padded = new byte[length];
			int i = 0;
			for (; i < length - key.Length; i++)
			{
				padded[i] = 0;
			}
			ByteCodeHelper.arraycopy_primitive_1(key, 0, padded, length - key.Length, key.Length);
			return padded;
		}

		// Leaves d null, so setD must be called before getEncoded or getPvkHex.
		[LineNumberTable(new byte[]
		{
			159,
			159,
			232,
			61,
			171
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SM2PrivateKey()
		{
			this.ALGORITHM = "SM2";
		}

		public virtual string getAlgorithm()
		{
			return "SM2";
		}

		// Returns the name of the encoding used by getEncoded.
		[LineNumberTable(36)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual string getFormat()
		{
			return "RAW";
		}

		[LineNumberTable(32)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual string getPvkHex()
		{
			return UnionUtils.bcdhex_to_aschex(this.getEncoded());
		}

		public virtual void setD(BigInteger d)
		{
			this.d = d;
		}

		// Wraps the key in the Serializable struct, so the key can be passed where that type is
		// expected.
		public static implicit operator Serializable(SM2PrivateKey o)
		{
			Serializable serializable;
			serializable.__n419d09ce27d40ccf8a2fb2a7 = o;
			return serializable;
		}

		[HideFromJava]
		protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			global::ikvm.@internal.Serialization.writeObject(this, info);
		}

		void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
		{
			this.GetObjectData(info, context);
		}

		[HideFromJava]
		protected SM2PrivateKey(SerializationInfo info, StreamingContext context)
		{
			global::ikvm.@internal.Serialization.readObject(this, info);
		}

		[ConstantValue("SM2")]
		[Modifiers(Modifiers.Private | Modifiers.Final)]
		private string ALGORITHM;

		private BigInteger d;

		private const long serialVersionUID = -8642664675083754692L;
	}
}
