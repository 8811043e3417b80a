using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Jalmevik
{
	/// <summary>The program's start-up: its title and the Windows Forms defaults.</summary>
	public static class F
	{
		public static string Title = string.Empty;

		public static void Init(string title)
		{
			Title = title;
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
		}
	}

	/// <summary>
	/// One instance of the program: @lock is true when this process holds the lock file
	/// "&lt;module&gt;.lock" beside the program (written with its process id), false when another
	/// live process holds it.
	/// </summary>
	public class xlocker
	{
		public bool @lock
		{
			get
			{
				string file = Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".lock");
				int own = Process.GetCurrentProcess().Id, pid;
				if (File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out pid) && pid != own)
				{
					try
					{
						if (!Process.GetProcessById(pid).HasExited) return false;
					}
					catch (ArgumentException) { }
				}
				File.WriteAllText(file, own.ToString());
				return true;
			}
		}
	}

	/// <summary>Message boxes of the program.</summary>
	public static class MsgBox
	{
		public static DialogResult Show(string text)
		{
			return MessageBox.Show(text, F.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		public static DialogResult ShowError(string text)
		{
			return MessageBox.Show(text, F.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}

	public static class LongExtensions
	{
		public static int ToInt(this long value)
		{
			return checked((int)value);
		}
	}
}

namespace Jalmevik.FWS
{
	/// <summary>
	/// The program's text encoding: GBK (code page 936), the encoding of its print styles, bank
	/// buffers and card data; init names another (an Encoding, a name or a code page).
	/// </summary>
	public static class fencodings
	{
		public static Encoding Default = Encoding.Default;

		public static void init(object encoding)
		{
			if (encoding is Encoding) Default = (Encoding)encoding;
			else if (encoding is int) Default = Encoding.GetEncoding((int)encoding);
			else Default = Encoding.GetEncoding(encoding as string ?? "GBK");
		}
	}
}
