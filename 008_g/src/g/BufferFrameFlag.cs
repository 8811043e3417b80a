using System;

namespace g
{
	/// <summary>
	/// The option byte of a ustp data frame.
	/// </summary>
	[Flags]
	public enum BufferFrameFlag : byte
	{
		compress = 1,
		encrypt = 2,
		hasheaders = 4,
	}
}
