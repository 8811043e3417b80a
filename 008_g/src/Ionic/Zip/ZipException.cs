/*
 * Defines a serializable exception for zip failures, with the three usual constructors passing an
 * optional message and inner exception to Exception.
 */
using System;
using System.Runtime.InteropServices;
namespace Ionic.Zip
{
	/// <summary>
	/// An exception in the ZipFile library.
	/// </summary>
	[Serializable]
	[Guid("ebc25cf6-9120-4283-b972-0e5520d00006")]
	public class ZipException : Exception
	{
		public ZipException() {}

		public ZipException(string message) : base(message) {}
	
		public ZipException(String message, Exception innerException) : base(message, innerException) {}
	
	}
}
