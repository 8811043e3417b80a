using System.ComponentModel;
using System.Net.Sockets;

namespace g
{
	/// <summary>
	/// The client side of a TcpConnection: connects to host:port on demand and keeps the last
	/// error. The set_error forms return true for success and false for an error.
	/// </summary>
	public class TcpClientConnection : TcpConnection
	{
		public string Host { get; private set; }

		public int Port { get; private set; }

		public int ErrorCode { get; private set; }

		public string ErrorMessage { get; private set; }

		public TcpClientConnection(string host, int port)
		{
			Host = host;
			Port = port;
			ErrorMessage = string.Empty;
		}

		/// <summary>
		/// Connects unless already connected.
		/// </summary>
		public SocketError check_connect()
		{
			if (BaseSocket != null && BaseSocket.Connected && BaseStream != null)
				return SocketError.Success;
			return try_connect();
		}

		public SocketError try_connect()
		{
			Socket s = xapi.create_tcp_socket();
			try
			{
				s.Connect(xapi.create_ipendpoint(Host, Port));
			}
			catch (SocketException ex)
			{
				s.Close();
				return ex.SocketErrorCode;
			}
			set_socket(s);
			set_stream();
			return SocketError.Success;
		}

		public bool set_error()
		{
			ErrorCode = 0;
			ErrorMessage = string.Empty;
			return true;
		}

		public bool set_error(int code)
		{
			return set_error(code, new Win32Exception(code).Message);
		}

		public bool set_error(int code, string message)
		{
			ErrorCode = code;
			ErrorMessage = message;
			return false;
		}

		public bool set_error(SocketError code)
		{
			return set_error((int)code);
		}

		public bool set_error(SocketError code, string message)
		{
			return set_error((int)code, message);
		}
	}
}
