using System;

namespace g
{
	/// <summary>
	/// Log levels as one bit each, a higher bit being more severe (syslog order), so that
	/// xlog.get_least_flags can turn a level into the mask of it and all above.
	/// </summary>
	[Flags]
	public enum xloglevel : byte
	{
		none = 0,
		debug = 1,
		info = 2,
		notice = 4,
		warning = 8,
		err = 16,
		crit = 32,
		alert = 64,
		emerg = 128,
	}
}
