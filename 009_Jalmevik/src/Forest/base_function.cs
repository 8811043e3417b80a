using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using g;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The suite's everyday helpers: value checks, files, the local machine and SQL text.
	/// IsNumber, IsDateTime and IsDate are also extensions of string.
	/// </summary>
	public static class base_function
	{
		/// <summary>For calls through "using static", which do not reach the extensions.</summary>
		public static bool IsNumber(object s) { return IsNumber(Convert.ToString(s)); }
		public static bool IsDateTime(object s) { return IsDateTime(Convert.ToString(s)); }

		/// <summary>Names of the vendor's development machines (none here): the server's self-restart skips them.</summary>
		public static string DevelopmentComputer = string.Empty;

		/// <summary>
		/// The ID of a remote-desktop tool (teamviewer, xt800, xrk, todesk) of this machine, read
		/// from the registry on Windows; "" elsewhere or when the tool is not installed.
		/// </summary>
		public static string GetRemoteDestopID(string tool)
		{
			if (Environment.OSVersion.Platform != PlatformID.Win32NT) return string.Empty;
			string[] keys = { @"SOFTWARE\WOW6432Node\TeamViewer|ClientID", @"SOFTWARE\TeamViewer|ClientID" };
			if (!tool.Equals("teamviewer", StringComparison.OrdinalIgnoreCase)) return string.Empty;
			foreach (string k in keys)
				using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(k.Split('|')[0]))
				{
					object v = key?.GetValue(k.Split('|')[1]);
					if (v != null) return Convert.ToString(v);
				}
			return string.Empty;
		}

		/// <summary>
		/// The card number a keyboard-wedge reader typed; its key scheme is not in the code, so
		/// it refuses (callers fall back to the card as typed).
		/// </summary>
		public static string get_keyPress(string keys)
		{
			throw new NotSupportedException("get_keyPress: the reader's key scheme is not available");
		}

		/// <summary>
		/// The vendor's password cipher (mode -1 decrypts); not in the code, so it refuses.
		/// </summary>
		public static string SetCryption(string code, string text, int mode)
		{
			throw new NotSupportedException("SetCryption: the password cipher is not available");
		}

		public static bool IsNumber(this string s)
		{
			return xapi.IsNumber(s);
		}

		public static bool IsDateTime(this string s)
		{
			return xapi.IsDateTime(s);
		}

		public static bool IsDate(this string s)
		{
			return xapi.IsDateTime(s);
		}

		/// <summary>The EAN/UPC code with its check digit worked out again from the digits before it.</summary>
		public static string GetBarcode(string code)
		{
			if (string.IsNullOrEmpty(code) || code.Length < 2 || !code.All(char.IsDigit)) return string.Empty;
			string body = code.Substring(0, code.Length - 1);
			int sum = 0;
			for (int i = 0; i < body.Length; i++)
				sum += (body[body.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
			return body + ((10 - sum % 10) % 10).ToString();
		}

		/// <summary>
		/// Applies a downloaded update before the program starts; false would stop the start. The
		/// update package is unpacked in place when it is fetched (HttpConnection.GetUpdatePackage),
		/// so nothing is left to apply here.
		/// </summary>
		public static bool AutoUpdate()
		{
			return true;
		}

		public static bool IsIpAddress(string s)
		{
			IPAddress ip;
			return s != null && s.Split('.').Length == 4 && IPAddress.TryParse(s, out ip);
		}

		public static string GenerateGUID()
		{
			return Guid.NewGuid().ToString("N").ToUpper();
		}

		public static zgFile GetFileInfo(string path)
		{
			var fi = new FileInfo(path);
			return new zgFile { Name = fi.Name, path = fi.DirectoryName, moditime = fi.Exists ? fi.LastWriteTime : DateTime.MinValue };
		}

		public static long GetFileLength(string path)
		{
			return File.Exists(path) ? new FileInfo(path).Length : 0;
		}

		/// <summary>
		/// Deletes the files of dir that match pattern; a missing dir is no error.
		/// </summary>
		public static void DeleteFile(string dir, string pattern)
		{
			if (!Directory.Exists(dir)) return;
			foreach (string file in Directory.GetFiles(dir, pattern)) File.Delete(file);
		}

		public static void DeleteDirectory(string dir)
		{
			if (Directory.Exists(dir)) Directory.Delete(dir, true);
		}

		/// <summary>
		/// A text file whatever its encoding: a BOM names it, else valid UTF-8, else GBK.
		/// </summary>
		public static string ReadAllFormatText(string file)
		{
			byte[] data = File.ReadAllBytes(file);
			if (data.Length >= 2 && (data[0] == 0xFF && data[1] == 0xFE || data[0] == 0xFE && data[1] == 0xFF)) return File.ReadAllText(file);
			try
			{
				string text = new UTF8Encoding(false, true).GetString(data);
				return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
			}
			catch (DecoderFallbackException)
			{
				return Encoding.GetEncoding(936).GetString(data);
			}
		}

		public static string ReadAllFormatText(FileInfo file)
		{
			return ReadAllFormatText(file.FullName);
		}

		public static string readFile(string file)
		{
			return File.Exists(file) ? ReadAllFormatText(file) : string.Empty;
		}

		public static void ue_WriteFile(string file, string text)
		{
			File.WriteAllText(file, text, Encoding.UTF8);
		}

		public static void ue_writeFile(string file, string text)
		{
			ue_WriteFile(file, text);
		}

		public static void AppendFile(string file, string text)
		{
			File.AppendAllText(file, text + "\r\n", Encoding.UTF8);
		}

		/// <summary>
		/// The section names of an ini file, in file order.
		/// </summary>
		public static List<string> ProFileSection(string file)
		{
			if (!File.Exists(file)) return new List<string>();
			return ReadAllFormatText(file).Split('\n').Select(l => l.Trim())
				.Where(l => l.StartsWith("[") && l.IndexOf(']') > 0)
				.Select(l => l.Substring(1, l.IndexOf(']') - 1)).ToList();
		}

		public static string GetLocalComputerName()
		{
			return Environment.MachineName;
		}

		public static string GetLocalIPAddress()
		{
			foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
				if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)) return ip.ToString();
			return "127.0.0.1";
		}

		public static List<string> GetLocalMacList()
		{
			return NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				.Select(n => FormatMac(n.GetPhysicalAddress()))
				.Where(m => m.Length > 0).ToList();
		}

		public static string GetMac()
		{
			return GetLocalMacList().FirstOrDefault() ?? string.Empty;
		}

		/// <summary>
		/// The MAC of the interface holding ip, else the first one.
		/// </summary>
		public static string GetMac(string ip)
		{
			foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
				if (n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == ip)) return FormatMac(n.GetPhysicalAddress());
			return GetMac();
		}

		private static string FormatMac(PhysicalAddress mac)
		{
			return string.Join("-", mac.GetAddressBytes().Select(b => b.ToString("X2")));
		}

		/// <summary>
		/// "b=2&amp;a=1" sorted by key ("a=1&amp;b=2"); with "WithOutNullItem" items without a
		/// value are left out.
		/// </summary>
		public static string QueryStringSort(string query, string option = "")
		{
			IEnumerable<string> items = query.Split('&').Where(i => i.Length > 0);
			if (option == "WithOutNullItem") items = items.Where(i => i.IndexOf('=') >= 0 && i.Substring(i.IndexOf('=') + 1).Length > 0);
			return string.Join("&", items.OrderBy(i => i.IndexOf('=') < 0 ? i : i.Substring(0, i.IndexOf('=')), StringComparer.Ordinal));
		}

		/// <summary>
		/// The first table a statement reads or writes (after from, into, update or table).
		/// </summary>
		public static string gf_get_sqltable(string sql)
		{
			Match m = Regex.Match(sql, @"\b(?:from|into|update|table)\s+([`\w.]+)", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value.Trim('`') : string.Empty;
		}

		/// <summary>
		/// Adds a condition (" and ...") to the where clause of a select, ahead of its group by
		/// or order by; a select without where gets "where 1=1" first. Only the select's own
		/// clauses count, not those inside parentheses (sub-selects, functions, lists).
		/// </summary>
		public static string gf_add_where(string sql, string where)
		{
			string top = sql, inner = null;
			while (inner != top)
			{
				inner = top;
				top = Regex.Replace(top, @"\([^()]*\)", m => new string(' ', m.Length));
			}
			Match tail = Regex.Match(top, @"\s(group\s+by|order\s+by|having|limit)\s", RegexOptions.IgnoreCase);
			int at = tail.Success ? tail.Index : sql.Length;
			bool hasWhere = Regex.IsMatch(top.Substring(0, at), @"\swhere\s", RegexOptions.IgnoreCase);
			return sql.Substring(0, at) + (hasWhere ? "" : " where 1=1 ") + where + sql.Substring(at);
		}

		/// <summary>
		/// Fetches the program's update package once from the server in [Main] Server/Port of
		/// its ini; no server or no package leaves the program as it is.
		/// </summary>
		public static void GetUpdatePackage()
		{
			var options = new OptionCarry(Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".ini"));
			var hc = new HttpConnection { ServerName = options.GetString("Main", "Server"), ServerPort = options.GetString("Main", "Port", "7296") };
			if (hc.ServerName.Length > 0 && hc.Connect()) hc.GetUpdatePackage();
		}

		[System.Runtime.InteropServices.DllImport("kernel32.dll")]
		private static extern bool SetLocalTime(ref SYSTEMTIME time);

		private struct SYSTEMTIME
		{
			public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
		}

		/// <summary>
		/// Sets the machine's clock to the server's time. On Windows through SetLocalTime; elsewhere
		/// (setting the clock needs root) a stand-in that only logs the time it was given.
		/// </summary>
		public static void SetDateTime(string datetime)
		{
			DateTime t = DateTime.Parse(datetime);
			if (Environment.OSVersion.Platform != PlatformID.Win32NT)
			{
				xlog.write("SetDateTime: the clock is not set off Windows (server time " + t.ToString("yyyy-MM-dd HH:mm:ss") + ")");
				return;
			}
			var st = new SYSTEMTIME { Year = (ushort)t.Year, Month = (ushort)t.Month, Day = (ushort)t.Day, Hour = (ushort)t.Hour, Minute = (ushort)t.Minute, Second = (ushort)t.Second };
			SetLocalTime(ref st);
		}
	}
}
