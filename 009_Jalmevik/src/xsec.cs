using System;
using System.IO;
using g;

namespace Jalmevik
{
	/// <summary>
	/// The server's stores of vendor data (data\&lt;store&gt;.json, one value per key, kept as
	/// given) and the vendor's token cipher. The cipher (v3) is not in the code: v3decrypt
	/// refuses, so tokens only it could open stay closed.
	/// </summary>
	public static class xsec
	{
		private static readonly object Lock = new object();

		private static string StoreFile(string store)
		{
			return Path.Combine(NoName.ApplicationPath, "data", store + ".json");
		}

		public static string getstore(string store, string key)
		{
			lock (Lock)
			{
				string file = StoreFile(store);
				var values = File.Exists(file) ? xjson.to_object(File.ReadAllText(file)) as xdic : null;
				return values == null ? string.Empty : values.GetString(key);
			}
		}

		public static void setstore(string store, string key, string value)
		{
			lock (Lock)
			{
				string file = StoreFile(store);
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				var values = (File.Exists(file) ? xjson.to_object(File.ReadAllText(file)) as xdic : null) ?? new xdic();
				values[key] = value;
				File.WriteAllText(file, xjson.to_string(values));
			}
		}

		public static string v3decrypt(string data, string key)
		{
			throw new NotSupportedException("v3 token cipher not available");
		}
	}
}
