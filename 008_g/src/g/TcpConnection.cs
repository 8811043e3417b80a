/*
 * Holds the pieces of one TCP connection for subclasses: the socket, a NetworkStream over it,
 * reader and writer streams that subclasses assign, a work buffer and scratch memory streams.
 * Internal callers set the socket first and then build the stream, because set_socket clears any
 * earlier stream and set_stream reads BaseSocket.
 */
using System.IO;
using System.Net.Sockets;
namespace g
{
	public class TcpConnection
	{
		///-----------------------------------------------------------------------
		/// <summary>
		/// コンストラクタ
		/// </summary>
		public TcpConnection()
		{
			// Each connection gets its own 4096-byte buffer; its setter is private, so subclasses
			// can use it but not replace it.
			_buffer = new byte[4096];
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 基本ソケット
		/// </summary>
		public Socket BaseSocket
		{
			get { return _socket;        }
			private set {_socket = value;}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 基本ストリーム
		/// </summary>
		public NetworkStream BaseStream
		{
			get { return _stream;        }
			private set {_stream = value;}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 読み込み用ストリーム
		/// </summary>
		public Stream Reader
		{
			get { return _reader;        }
			protected set {_reader = value;}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 書き込み用ストリーム
		/// </summary>
		public Stream Writer
		{
			get { return _writer;        }
			protected set {_writer = value;}
		}

		///-----------------------------------------------------------------------
		/// <summary>
		/// 通信データ用ストリーム
		/// </summary>
		protected byte[] _buffer
		{
			get { return __buffer;  }
			private set {__buffer = value;}
		}

		///-----------------------------------------------------------------------
		protected virtual void OnOpen(){}

		protected virtual void OnClose(){}

		///-----------------------------------------------------------------------
		internal void set_socket(Socket sck)
		{
			BaseSocket = sck;
			// Dropping the stream keeps one built for a previous socket from staying paired with
			// the new socket; set_stream must follow.
			BaseStream = null;
		}

		///-----------------------------------------------------------------------
		internal void set_stream()
		{
			// Passing false leaves ownership of the socket with this object, so closing the stream
			// does not close BaseSocket.
			BaseStream = new NetworkStream(BaseSocket,false);
		}

		//-----------------------------------------------------------------------
		protected internal static void use_stream(ref MemoryStream ms)
		{
			// Lets a scratch field such as _memory_send be reused across messages: a null field
			// gets a new stream, an existing one is truncated to zero, and either way writing
			// starts at position 0.
			if(ms == null){
				ms = new MemoryStream();
			}else{
				ms.SetLength(0);
			}
			ms.Position = 0;
		}

		//===============================================================================
		// メンバ変数

			private    Socket        _socket;
			private    NetworkStream _stream;
			private    Stream        _reader;
			private    Stream        _writer;
			private    byte[]          __buffer;

		//===============================================================================
		// メンバ変数(仮)

			protected MemoryStream _memory_input    = null;
			protected MemoryStream _memory_output   = null;
			protected MemoryStream _memory_encrypt  = null;
			protected MemoryStream _memory_compress = null;
			protected MemoryStream _memory_send     = null;
	}
}
