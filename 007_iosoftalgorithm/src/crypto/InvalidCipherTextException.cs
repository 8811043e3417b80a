using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using IKVM.Attributes;

namespace io.soft.algorithm.crypto
{
	/// <summary>
	/// Serializable lets the exception cross serialization boundaries.
	/// </summary>
	[Serializable]
	public class InvalidCipherTextException : CryptionException
	{
		/// <summary>
		/// Kept with the Java-side serialVersionUID so serialized forms stay compatible across the
		/// bridge.
		/// </summary>
		private const long serialVersionUID = 5927402763633918686L;

		/// <summary>
		/// Constructs an exception without a message.
		/// </summary>
		[LineNumberTable(new byte[] { 159, 157, 102 })]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public InvalidCipherTextException()
		{
		}

		/// <summary>
		/// Constructs an exception with the provided message.
		/// </summary>
		/// <param name="message">the message to be carried with the exception.</param>
		[LineNumberTable(new byte[] { 159, 167, 103 })]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public InvalidCipherTextException(string message) : base(message)
		{
		}

		/// <summary>
		/// Constructs an exception with the provided message and root cause.
		/// </summary>
		/// <param name="message">the message to be carried with the exception.</param>
		/// <param name="cause">the root cause of the exception.</param>
		[LineNumberTable(new byte[] { 159, 179, 104 })]
		[MethodImpl(MethodImplOptions.NoInlining)]
		public InvalidCipherTextException(string message, Exception cause) : base(message, cause)
		{
		}

		/// <summary>
		/// Protected deserialization constructor: .NET calls it through SerializationInfo when the
		/// exception is rebuilt from a stream, so it must keep this exact signature. HideFromJava
		/// keeps it off the Java-visible surface.
		/// </summary>
		[HideFromJava]
		protected InvalidCipherTextException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
