/*
 * Opens a raw socket to the hub, asks for a pipe to the service named by corp, branch and service
 * ID, and follows any redirect the hub sends back. Once the pipe is up, Veldavio requests are sent
 * over it. request connects lazily, copies the request headers, and sends the head and then the
 * body. It then reads the response head and publishes its headers and status code. GetString,
 * GetFile and PutFile are thin wrappers over request. _socket and _connected are the shared state:
 * Close clears both, so the next request runs the full connect again.
 */
using Velvovio;
using Velvovio.Logging;
using Veldavio;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.IO;
using WebSocketException = System.Net.WebSockets.WebSocketException;
namespace Tuno
{
    public class TunoClient : ILogger, IDisposable
    {
        private Socket _socket;
        /// <summary>
        /// Starts as the hub address from the constructor and is replaced by each redirect target,
        /// so later reconnects go straight to the last host the hub named.
        /// </summary>
        private Uri _uri;
        /// <summary>
        /// Set true only when the hub accepts the Connect frame without a redirect; request
        /// reconnects whenever it is false or there is no socket.
        /// </summary>
        private bool _connected;
        private LoggerWrapper _logger;
        private int _corpid, _branchid;
        private string _servid;

        /// <summary>
        /// A null hubhost and a zero hubport fall back to the TunoSocket defaults independently, so
        /// passing only a host still uses the default port. No connection is made here; the first
        /// request connects.
        /// </summary>
        public TunoClient(int corpid, int branchid, string servid, string hubhost = null, int hubport = 0)
        {
            _logger = new LoggerWrapper();
            if (hubhost == null)
            {
                hubhost = TunoSocket.default_tuno_host;
            }
            if (hubport == 0)
            {
                hubport = TunoSocket.default_tuno_port;
            }
            _uri = TunoHelper.BuildWsUri(hubhost, hubport);
            _corpid = corpid;
            _branchid = branchid;
            _servid = servid;
        }

        /// <summary>
        /// Set to null at the start of every request and replaced by a fresh copy once a response
        /// head is read, so it reflects only the latest call and stays null if no head arrived.
        /// </summary>
        public Veldavio.VeldavioHeaders ResponseHeaders
        {
            get;
            private set;
        }

        /// <summary>
        /// Reset to None at the start of each request and set from the response head; it stays None
        /// when no head was read.
        /// </summary>
        public VeldavioStatusCode LastStatusCode
        {
            get;
            private set;
        }

        /// <summary>
        /// Number of socket connect attempts per socketconnect; _connect_retry_times is the
        /// countdown copy used by the loop.
        /// </summary>
        private const int __connect_retry_times = 3;
        private int _connect_retry_times;
        /// <summary>
        /// Content is sent as UTF-8 bytes in the request body, with no body when it is null; the
        /// result is the response body as returned by Read.
        /// </summary>
        public string GetString(string action, string content = null)
        {
            byte[] post = content == null ? null : Encoding.UTF8.GetBytes(content);
            var response = request(action, post);
            return response.Read();
        }

        public LogLevel LogLevel
        {
            get;
            set;
        }

        /// <summary>
        /// While left at Infinite, the response keeps its own read timeout; any other value, in
        /// milliseconds, is copied onto each response.
        /// </summary>
        public int ReadTimeout { get; set; } = Timeout.Infinite;

        /// <summary>
        /// Copied into every request and never cleared here, so a header such as FileName set by
        /// GetFile or PutFile is sent again with later requests until the caller overwrites or
        /// removes it.
        /// </summary>
        public Veldavio.VeldavioHeaders RequestHeaders { get; } = new VeldavioHeaders();

        /// <summary>
        /// The server-side name travels in the FileName request header; ReadFile writes the
        /// open/getfile response body to localfilename and reports through progress when it is
        /// given.
        /// </summary>
        public void GetFile(string serverfilename, string localfilename, Action<Veldavio.VeldavioResponse.ProgressStage, long> progress = null)
        {
            RequestHeaders["FileName"] = serverfilename;
            _logger.LogDebug("GetFile", "receiving file " + serverfilename);
            var response = request("open/getfile");
            response.ReadFile(localfilename, progress);
        }

