using System;
using System.Runtime.InteropServices;

namespace g
{
	/// <summary>
	/// Declares user32 imports for sending window messages, finding child windows and hiding the
	/// caret, plus a helper that sets a native window's text.
	/// </summary>
	public static class xwin32
	{
		public const int WM_SETREDRAW = 11;
		public const int WM_SETTEXT = 12;

		[DllImport("user32", EntryPoint = "SendMessage")]
		public static extern int SendMessage(IntPtr hwnd, int msg, int wparam, IntPtr lparam);

		[DllImport("user32", EntryPoint = "SendMessage")]
		public static extern int SendMessage(IntPtr hwnd, int msg, int wparam, String lparam);

		[DllImport("user32", EntryPoint = "FindWindowEx")]
		public static extern IntPtr FindWindow(
			IntPtr hwndparent,	// parent-window handle 
			IntPtr hwndchildafter,	// child window handle
			String cls,	// window class name
			String caption);	// window text

		[DllImport("user32", EntryPoint = "HideCaret")]
		public static extern int HideCaret(IntPtr hwnd);

		public static bool SetWindowText(IntPtr hwnd, string text)
		{
			// WM_SETTEXT returns 1 when the text is set, so any other result maps to false.
			return SendMessage(hwnd, WM_SETTEXT, 0, text) == 1;
		}
	}
}
