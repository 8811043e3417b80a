using System;
using System.IO;
using System.Reflection;

namespace Jalmevik
{
	/// <summary>
	/// Where the running program lives: its folder and its file name without extension.
	/// </summary>
	public static class NoName
	{
		/// <summary>
		/// The program's own file: the entry assembly (under Mono the process is "mono", so the
		/// process module would name the runtime), else the folder the domain was started from.
		/// </summary>
		public static string ApplicationFullPath
		{
			get
			{
				Assembly entry = Assembly.GetEntryAssembly();
				if (entry != null) return entry.Location;
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
			}
		}

		public static string ApplicationPath
		{
			get { return Path.GetDirectoryName(ApplicationFullPath); }
		}

		public static string ModuleFileName
		{
			get { return Path.GetFileNameWithoutExtension(ApplicationFullPath); }
		}

		/// <summary>
		/// The id in a "[id]name" entry; text without brackets comes back as it is.
		/// </summary>
		public static string GetQuoteID(string text)
		{
			if (text == null) return string.Empty;
			int start = text.IndexOf('[');
			int end = start < 0 ? -1 : text.IndexOf(']', start + 1);
			if (end < 0) return text;
			return text.Substring(start + 1, end - start - 1);
		}
	}
}
