using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using g;

namespace Jalmevik
{
	/// <summary>
	/// The server's stores of vendor data (data\&lt;store&gt;.json, one value per key, kept as
	/// given) and the v3 cipher that protects the sys_token rows (parm) between the vendor's
	/// cloud and the server.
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

		/// <summary>
		/// Opens a v3 text: base64 of a 16-byte IV and the AES-256-CBC (PKCS#7) cipher text of
		/// the UTF-8 text, under the SHA-256 of key (the corp's AppSecrect).
		/// </summary>
		public static string v3decrypt(string data, string key)
		{
			byte[] bytes = Convert.FromBase64String(data);
			using (var aes = Aes.Create())
			using (var sha = SHA256.Create())
			{
				var iv = new byte[16];
				Array.Copy(bytes, iv, 16);
				using (ICryptoTransform decryptor = aes.CreateDecryptor(sha.ComputeHash(Encoding.UTF8.GetBytes(key)), iv))
					return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
			}
		}
	}
}
