using System;
using System.IO;

namespace Jalmevik.IO
{
	/// <summary>
	/// One running copy of the program: the first holds the lock file &lt;program&gt;.lock beside it
	/// open without sharing until the process ends; a second copy cannot open it. (Mono's named
	/// mutexes are per process, so they cannot do this.)
	/// </summary>
	public class XLocker
	{
		private static FileStream _file;

		public bool @lock
		{
			get
			{
				if (_file != null) return true;
				try
				{
					_file = new FileStream(Path.Combine(NoName.ApplicationPath, NoName.ModuleFileName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
					return true;
				}
				catch (IOException)
				{
					return false;
				}
			}
		}
	}
}
