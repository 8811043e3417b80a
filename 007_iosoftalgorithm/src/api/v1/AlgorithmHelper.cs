/*
 * Converts signatures and public keys between DER encoding and raw fixed-width bytes, and reorders
 * SM2 ciphertext segments. Signatures move between a DER SEQUENCE of two INTEGERs and a 64-byte
 * r||s block, with format padding or trimming each value to 32 bytes. Public keys are read from,
 * or written as, a SEQUENCE of two INTEGERs. The parsers step an index through the input with
 * getLength, and the writer builds each INTEGER with serialize0x02 before adding the outer
 * SEQUENCE header.
 */
using System;
using System.Collections.Generic;

namespace io.soft.algorithm.api.v1
{
	public class AlgorithmHelper : System.Object
	{
		/// <summary>
		/// Returns the input unchanged when it is exactly 32 bytes. Longer input keeps only its
		/// last 32 bytes, so a 33-byte value with a leading 0x00 sign byte loses that byte. Shorter
		/// input is right-aligned behind zero bytes, so 31 bytes get one leading zero.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static byte[] format(byte[] a)
		{
			if (a.Length != 32)
			{
				byte[] b = new byte[32];
				if (a.Length > 32)
				{
					IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), a.Length - 32, (System.Array)(b), 0, 32);
				}
				else
				{
					IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 0, (System.Array)(b), 32 - a.Length, a.Length);
				}
				return b;
			}
			return a;
		}
		
		/// <summary>
		/// Decodes the DER length field at index b and returns an unmodifiable list of [length,
		/// index just after the length field]. For example, 0x82 0x01 0x0A gives length 266 and
		/// index b+3.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[IKVM.Attributes.Signature("([BI)Ljava/util/List<Ljava/lang/Integer;>;")]
		internal static java.util.List getLength(byte[] a, int b)
		{
			int c = 0;
			// A set top bit marks the long form, where the low 7 bits count the big-endian length
			// bytes that follow.
			if ((sbyte)a[b] < 0)
			{
				int d = a[b] & 0x7f;
				b++;
				for (int e = 0; e < d; e++)
				{
					int f = a[b + e] & 0xff;
					c |= (f << 8*(d - 1 - e));
				}
				b += d;
			}
			else
			{
				// In the short form the byte itself is the length, and it is below 0x80 here.
				c = (int)a[b];
				b++;
			}
			java.util.ArrayList g = new java.util.ArrayList();
			g.add(java.lang.Integer.valueOf(c));
			g.add(java.lang.Integer.valueOf(b));
			return java.util.Collections.unmodifiableList(g);
		}
		
		/// <summary>
		/// Wraps a big-endian byte array as a DER INTEGER: tag 0x02, a length field, an optional
		/// 0x00, then the bytes. For example, {0x80} becomes 02 02 00 80.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static byte[] serialize0x02(byte[] a)
		{
			int b = a.Length;
			// A set top bit in the first byte would make the INTEGER read as negative, so one 0x00
			// byte is counted for insertion.
			b += ((sbyte)a[0] >= 0 ? 0 : 1);
			byte[] c = java.math.BigInteger.valueOf((long)(b)).toByteArray();
			// c is the content length as minimal big-endian bytes. A single byte below 0x80 is
			// written directly. Otherwise a 0x8n prefix is added, and a leading 0x00 in c is
			// dropped. For example, 128 gives c={00,80} and is written 81 80, while 300 gives
			// c={01,2C} and is written 82 01 2C.
			b += c.Length + ((c[0] == 0 || c.Length <= 1) ? 0 : 1);
			byte[] d = new byte[b + 1];
			int e = 0;
			d[(int)e++] = (byte)(2);
			if (c[0] == 0 || c.Length > 1)
			{
				int f = (c[0] != 0 ? c.Length : c.Length - 1);
				d[(int)e++] = (byte)(0x80 ^ f);
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(c), (c[0] != 0 ? 0 : 1), (System.Array)(d), e, f);
				e += f;
			}
			else
			{
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(c), 0, (System.Array)(d), e, 1);
				e++;
			}
			if ((sbyte)a[0] < 0)
			{
				d[(int)e] = (byte)(0);
				e++;
			}
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 0, (System.Array)(d), e, a.Length);
			return d;
		}
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public AlgorithmHelper() : base()
		{
		}
		
		/// <summary>
		/// Keeps the first 64 bytes in place, moves the last 32 bytes to offset 64 and shifts the
		/// middle part to offset 96. For a 100-byte input, bytes 68–99 move to 64–95 and bytes
		/// 64–67 move to 96–99.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[IKVM.Attributes.Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
		private byte[] C1C2C3ToC1C3C2(byte[] a)
		{
			util.Checker.check(a != null && a.Length >= 96, "SM2 cipher text error, must be more than 95 bytes and in the format C1||C3||C2.");
			byte[] b = new byte[a.Length];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 0, (System.Array)(b), 0, 64);
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), a.Length - 32, (System.Array)(b), 64, 32);
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 64, (System.Array)(b), 96, a.Length - 96);
			return b;
		}
		
		/// <summary>
		/// Reverses the other reordering: bytes 64–95 move to the end and everything from 96 onward
		/// moves up to offset 64.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[IKVM.Attributes.Throws(new string[] {
                "io.soft.algorithm.exception.AlgorithmCallingException"})]
		private byte[] C1C3C2ToC1C2C3(byte[] a)
		{
			util.Checker.check(a != null && a.Length >= 96, "SM2 cipher text error, must be more than 95 bytes and in the format C1||C3||C2.");
			byte[] b = new byte[a.Length];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 0, (System.Array)(b), 0, 64);
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 96, (System.Array)(b), 64, a.Length - 96);
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(a), 64, (System.Array)(b), a.Length - 32, 32);
			return b;
		}
		
		/// <summary>
		/// Reads a DER SEQUENCE whose first two elements are INTEGERs r and s, and returns r||s
		/// with each value forced to 32 bytes. Any failure while reading or casting is rethrown as
		/// AlgorithmCallingException.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] parseDerSign(byte[] derSign)
		{
			asn1.ASN1InputStream a = new asn1.ASN1InputStream(new java.io.ByteArrayInputStream(derSign));
			try
			{
				asn1.ASN1Sequence b = (asn1.ASN1Sequence)a.readObject();
				java.util.Enumeration c = b.getObjects();
				java.math.BigInteger d = ((asn1.ASN1Integer)c.nextElement()).getValue();
				java.math.BigInteger e = ((asn1.ASN1Integer)c.nextElement()).getValue();
				byte[] f = new byte[64];
				byte[] g = format(d.toByteArray());
				byte[] h = format(e.toByteArray());
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(g), 0, (System.Array)(f), 0, 32);
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(h), 0, (System.Array)(f), 32, 32);
				return f;
			}
			catch (System.Exception i)
			{
				throw new exception.AlgorithmCallingException("DER encoded data encoding or decoding error.");
			}
		}
		
		/// <summary>
		/// Splits the first 64 bytes into two 32-byte halves and DER-encodes them as a SEQUENCE of
		/// two INTEGERs, the reverse of parseDerSign.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] serialDerSign(byte[] rs)
		{
			byte[] a = new byte[32];
			byte[] b = new byte[32];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(rs), 0, (System.Array)(a), 0, 32);
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(rs), 32, (System.Array)(b), 0, 32);
			asn1.ASN1EncodableVector c = new asn1.ASN1EncodableVector();
			// Signum 1 makes each half read as unsigned, so a top bit of 1 still yields a positive
			// INTEGER.
			c.add(new asn1.ASN1Integer(new java.math.BigInteger(1, a)));
			c.add(new asn1.ASN1Integer(new java.math.BigInteger(1, b)));
			try
			{
				return new asn1.DERSequence(c).getEncoded();
			}
			catch (java.io.IOException)
			{
				throw new exception.AlgorithmCallingException("DER encoded data encoding or decoding error.");
			}
		}
		
		/// <summary>
		/// Checks the SEQUENCE header and the first INTEGER tag, then returns only the first
		/// INTEGER's content bytes. A leading 0x00 sign byte is removed from those bytes.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] parseDerPublicKey(byte[] rsaDerPublicKey)
		{
			util.Checker.check(rsaDerPublicKey != null, "public key must not be null.");
			int a = 0;
			util.Checker.check(rsaDerPublicKey.Length > 64 && rsaDerPublicKey[a] == 0x30, "the length of publicKey less than 1 or derPublicKey[0] != 0x30.");
			a++;
			java.util.List b = getLength(rsaDerPublicKey, a);
			int c = ((java.lang.Integer)b.get(0)).intValue();
			a = ((java.lang.Integer)b.get(1)).intValue();
			// The outer SEQUENCE length must span exactly the rest of the input, which rejects
			// trailing or truncated data.
			if (rsaDerPublicKey.Length - a != c)
			{
				throw new exception.AlgorithmCallingException("illegal der public key.");
			}
			if (rsaDerPublicKey[a] != 2)
			{
				throw new exception.AlgorithmCallingException("illegal der public key, index: " + java.lang.String.valueOf(a) + " != 0x02.");
			}
			a++;
			b = getLength(rsaDerPublicKey, a);
			c = ((java.lang.Integer)b.get(0)).intValue();
			a = ((java.lang.Integer)b.get(1)).intValue();
			// Drops a leading 0x00 that only kept the INTEGER positive.
			if (rsaDerPublicKey[a] == 0)
			{
				a++;
				c += -1;
			}
			byte[] d = new byte[c];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(rsaDerPublicKey), a, (System.Array)(d), 0, c);
			return d;
		}
		/// <summary>
		/// Parses a SEQUENCE of two INTEGERs and returns an unmodifiable list [first, second], each
		/// with any leading 0x00 removed. It applies the same header checks as parseDerPublicKey.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		[IKVM.Attributes.Signature("([B)Ljava/util/List<[B>;")]
		public static java.util.List parsePublicKey(byte[] derPublicKey)
		{
			util.Checker.check(derPublicKey != null, "public key must not be null.");
			int a = 0;
			util.Checker.check(derPublicKey.Length > 64 && derPublicKey[a] == 0x30, "the length of publicKey less than 1 or derPublicKey[0] != 0x30.");
			a++;
			java.util.List b = getLength(derPublicKey, a);
			int c = ((java.lang.Integer)b.get(0)).intValue();
			a = ((java.lang.Integer)b.get(1)).intValue();
			util.Checker.check(derPublicKey.Length - a == c, "illegal der public key.");
			util.Checker.check(derPublicKey[a] == 2, "illegal der public key, index: %d != 0x02.", new object[] { java.lang.Integer.valueOf(a) });
			a++;
			b = getLength(derPublicKey, a);
			c = ((java.lang.Integer)b.get(0)).intValue();
			a = ((java.lang.Integer)b.get(1)).intValue();
			if (derPublicKey[a] == 0)
			{
				a++;
				c += -1;
			}
			byte[] d = new byte[c];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(derPublicKey), a, (System.Array)(d), 0, c);
			// Moves the index past the first INTEGER's content so that it points at the second
			// INTEGER's tag.
			a += c;
			util.Checker.check(derPublicKey[a] == 2, "illegal der public key, index: %d != 0x02.", new object[] { java.lang.Integer.valueOf(a) });
			a++;
			b = getLength(derPublicKey, a);
			c = ((java.lang.Integer)b.get(0)).intValue();
			a = ((java.lang.Integer)b.get(1)).intValue();
			if (derPublicKey[a] == 0)
			{
				a++;
				c += -1;
			}
			byte[] e = new byte[c];
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(derPublicKey), a, (System.Array)(e), 0, c);
			java.util.ArrayList f = new java.util.ArrayList();
			f.add(d);
			f.add(e);
			return java.util.Collections.unmodifiableList(f);
		}
		
		/// <summary>
		/// Builds a DER SEQUENCE from the modulus and the exponent. Both are encoded as INTEGERs,
		/// concatenated, and preceded by 0x30 and a length field that uses the same short- or
		/// long-form rule as serialize0x02.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public static byte[] serializePublicKey(byte[] modulus, int publicKeyExponent)
		{
			// toByteArray gives the minimal two's-complement form. For example, 65537 gives 01 00
			// 01 and is encoded as 02 03 01 00 01.
			java.math.BigInteger a = new java.math.BigInteger("" + publicKeyExponent);
			byte[] b = serialize0x02(modulus);
			byte[] c = serialize0x02(a.toByteArray());
			int d = b.Length + c.Length;
			byte[] e = java.math.BigInteger.valueOf((long)(d)).toByteArray();
			// The total adds the length-field bytes and one byte for the 0x30 tag. A long form
			// adds one more byte for its 0x8n prefix unless c starts with a 0x00 that is dropped.
			d += e.Length + 1 + ((e[0] == 0 || e.Length <= 1) ? 0 : 1);
			byte[] f = new byte[d];
			int g = 0;
			f[(int)g++] = (byte)(0x30);
			if (e[0] == 0 || e.Length > 1)
			{
				int h = (e[0] != 0 ? e.Length : e.Length - 1);
				f[(int)g++] = (byte)(0x80 ^ h);
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(e), (e[0] != 0 ? 0 : 1), (System.Array)(f), g, h);
				g += h;
			}
			else
			{
				IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(e), 0, (System.Array)(f), g, 1);
				g++;
			}
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(b), 0, (System.Array)(f), g, b.Length);
			g += b.Length;
			IKVM.Runtime.ByteCodeHelper.arraycopy_primitive_1((System.Array)(c), 0, (System.Array)(f), g, c.Length);
			return f;
		}
	}
}
