using System;
using System.Runtime.CompilerServices;
using IKVM.Attributes;
using IKVM.Runtime;


#pragma warning disable 1717
namespace io.soft.algorithm.api.v1
{
	/// <summary>
	/// A key pair holding an encoded public key and an encoded private key.
	/// </summary>
	[SourceFile("KeyPair.java")]
	public class KeyPair : java.lang.Object
	{
		/// <summary>
		/// Returns the stored array itself, so a caller that writes into it changes this key pair.
		/// </summary>
		public virtual byte[] getPublicKey()
		{
			return publicKey;
		}

		public virtual byte[] getPrivateKey()
		{
			return privateKey;
		}

		/// <summary>
		/// Create a key pair by the given public key and private key.
		/// </summary>
		/// <param name="pubKey">The public key</param>
		/// <param name="priKey">The private key</param>
		[LineNumberTable(new byte[]
		{
			159, 149, 104, 103,
			103
		})]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public KeyPair(byte[] pubKey, byte[] priKey)
		{
			// Both arrays are kept by reference with no null or length check; their format depends
			// on the generator that built them.
			publicKey = pubKey;
			privateKey = priKey;
		}

		[Modifiers(Modifiers.Private | Modifiers.Final)]
		private byte[] publicKey;

		[Modifiers(Modifiers.Private | Modifiers.Final)]
		private byte[] privateKey;
	}
}
