/*
 * TunoClient sends action requests to a hub over a raw TCP socket and returns the response.
 * request connects lazily in two steps: it opens the socket, then sends a Connect frame naming the
 * corp, branch and serv destination, reconnecting if the hub redirects. It then copies
 * RequestHeaders into the request, sends the head and body, reads the response head, and records
 * its status and headers. GetString, GetFile and PutFile all go through request and differ only in
 * how the body goes out and how the response is read back. The socket and _connected are shared
 * state; Close clears both, so the next request reconnects.
 */
using Velvovio;
using Velvovio.Logging;
using Veldavio;
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace Tuno
{
	/// <summary>
	/// 调用主办方开放API的客户端使用.
	/// </summary>
	public class TunoClient : ILogger, IDisposable
	{
		/// <summary>
		/// Set to null when a request starts and replaced by a copy of the response head's headers
		/// once that head is read, so it stays null if no head arrived.
		/// </summary>
		public VeldavioHeaders ResponseHeaders { get; private set; }

		/// <summary>
		/// -1 leaves the response's own read timeout unchanged; any other value is copied to each
		/// response before reading.
		/// </summary>
		public int ReadTimeout { get; set; } = -1;

		/// <summary>
		/// Reset to None at the start of every request and set only after a response head has been
		/// read.
		/// </summary>
		public VeldavioStatusCode LastStatusCode { get; private set; }

		/// <summary>
		/// Copied into every request, and entries persist, so a FileName set by GetFile or PutFile
		/// is also sent with later calls until it is overwritten.
		/// </summary>
		public VeldavioHeaders RequestHeaders { get; } = new VeldavioHeaders();

		LoggerWrapper _logger;
		public LogLevel LogLevel { get; set; }

		Socket _socket;
		Uri _uri;
		int _corpid, _branchid;
		string _servid;


		/// <summary>
		/// True only after the hub accepted the Connect frame without redirecting; request
		/// reconnects whenever it is false.
		/// </summary>
		bool _connected;

		/// <summary>
		/// A null host or a zero port falls back to the defaults; no connection is opened until the
		/// first request.
		/// </summary>
		public TunoClient(int corpid, int branchid, string servid, string hubhost = null, int hubport = 0)
		{
			_logger = new LoggerWrapper();
			if (hubhost == null) {
				hubhost = "hub.example";
			}
			if (hubport == 0) {
				hubport = 3011;
			}
			this._uri = TunoHelper.BuildWsUri(hubhost, hubport);
			this._corpid = corpid;
			this._branchid = branchid;
			this._servid = servid;

		}

		public string GetString(string action, string content = null)
		{
			// A null content sends no body, so BodyLength becomes 0.
			var bodybytes = content == null ? null : Encoding.UTF8.GetBytes(content);
			var res = request(action, bodybytes);
			return res.Read();
		}

		public void GetFile(string serverfilename, string localfilename, Action<VeldavioResponse.ProgressStage, long> progress = null)
		{
			RequestHeaders["FileName"] = serverfilename;
			_logger.LogDebug("GetFile", "receiving file " + serverfilename);
			var res = request("open/getfile");

			res.ReadFile(localfilename, progress);
		}

		public string PutFile(string localfilename, string serverfilename)
		{
			RequestHeaders["FileName"] = serverfilename;

			// The callback replaces the normal body send and streams the file straight to the
			// socket after the request head.
			var res = request("open/putfile", null, socket => {
				using (var stream = File.OpenRead(localfilename)) {
					var filelength = stream.Length;
					Console.WriteLine("uploading file " + localfilename + "...");
					var buff = new byte[4096];

					var total = 0;
					// Example: a 10000-byte file goes out as 4096, 4096 and 1808 bytes; the loop
					// also stops if the read or send returns 0, and the check below then throws.
					while (total < filelength) {
						var n = stream.Read(buff, 0, buff.Length);
						if (n == 0) {
							break;
						}
						n = socket.Send(buff, Math.Min(buff.Length, (int)(filelength - total)));
						if (n == 0) {
							break;
						}

						total += n;
					}

					if (total == filelength) {
						Console.WriteLine("OK");
					} else {
						throw new Exception("uncompleted");
					}
				}
			});
			return res.Read();
		}

		public void Close()
		{
			// Does nothing when already closed; clearing _connected makes the next request run
			// connect again.
			if (_socket != null) {
				_socket.TryClose();
				_socket = null;
				_connected = false;

				_logger.LogDebug("socket closed");
			}
		}

		public void Dispose()
		{
			Close();
			GC.SuppressFinalize(this);
		}

		public void Log(LogLevel level, string source, string category, params object[] args)
		{
			_logger.Log(level, source, category, args);
		}

		/// <summary>
		/// The order matters because the Connect frame is written to the socket that socketconnect
		/// has just opened.
		/// </summary>
		void connect()
		{
			// step 1. connect Socket
			socketconnect();

			// step 2. Veldavio connect
			tunoconnect();
		}

		const int __connect_retry_times = 3;
		int _connect_retry_times;
		/// <summary>
		/// Makes up to three attempts, closing any earlier socket each time; inside the loop the
		/// counter reads 2, 1, 0, so only a failure on the third attempt is rethrown.
		/// </summary>
		void socketconnect()
		{
			_connect_retry_times = __connect_retry_times;
			while (_connect_retry_times-- > 0) {
				this.Close();
				_logger.LogVerbose(string.Format("connecting to {0}:{1} ...", _uri.Host, _uri.Port));
				try {
					_socket = SocketEx.Connect(_uri.Host, _uri.Port);
					// Log lines after this carry the local endpoint as their source, which
					// identifies this connection.
					_logger.Source = _socket.LocalEndPoint.ToString();
					_logger.LogInformation("++++ CONNECTED", _socket.RemoteEndPoint);
				} catch {
					if (_connect_retry_times == 0)
						throw;
					continue;
				}
				break;
			}
		}

		void tunoconnect()
		{
			// step 3. Veldavio body
			var destid = new DestServ(_corpid, _branchid, _servid);

			// The Connect frame body is a zero byte followed by the destination ID; Finish
			// completes the frame before it is sent.
			var bs = TunoFrame.Create(TunoAction.Connect, false, 1024);
			bs.WriteByte(0);
			bs.Write(destid.ID);
			TunoFrame.Finish(bs);

			this._socket.Send(bs.Buffer, 0, bs.Length);

			// The reply is taken from a single Receive into the same buffer, overwriting the
			// request bytes.
			var readc = _socket.Receive(bs.Buffer);// 回应连接到目标
			var _reply = BufferStream.Attach(bs.Buffer, 0, readc);

			// Skips the first four reply bytes to reach the status; a positive status carries an
			// error text and throws, and any other value counts as success.
			_reply.Position = 4;
			var sta = _reply.ReadInt16();
			if (sta > 0) {// 报错
				_connected = false;
				var err = _reply.ReadString();
				throw new TunoException(string.Format("{0}({1})", err, sta));
			} else {
				var flags = _reply.ReadByte();
				var isredirect = 0 != (flags & 0x01);
				if (!isredirect) {
					_connected = true;
					_logger.LogInformation("Veldavio connected");
				} else {
					var host = _reply.ReadString();
					// Going through ushort keeps ports above 32767 positive; for example, a raw -1
					// becomes 65535.
					var port = (int)(ushort)_reply.ReadInt16();
					_logger.LogInformation(string.Format("Router redirected: {0}:{1}", host, port));
					// reconnting
					Close();
					_logger.Source = null;
					_logger.LogDebug(string.Format("redirecting -> {0}:{1}", host, port));
					_uri = TunoHelper.BuildWsUri(host, port);
					// connect reopens the socket to the redirected host and sends Connect again,
					// so a chain of redirects recurses until a hub accepts.
					connect();
				}
			}
		}

		void websocketConnect()
		{
			if (!WebSocket.ClientShake(_socket, _uri))
				throw new WebSocketException("shake failed");
			var destid = new DestServ(_corpid, _branchid, _servid);

			var bs = TunoHelper.CreateStream(TunoAction.Connect, false, true);
			bs.Write(destid.ID);
			WebSocket.Send(_socket, true, bs);
			_logger.LogVerbose("waiting pipe to " + destid.ID + " via Router ...");

			// 响应消息callback
			var reply = WebSocket.Receive(_socket);
			if (reply == null)
				throw new WebSocketException("connect failed");
			var rs = BufferStream.Attach(reply);
			rs.ReadByte();
			rs.ReadByte();

			TunoHelper.CheckStatus(rs, () => _connected = false); //Status

			var rflags = rs.ReadByte(); // Flags: 是否需要重定向
			var isRedirect = 0 != (rflags & 0x01);
			if (isRedirect) {
				var host = rs.ReadString();
				var port = (ushort)rs.ReadInt16();
				_logger.LogInformation(string.Format("Router redirected: {0}:{1}", host, port));

				// reconnting
				Close();
				_logger.Source = null;
				_logger.LogDebug(string.Format("redirecting -> {0}:{1}", host, port));
				_uri = TunoHelper.BuildWsUri(host, port);
				connect();
			} else {
				_connected = true;
				_logger.LogInformation("Veldavio connected");
			}
		}

		VeldavioResponse request(string action, byte[] body = null, Action<Socket> sendbody = null)
		{
			// Connects on the first call, or after Close or a Connect that did not succeed.
			if (_socket == null || !_connected) {
				connect();
			}

			_logger.LogInformation("sending Veldavio request...");
			LastStatusCode = VeldavioStatusCode.None;
			ResponseHeaders = null;
			var req = new VeldavioRequest {
				BaseSocket = this._socket,
				Action = action,
			};
			req.BodyLength = body == null ? 0 : body.Length;
			foreach (var k in RequestHeaders) {
				req.Headers[k] = RequestHeaders[k];
			}
			try {
				// If writing the head raises a SocketException, the client reconnects once and
				// resends the head on the new socket; a second failure propagates.
				req.sendhead(true);
			} catch (SocketException) {
				_logger.LogInformation("socket reconnecting...");
				connect();

				req.BaseSocket = this._socket;
				req.sendhead(false);
			}

			// When a sendbody callback is given, it is used instead of body.
			if (sendbody != null) {
				sendbody(req.BaseSocket);
			} else {
				if (body != null && body.Length != 0) {
					req.BaseSocket.Send(body, body.Length);
				}
			}

			_logger.LogInformation("getting Veldavio response...");
			var res = new VeldavioResponse {
				BaseSocket = req.BaseSocket
			};
			if (ReadTimeout != -1) {
				res.ReadTimeout = ReadTimeout;
			}

			//get RESPONSE_HEADER
			var headok = res.readhead(true);
			// Returns null when no response head could be read, leaving ResponseHeaders null and
			// LastStatusCode None.
			if (!headok) {
				return null;
			}
			ResponseHeaders = new VeldavioHeaders();
			foreach (var k in res.Headers) {
				ResponseHeaders[k] = res.Headers[k];
			}
			LastStatusCode = res.StatusCode;

			_logger.LogInformation(string.Format("Veldavio result {0} {1} {2:#,0}", res.StatusCode, res.Headers.Count, res.BodyLength));

			return res;
		}
	}
}
