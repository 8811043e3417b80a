/*
 * Picks a signature implementation from a signature algorithm and a hash algorithm, behind common
 * sign, verify and setter methods. getInstance maps signAlg through SignatureAlgorithmMap to one
 * of three subclasses. The base methods return null or false.
 */
using System;
using System.Runtime.CompilerServices;
using IKVM.Attributes;
using IKVM.Runtime;
using io.soft.algorithm.exception;


#pragma warning disable 1717
namespace io.soft.algorithm.api.v1
{
	[SourceFile("Signature.java")]
	public class Signature : java.lang.Object
	{
		[LineNumberTable(new byte[]
		{
			159, 154, 159, 5, 107, 159, 6, 136,
			137, 137
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Signature getInstance(Algorithm signAlg, Algorithm hashAlg)
		{
			// The enum ordinal indexes OrdinalIndexes. Case 1 is SM2, which accepts only
			// Algorithm.NONE as the hash. Cases 2 and 3 pass hashAlg on to RSA and ECC, and any
			// other index throws AlgorithmCallingException.
			switch (SignatureAlgorithmMap.OrdinalIndexes[signAlg.ordinal()])
			{
			case 1:
				if (hashAlg != Algorithm.NONE)
				{
					string message = "SM2 signature does not support this hash:" + hashAlg;
					throw new AlgorithmCallingException(message);
				}
				return new SM2Signature();
			case 2:
				return new RSASignature(hashAlg);
			case 3:
				return new ECCSignature(hashAlg);
			default:
				{
					string message2 = "Algorithm for signature is not supported.";
					throw new AlgorithmCallingException(message2);
				}
			}
		}

		public virtual byte[] sign(byte[] privateKey, byte[] data)
		{
			return null;
		}

		public virtual bool verify(byte[] publicKey, byte[] data, byte[] sign)
		{
			return false;
		}

		public virtual Signature setUserID(byte[] userID)
		{
			return null;
		}

		
		[LineNumberTable(8)]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Signature()
		{
		}

		public virtual Signature setCurve(string curve)
		{
			return null;
		}

		public virtual byte[] sign(byte[] privateKey, java.io.InputStream stream)
		{
			return null;
		}

		public virtual bool verify(byte[] publicKey, java.io.InputStream stream, byte[] sign)
		{
			return false;
		}

		public virtual byte[] sign(byte[] privateKey, java.io.File file)
		{
			return null;
		}

		public virtual bool verify(byte[] publicKey, java.io.File file, byte[] sign)
		{
			return false;
		}
	}
}
