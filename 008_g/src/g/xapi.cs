using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace g
{
	/// <summary>
	/// The members of xapi that the callers use beside the ones in AppUtils.cs.
	/// </summary>
	public static partial class xapi
	{
		static readonly Random _random = new Random();

		/// <summary>
		/// 32 random lower-case hex digits.
		/// </summary>
		public static string nonce()
		{
			return Guid.NewGuid().ToString("N");
		}

		public static string uuid()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// Unix time in seconds.
		/// </summary>
		public static long timestamp()
		{
			return unixtime(DateTime.Now);
		}

		public static long unixtime(DateTime time)
		{
			return (long)(time.ToUniversalTime() - _epoch).TotalSeconds;
		}

		public static DateTime unixtime(long seconds)
		{
			return _epoch.AddSeconds(seconds).ToLocalTime();
		}

		static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static int random(int min, int max)
		{
			lock (_random) return _random.Next(min, max);
		}

		/// <summary>
		/// Replaces the first occurrence only, as PowerBuilder's Replace does; callers repeat the
		/// call for each occurrence.
		/// </summary>
		public static string replace(string s, string oldvalue, string newvalue)
		{
			int i = s.IndexOf(oldvalue, StringComparison.Ordinal);
			return i < 0 ? s : s.Substring(0, i) + newvalue + s.Substring(i + oldvalue.Length);
		}

		/// <summary>
		/// The last n characters, or the whole string when it is shorter.
		/// </summary>
		public static string right(this string s, int n)
		{
			return s.Length <= n ? s : s.Substring(s.Length - n);
		}

		public static bool Contains(string s, string value)
		{
			return s != null && s.IndexOf(value, StringComparison.Ordinal) >= 0;
		}

		public static bool empty(string s)
		{
			return string.IsNullOrEmpty(s);
		}

		public static bool valid(this string s)
		{
			return !string.IsNullOrEmpty(s);
		}

		public static bool match(string s, string pattern)
		{
			return s != null && Regex.IsMatch(s, pattern);
		}

		/// <summary>
		/// The whole string must match the pattern.
		/// </summary>
		public static bool fullmatch(string s, string pattern)
		{
			return s != null && Regex.IsMatch(s, "^(?:" + pattern + ")$");
		}

		public static bool IsNumber(string s)
		{
			decimal d;
			return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d);
		}

		public static bool IsDateTime(string s)
		{
			DateTime d;
			return DateTime.TryParse(s, out d);
		}

		public static string sstr(string s, string def)
		{
			return string.IsNullOrEmpty(s) ? def : s;
		}

		public static int sint(string s, int def)
		{
			int v;
			return int.TryParse(s, out v) ? v : def;
		}

		public static decimal sdec(string s, decimal def)
		{
			decimal v;
			return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v) ? v : def;
		}

		public static bool sbool(string s, bool def)
		{
			if (string.IsNullOrEmpty(s)) return def;
			if (s == "1") return true;
			if (s == "0") return false;
			bool v;
			return bool.TryParse(s, out v) ? v : def;
		}

		/// <summary>
		/// Lower-case hex digits without separators.
		/// </summary>
		public static string hex(byte[] data)
		{
			return BitConverter.ToString(data).Replace("-", "").ToLower();
		}

		public static byte[] unhex(string s)
		{
			byte[] ret = new byte[s.Length / 2];
			for (int i = 0; i < ret.Length; ++i)
				ret[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
			return ret;
		}

		public static string sha1(string text)
		{
			using (var sha = SHA1.Create())
				return hex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		public static string base64(byte[] data)
		{
			return Convert.ToBase64String(data);
		}

		public static string base64_decode(string s)
		{
			return Encoding.UTF8.GetString(Convert.FromBase64String(s));
		}

		public static byte[] hmacsha1(string data, string key, Encoding encoding)
		{
			using (var hmac = new HMACSHA1(encoding.GetBytes(key)))
				return hmac.ComputeHash(encoding.GetBytes(data));
		}

		/// <summary>
		/// True for loopback and for an address that one of this machine's interfaces holds.
		/// </summary>
		public static bool islocalip(string ip)
		{
			IPAddress addr;
			if (!IPAddress.TryParse(ip, out addr)) return false;
			if (IPAddress.IsLoopback(addr)) return true;
			foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
				foreach (var ua in ni.GetIPProperties().UnicastAddresses)
					if (ua.Address.Equals(addr)) return true;
			return false;
		}

		/// <summary>
		/// Calls write with path, or with "name-1.ext", "name-2.ext", ... while a file of that name
		/// exists, and returns the path written.
		/// </summary>
		public static string writeUntil(string path, Action<string> write)
		{
			string dir = Path.GetDirectoryName(path), name = Path.GetFileNameWithoutExtension(path), ext = Path.GetExtension(path);
			for (int i = 1; ; ++i)
			{
				try
				{
					write(path);
					return path;
				}
				catch (IOException) when (File.Exists(path))
				{
					path = Path.Combine(dir, name + "-" + i + ext);
				}
			}
		}
	}
}
