/*
 * Holds an SM2 public point p plus its x and y coordinates as BigIntegers. Both the ECPoint
 * constructor and setP copy x and y out of p, so the three fields stay in step. getEncoded writes
 * x then y, each padded to 32 bytes, as one 64-byte array. getPbkxHex and getPbkyHex give the same
 * two halves as hex, and getFormat joins them, so getFormat returns key material rather than a
 * format name. Every encoding reads x and y, so a point must be set first.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

using IKVM.Attributes;
using IKVM.Runtime;

using io.soft.algorithm.math.ec;
using io.soft.algorithm.util;

using java.io;
using java.lang;
using java.math;
using java.security;

namespace io.soft.algorithm.crypto.asymmetric
{
	[Implements(new string[]
	{
		"java.security.PublicKey"
	})]
	[Serializable]
	public class SM2PublicKey : java.lang.Object, Serializable.__Interface, ISerializable, Key, PublicKey
	{
		// Bytes 0 to 31 hold x and bytes 32 to 63 hold y, each big-endian and left-padded with
		// zeros. Example: if x's toByteArray gives 33 bytes because of a leading 00 sign byte,
		// padding drops that byte and x still fills exactly bytes 0 to 31.
		[LineNumberTable(new byte[]
		{
			159,
			176,
			116,
			116,
			107,
			107,
			108
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual byte[] getEncoded()
		{
			byte[] xBytes = this.padding(this.x.toByteArray(), 32);
			byte[] yBytes = this.padding(this.y.toByteArray(), 32);
			byte[] encoded = new byte[xBytes.Length + yBytes.Length];
			ByteCodeHelper.arraycopy_primitive_1(xBytes, 0, encoded, 0, xBytes.Length);
			ByteCodeHelper.arraycopy_primitive_1(yBytes, 0, encoded, xBytes.Length, yBytes.Length);
			return encoded;
		}

		// Uses the same 32 bytes as the first half of getEncoded and converts them with
		// UnionUtils.bcdhex_to_aschex. getPbkyHex does the same for the second half.
		[LineNumberTable(43)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual string getPbkxHex()
		{
			return UnionUtils.bcdhex_to_aschex(this.padding(this.x.toByteArray(), 32));
		}

		[LineNumberTable(47)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public virtual string getPbkyHex()
		{
			return UnionUtils.bcdhex_to_aschex(this.padding(this.y.toByteArray(), 32));
		}

		// x and y are read from p here. Later calls to setP refresh them, so the encoded and
		// hex forms follow the current p.
		[LineNumberTable(new byte[]
		{
			159,
			165,
			232,
			54,
			235,
			75,
			103,
			113,
			113
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SM2PublicKey(ECPoint p)
		{
			this.ALGORITHM = "SM2";
			this.p = p;
			this.x = p.getX().toBigInteger();
			this.y = p.getY().toBigInteger();
		}

		// Follows the same rule as the private key's padding. At equal length it returns the
		// argument itself. A longer array keeps its last length bytes, and a shorter one gets
		// leading zeros.
		[LineNumberTable(new byte[]
		{
			21,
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

		// p, x and y all stay null here. Calling setP afterwards sets p, x and y together.
		[LineNumberTable(new byte[]
		{
			159,
			160,
			232,
			59,
			235,
			71
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public SM2PublicKey()
		{
			this.ALGORITHM = "SM2";
		}

		public virtual string getAlgorithm()
		{
			return "SM2";
		}

		// The x text comes first and the y text second, in the same order as in getEncoded.
		[MethodImpl(MethodImplOptions.NoInlining)]
		[LineNumberTable(51)]
		public virtual string getFormat()
		{
			return new StringBuilder().append(this.getPbkxHex()).append(this.getPbkyHex()).toString();
		}

		public virtual BigInteger getX()
		{
			return this.x;
		}

		public virtual BigInteger getY()
		{
			return this.y;
		}

		public virtual ECPoint getP()
		{
			return this.p;
		}

		// Replaces the point and its coordinates, so getX, getY and every encoding follow it.
		public virtual void setP(ECPoint p)
		{
			this.p = p;
			this.x = p == null ? null : p.getX().toBigInteger();
			this.y = p == null ? null : p.getY().toBigInteger();
		}

		public static implicit operator Serializable(SM2PublicKey o)
		{
			Serializable serializable;
			serializable.__n419d09ce27d40ccf8a2fb2a7 = o;
			return serializable;
		}

		// Writes the fields through ikvm.internal.Serialization. The protected constructor that
		// takes SerializationInfo reads them back the same way.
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
		protected SM2PublicKey(SerializationInfo info, StreamingContext context)
		{
			global::ikvm.@internal.Serialization.readObject(this, info);
		}

		[ConstantValue("SM2")]
		[Modifiers(Modifiers.Private | Modifiers.Final)]
		private string ALGORITHM;

		private ECPoint p;

		// Mirrors p's coordinate and becomes null when setP is given null.
		private BigInteger x;

		private BigInteger y;

		private const long serialVersionUID = 6196280185307032043L;
	}
}
