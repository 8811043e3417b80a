namespace g
{
	/// <summary>
	/// What a TcpConnectionHandler hands itself back to when its connection is done.
	/// </summary>
	public interface itcpslistenerforserver
	{
		void RecycleServer(TcpConnectionHandler handler);
	}
}
