using System;
using System.Security.Cryptography;
using g;

namespace Maxvip
{
	/// <summary>Member card numbers and passwords.</summary>
	public static class VipCard
	{
		/// <summary>
		/// The member number a card carries. Only plain numbers are known: the text itself when
		/// it is all digits, else "" (the encoded card forms are not in the code).
		/// </summary>
		public static string DecodeVipNumber(string text)
		{
			text = (text ?? string.Empty).Trim();
			foreach (char c in text) if (c < '0' || c > '9') return string.Empty;
			return text;
		}

		/// <summary>A new 19-digit card id: the time to the second and 7 random digits.</summary>
		public static string NewCardId()
		{
			return DateTime.Now.ToString("yyMMddHHmmss") + RandomDigits(7);
		}

		/// <summary>The stored form of a card password (MD5).</summary>
		public static string EncodePassword(string password)
		{
			return xapi.md5(password ?? string.Empty);
		}

		internal static string RandomDigits(int count)
		{
			var bytes = new byte[count];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
			var digits = new char[count];
			for (int i = 0; i < count; i++) digits[i] = (char)('0' + bytes[i] % 10);
			return new string(digits);
		}
	}

	/// <summary>Member account book numbers.</summary>
	public static class VipBook
	{
		/// <summary>A new 16-digit book number: the date and 10 random digits.</summary>
		public static string NewBookNumber()
		{
			return DateTime.Now.ToString("yyMMdd") + VipCard.RandomDigits(10);
		}
	}
}
