using System;

namespace Jalmevik
{
	/// <summary>
	/// An error the server reports to its caller as a message, not as a fault.
	/// </summary>
	public class ServerWarningException : Exception
	{
		public ServerWarningException(string message) : base(message) { }
	}

	/// <summary>
	/// An error a client shows to its user as a message.
	/// </summary>
	public class WarningException : Exception
	{
		public WarningException(string message) : base(message) { }
	}

	/// <summary>
	/// A failure of the suite's own logic (an exchange or a connection that cannot go on).
	/// </summary>
	public class ForestException : Exception
	{
		public ForestException(string message) : base(message) { }
	}

	/// <summary>
	/// A failure that stops a whole batch, not only the item at hand.
	/// </summary>
	public class FatalException : Exception
	{
		public FatalException(string message) : base(message) { }
	}
}
