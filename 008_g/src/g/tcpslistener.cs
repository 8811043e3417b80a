using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace g
{
	/// <summary>
	/// Accepts TCP connections and hands each to a handler of type T on the thread pool; a handler
	/// comes back through RecycleServer when its connection ends and serves the next one.
	/// </summary>
	public class tcpslistener<T> : itcpslistenerforserver where T : TcpConnectionHandler, new()
	{
		readonly xpool<T> _handlers = new xpool<T>(16);
		Socket _socket;

		public IPEndPoint LocalEndPoint
		{
			get { return _socket.LocalEndPoint as IPEndPoint; }
		}

		public void Start(IPEndPoint ep)
		{
			_socket = xapi.create_tcp_socket();
			_socket.Bind(ep);
			_socket.Listen(100);
			new Thread(accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			xapi.close_socket(_socket, true);
		}

		public void RecycleServer(TcpConnectionHandler handler)
		{
			_handlers.Push((T)handler);
		}

		void accept()
		{
			for (; ; )
			{
				Socket s;
				try
				{
					s = _socket.Accept();
				}
				catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
				{
					return;
				}
				T handler = _handlers.Pop();
				handler.set_socket(s);
				handler.set_stream();
				ThreadPool.QueueUserWorkItem(handler.Work, this);
			}
		}
	}
}
