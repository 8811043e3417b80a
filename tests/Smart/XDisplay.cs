using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;

namespace Jalmevik.Tests.Smart
{
	/// <summary>
	/// Drives the windows of a program on the X display in DISPLAY (test.sh starts an Xvfb) with
	/// xdotool: finds a window by its title, clicks into it and types. Each click, key and picture
	/// waits until the program waits for input, as a user waits for the screen to settle.
	/// </summary>
	public static class XDisplay
	{
		/// <summary>The program driven (Smart.exe under Mono), whose input the clicks and keys wait for.</summary>
		public static Process Program;

		/// <summary>The program's process and the stack pointer of the message loop it last waited in.</summary>
		static int _pid;
		static ulong _loop;

		/// <summary>
		/// Waits until the program's window thread (its main thread) waits for input: asleep in
		/// Mono's message loop, which polls its X connection and wake pipe (poll, 2 descriptors).
		/// A handler that pumps messages (Smart's lists call Application.DoEvents) sleeps in the
		/// same poll, deeper in the stack than the loop that ran it, and takes the next key before
		/// it has put the focus where that key belongs. So the poll must be the one of the loop
		/// that took the last input, or of an outer one (its window closed), for a moment; deeper
		/// (a window opened), it must stay untouched for longer than such a handler runs.
		/// </summary>
		static void Settle()
		{
			if (Program == null || Program.HasExited) return;
			if (Program.Id != _pid)
			{
				_pid = Program.Id;
				_loop = 0;
			}
			string task = "/proc/" + _pid + "/task/" + _pid + "/";
			ulong waiting = 0;
			DateTime since = DateTime.Now;
			for (DateTime end = since.AddSeconds(60); DateTime.Now < end; Thread.Sleep(20))
			{
				string[] call;
				string state;
				try
				{
					call = File.ReadAllText(task + "syscall").Split(' ');
					state = File.ReadAllText(task + "stat");
				}
				catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return; }
				// poll (7) of 2 descriptors, asleep (S): its stack pointer
				ulong at = call.Length > 7 && call[0] == "7" && call[2] == "0x2" && state.Substring(state.LastIndexOf(')') + 2, 1) == "S"
					? Convert.ToUInt64(call[7].Trim(), 16) : 0;
				if (at == 0 || at != waiting)
				{
					waiting = at;
					since = DateTime.Now;
				}
				else if ((DateTime.Now - since).TotalMilliseconds >= (_loop != 0 && at >= _loop ? 60 : 600))
				{
					_loop = at;
					return;
				}
			}
			_loop = 0;
		}

		static string Xdotool(string args)
		{
			var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		static string[] Shown()
		{
			return Xdotool("search --onlyvisible --name .").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>Whether the window is (still) shown, waited for at most seconds.</summary>
		public static bool IsShown(string window, bool shown, int seconds = 20)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
				if (Array.IndexOf(Shown(), window) >= 0 == shown) return shown;
			return !shown;
		}

		/// <summary>
		/// The id of a shown window titled title (Mono names each control's window by its text
		/// too); null when none shows up within the time.
		/// </summary>
		public static string Find(string title, int seconds = 60)
		{
			for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
				foreach (string id in Shown())
					if (Xdotool("getwindowname " + id).TrimEnd('\n') == title) return id;
			return null;
		}

		public static void Click(string window, int x, int y)
		{
			Settle();
			Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");
		}

		/// <summary>Types text (no double quotes) into the focused box, after emptying it.</summary>
		public static void Type(string text)
		{
			Settle();
			Xdotool("key End");
			Xdotool("key --repeat 20 BackSpace");
			Xdotool("type --delay 30 \"" + text + "\"");
		}

		/// <summary>The window's place and size on the screen.</summary>
		public static Rectangle Bounds(string window)
		{
			var v = new System.Collections.Generic.Dictionary<string, int>();
			foreach (string line in Xdotool("getwindowgeometry --shell " + window).Split('\n'))
				if (line.IndexOf('=') > 0) v[line.Split('=')[0]] = int.Parse(line.Split('=')[1]);
			return new Rectangle(v["X"], v["Y"], v["WIDTH"], v["HEIGHT"]);
		}

		/// <summary>What the window shows, as a picture of the screen.</summary>
		public static Bitmap Capture(string window)
		{
			Settle();
			Rectangle r = Bounds(window);
			var picture = new Bitmap(r.Width, r.Height);
			using (Graphics g = Graphics.FromImage(picture)) g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size);
			return picture;
		}

		public static void Key(string key)
		{
			Settle();
			Xdotool("key " + key);
		}
	}
}
