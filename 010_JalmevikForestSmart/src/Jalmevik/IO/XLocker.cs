using System;
using System.IO;

namespace Jalmevik.IO
{
	/// <summary>
	/// One running copy of the program: the first holds a lock on the file &lt;program&gt;.lock
	/// beside it until the process ends; a second copy cannot take it. (Mono's named mutexes and
	/// its FileShare are per process; a FileStream lock is the system's.)
	/// </summary>
	public class XLocker
	{
		private static FileStream _file;

		public bool @lock
		{
			get
			{
				if (_file != null) return true;
				FileStream file = null;
				try
				{
					file = new FileStream(Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
					file.Lock(0, 1);
					_file = file;
					return true;
				}
				catch (IOException)
				{
					if (file != null) file.Close();
					return false;
				}
			}
		}
	}
}
