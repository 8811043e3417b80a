using Velvovio.Net;

namespace Jalmevik.Forest
{
	/// <summary>
	/// The gate of every command ForestServer runs: made per request, it is connected (where
	/// a subclass may refuse the call by throwing), asked whether the caller passes the
	/// authentication check (commands marked [PublicCommand] are not asked), and closed at
	/// the end. Its own public parameterless void methods are commands too.
	/// </summary>
	public abstract class ForestToken
	{
		protected IForestConnection __cnn;

		public BrokerRequest Request { get; internal set; }
		public BrokerResponse Response { get; internal set; }

		public void Write(string text)
		{
			Response.Write(text);
		}

		protected internal virtual void OnConnected()
		{
		}

		protected internal virtual void OnClosed()
		{
		}

		/// <summary>True when the caller may run the command.</summary>
		protected internal virtual bool NeedCheckAuthen()
		{
			return true;
		}
	}
}