        public string PutFile(string localfilename, string serverfilename)
        {
            RequestHeaders["FileName"] = serverfilename;
            // Instead of a byte array, this callback streams the file to the socket right after
            // the request head, through a 4096-byte buffer.
            var response = request("open/putfile", null, socket =>
            {
                using (var fr = File.OpenRead(localfilename))
                {
                    long totalcount = fr.Length;
                    Console.WriteLine("uploading file " + localfilename + "...");
                    byte[] buffer = new byte[4096];
                    int total = 0;
                    // Loops until the file length has been sent. A zero read or a zero send ends
                    // it early, and the check below then throws, so request fails before any
                    // response is read.
                    while (total < totalcount)
                    {
                        int actual = fr.Read(buffer, 0, buffer.Length);
                        if (actual == 0) { break; }
                        // The count sent is the smaller of the buffer size and the bytes still
                        // due. For example, a 10,000-byte file goes out as 4096, 4096, then 1808.
                        actual = socket.Send(buffer, Math.Min(buffer.Length, (int)(totalcount - total)));
                        if (actual == 0) { break; }
                        total += actual;
                    }
                    if (total == totalcount)
                    {
                        Console.WriteLine("OK");
                    }
                    else
                    {
                        throw new Exception("uncompleted");
                    }
                }
            });
            return response.Read();
        }
        /// <summary>
        /// Does nothing when no socket is open; otherwise it closes the socket and clears
        /// _connected, so the next request runs socketconnect and tunoconnect again.
        /// </summary>
        public void Close()
        {
            if (_socket != null)
            {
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

        #region private method

        /// <summary>
        /// The order matters because tunoconnect writes to the socket that socketconnect just
        /// opened. A redirect inside tunoconnect calls back into connect, so a chain of redirects
        /// recurses once per hop.
        /// </summary>
        private void connect()
        {
            socketconnect();
            tunoconnect();
        }

        private void socketconnect()
        {
            // Trace with 3: the post-decrement test passes for 3, 2 and 1, giving exactly three
            // attempts. After the third failure the counter is 0 and the exception is rethrown.
            _connect_retry_times = __connect_retry_times;
            while (_connect_retry_times-- > 0)
            {
                // Each attempt first drops any previous socket, so a new connection always
                // replaces the old one.
                Close();
                _logger.LogVerbose(string.Format("connecting to {0}:{1} ...", _uri.Host, _uri.Port));
                try
                {
                    _socket = SocketEx.Connect(_uri.Host, _uri.Port);
                    // Log lines after this carry the local endpoint as their source; a redirect
                    // sets the source back to null.
                    this._logger.Source = _socket.LocalEndPoint.ToString();
                    _logger.LogInformation("++++ CONNECTED", _socket.RemoteEndPoint);
                    return;
                }
                catch
                {
                    if (_connect_retry_times == 0)
                    {
                        throw;
                    }
                }
            }
        }

        private void tunoconnect()
        {
            // The Connect frame is the 4-byte header, a zero byte, then the destination ID; Finish
            // then writes the payload length into bytes 2 and 3.
            DestServ dest = new DestServ(_corpid, _branchid, _servid);
            var bs = TunoFrame.Create(TunoAction.Connect, false);
            bs.WriteByte(0);
            bs.Write(dest.ID);
            TunoFrame.Finish(bs);
            _socket.Send(bs.Buffer, 0, bs.Length);

            // The reply is read into the same buffer, so the whole frame must fit in the 1024
            // bytes that TunoFrame.Create allocated.
            int actual = TunoFrame.Receive(_socket, bs.Buffer);
            var bsbuf = BufferStream.Attach(bs.Buffer, 0, actual);
            // Skips the 4-byte header to the status. Only a positive status counts as a refusal,
            // and its message text and code go into the TunoException.
            bsbuf.Position = 4;
            int status = bsbuf.ReadInt16();
            if (status > 0)
            {
                _connected = false;
                string msg = bsbuf.ReadString();
                throw new TunoException(string.Format("{0}({1})", msg, status));
            }

            // Only the low bit of the flags byte is used: 0 means accepted, and 1 means a redirect
            // with a host string and port following.
            int redirect = bsbuf.ReadByte() & 0x01;
            if (redirect == 0)
            {
                _connected = true;
                _logger.LogInformation("Veldavio connected");
            }
            else
            {
                string host = bsbuf.ReadString();
                // The 16-bit port is cast to ushort so that ports above 32767 do not come out
                // negative.
                int port = (ushort)bsbuf.ReadInt16();
                _logger.LogInformation(string.Format("Router redirected: {0}:{1}", host, port));
                Close();
                this._logger.Source = null;
                _logger.LogDebug(string.Format("redirecting -> {0}:{1}", host, port));
                _uri = TunoHelper.BuildWsUri(host, port);
                // Reconnects to the new address from scratch; the nested tunoconnect sets
                // _connected, not this one.
                connect();
            }
        }

        private void websocketConnect()
        {
            if (!WebSocket.ClientShake(_socket, _uri))
                throw new WebSocketException("shake failed");

            DestServ dest = new DestServ(_corpid, _branchid, _servid);
            BufferStream bs = TunoHelper.CreateStream(TunoAction.Connect, false, true);  //Mini
            bs.Write(dest.ID);
            WebSocket.Send(_socket, true, bs);

            _logger.LogVerbose("waiting pipe to " + dest.ID + " via Router ...");
            byte[] buffer = WebSocket.Receive(_socket);
            if (buffer == null)
                throw new WebSocketException("connect failed");
            var br = BufferStream.Attach(buffer);
            br.ReadByte();
            br.ReadByte();   //mini-header

            TunoHelper.CheckStatus(br, () => _connected = false);

            int redirect = br.ReadByte() & 0x01;  //'1' - redirect
            if (redirect == 0)  //Accepted
            {
                _connected = true;
                _logger.LogInformation("Veldavio connected");
            }
            else  //redirect
            {
                string host = br.ReadString();
                int port = (ushort)br.ReadInt16();
                _logger.LogInformation(string.Format("Router redirected: {0}:{1}", host, port));
                Close();
                this._logger.Source = null;
                _logger.LogDebug(string.Format("redirecting -> {0}:{1}", host, port));
                _uri = TunoHelper.BuildWsUri(host, port);
                connect();
            }
        }
        #endregion

        #region private 

        private Veldavio.VeldavioResponse request(string action, byte[] body = null, Action<Socket> sendbody = null)
        {
            if (_socket == null || !_connected)
            {
                // Connects lazily: the first call, and any call after Close or a refused connect,
                // runs socketconnect and tunoconnect first.
                connect();
            }

            _logger.LogInformation("sending Veldavio request...");
            LastStatusCode = VeldavioStatusCode.None; //default
            ResponseHeaders = null;


            var request = new VeldavioRequest
            {
                BaseSocket = _socket,
                Action = action,
            };
            request.BodyLength = body == null ? 0 : body.Length;
            foreach (string key in RequestHeaders)
            {
                request.Headers[key] = RequestHeaders[key];
            }
            // If sending the head throws a SocketException, the pipe is rebuilt once and the head
            // is resent on the new socket; a second failure propagates. The body follows only
            // after this, so it goes to the socket that took the head.
            try
            {
                request.sendhead(true);
            }
            catch (SocketException)
            {
                _logger.LogInformation("socket reconnecting...");
                connect();
                request.BaseSocket = _socket;
                request.sendhead(false);
            }
            if (sendbody != null)
            {
                sendbody(request.BaseSocket);
            }
            else
            {
                if (body != null && body.Length > 0)
                {
                    request.BaseSocket.Send(body, body.Length);
                }
            }

            _logger.LogInformation("getting Veldavio response...");

            var response = new VeldavioResponse
            {
                BaseSocket = request.BaseSocket,
            };
            if (ReadTimeout != Timeout.Infinite)
            {
                response.ReadTimeout = ReadTimeout;
            }
            if (!response.readhead(true))
                return null;
            // The response headers are copied key by key into a new collection that the client
            // keeps as ResponseHeaders.
            this.ResponseHeaders = new VeldavioHeaders();
            foreach (string key in response.Headers)
            {
                this.ResponseHeaders[key] = response.Headers[key];
            }
            LastStatusCode = response.StatusCode;
            _logger.LogInformation(string.Format("Veldavio result {0} {1} {2:#,0}", response.StatusCode,
                response.Headers.Count, response.BodyLength));
            return response;
        }
        #endregion    
    }
}
