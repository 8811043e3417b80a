using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace Jalmevik.Tests.Smart
{
	/// <summary>
	/// Drives the windows of a program on the X display in DISPLAY (test.sh starts an Xvfb) with
	/// xdotool: finds a window by its title, clicks into it and types.
	/// </summary>
	public static class XDisplay
	{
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
			Xdotool("mousemove --window " + window + " " + x + " " + y + " click 1");
			Thread.Sleep(300);
		}

		/// <summary>Types text (no double quotes) into the focused box, after emptying it.</summary>
		public static void Type(string text)
		{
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
			Rectangle r = Bounds(window);
			var picture = new Bitmap(r.Width, r.Height);
			using (Graphics g = Graphics.FromImage(picture)) g.CopyFromScreen(r.X, r.Y, 0, 0, r.Size);
			return picture;
		}

		public static void Key(string key)
		{
			Xdotool("key " + key);
			Thread.Sleep(300);
		}
	}
}
