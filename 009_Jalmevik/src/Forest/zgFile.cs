using System;

namespace Jalmevik.Forest
{
	/// <summary>
	/// A file's name, folder and last write time.
	/// </summary>
	public class zgFile
	{
		public string Name;
		public string path;
		public DateTime moditime;
	}
}
