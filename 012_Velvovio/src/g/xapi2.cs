/*
 * Static helpers that report the runtime, OS and installed .NET Framework versions and read named
 * connection strings from the config file. The OS and framework versions are computed once and
 * then cached.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace g
{
	[ComVisible(true)]
	public static class xapiwin
	{
		[DllImport("NTDLL.DLL", EntryPoint = "RtlGetNtVersionNumbers")]
		static extern void RtlGetNtVersionNumbers(out int major, out int minor, out int build);

		public static string clrver
		{
			get { return Environment.Version.ToString(); }
		}

		static string _osver;
		public static string osver
		{
			get
			{
				if (_osver == null) {
					int major, minor, build;
					// On NT the version comes from the ntdll call; on other platforms it comes
					// from Environment.OSVersion.
					if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
						RtlGetNtVersionNumbers(out major, out minor, out build);
					} else {
						// NTDLL exists only on Windows.
						var v = Environment.OSVersion.Version;
						major = v.Major; minor = v.Minor; build = v.Build;
					}
					// Only the low 16 bits of build are kept, so a build value with high bits set
					// prints as its low part.
					_osver = string.Format("{0}.{1}.{2}", major, minor, build & 0xFFFF);
				}
				return _osver;
			}
		}

		public static app_run_type_enum app_run_type
		{
			get { return xapi.app_run_type; }
		}

		/// <summary>
		/// The connection string of that name from the program's .config file.
		/// </summary>
		public static string cnnstr(string name)
		{
			// ConfigurationManager returns null for a name it doesn't know, so an unknown name
			// throws NullReferenceException here.
			return System.Configuration.ConfigurationManager.ConnectionStrings[name].ConnectionString;
		}

		static string _netver;
		public static string netver
		{
			get
			{
				if (_netver == null) {
					// The Release value under the v4 Full key is mapped to a version with the
					// release number appended; for example, 461808 gives 4.7.2r461808. A missing
					// key or value, or a release below the 4.5 threshold, gives 4.0x.
					var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");

					if (key2 != null) {
						var val = key2.GetValue("Release");

						if (val != null) {
							// The cast expects a DWORD value; a value of another registry type
							// throws InvalidCastException.
							var releaseKey = (int)val;
							_netver = checkfor45plusversion(releaseKey);
							if (_netver != null) {
								_netver += "r" + releaseKey;
							}
						}
					}

					if (_netver == null) {
						_netver = "4.0x";
					}
				}
				return _netver;
			}
		}

		private static string checkfor45plusversion(int releaseKey)
		{
			// Thresholds are checked from the highest down, so the first one not above releaseKey
			// wins.
			if (releaseKey >= 528040)
				return "4.8";
			if (releaseKey >= 461808)
				return "4.7.2";
			if (releaseKey >= 461308)
				return "4.7.1";
			if (releaseKey >= 460798)
				return "4.7";
			if (releaseKey >= 394802)
				return "4.6.2";
			if (releaseKey >= 394254)
				return "4.6.1";
			if (releaseKey >= 393295)
				return "4.6";
			if (releaseKey >= 379893)
				return "4.5.2";
			if (releaseKey >= 378675)
				return "4.5.1";
			if (releaseKey >= 378389)
				return "4.5";
			// This code should never execute. A non-null release key should mean
			// that 4.5 or later is installed.
			return null;
		}
	}
}
