using System;

namespace Maxvip
{
	/// <summary>
	/// The layout of a member card's sector 5 on an M1 (S50) card and its keys. The keys and the
	/// block cipher are the vendor's and are not in the code: every member refuses, so a reader
	/// that needs them (DeviceBabyU010) cannot be made; card numbers are typed or swiped instead.
	/// </summary>
	public static class MaxvipSchema
	{
		static Exception Missing()
		{
			return new NotSupportedException("MaxvipSchema: the card keys and block layout are not available");
		}

		public static byte[] GetM1S5SchemaKeyA() { throw Missing(); }
		public static byte[] GetM1S5SchemaKeyB() { throw Missing(); }
		public static string DecodeM1S5Block(byte[] block) { throw Missing(); }
		public static byte[] EncodeM1S5Block(string cardId) { throw Missing(); }
	}
}
