/*
 * Handles the state and framing of one connection. A subclass sets BaseSocket and calls Open;
 * Handle then runs the receive loop on the caller's thread. Status moves from Connecting to Open,
 * then Closing, then Closed. Every send goes through one lock, including the replies Receive sends
 * through its callback. Close starts the closing handshake from this side, and Handle's finally
 * block does the last socket close and raises OnClose.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velvovio.Logging;

namespace Velvovio
{
    /// <summary>
    /// One WebSocket connection over BaseSocket: Handle receives until the connection closes,
    /// raising OnText and OnBinary per message and OnClose once at the end; pings are answered.
    /// </summary>
    public class WebSocketConnection : IWebSocketConnection
    {
        /// <summary>
        /// Shared by all connections; Interlocked.Increment in the constructor gives each
        /// connection a distinct ID, starting at 1.
        /// </summary>
        static int __ids;
        /// <summary>
        /// Held for a whole frame, so frames sent from different threads never interleave on the
        /// socket.
        /// </summary>
        readonly object _sendlock = new object();
        /// <summary>
        /// WebSocketClientConnection passes true, so frames sent by the client end are masked.
        /// </summary>
        readonly bool _mask;

        protected WebSocketConnection(bool mask)
        {
            _mask = mask;
            ID = Interlocked.Increment(ref __ids);
        }

        public int ID { get; }

        public WebSocketStatus Status { get; protected set; } = WebSocketStatus.Connecting;

        protected Socket BaseSocket { get; set; }

        public Action<IWebSocketConnection> OnOpen { get; set; }

        public Action<IWebSocketConnection> OnClose { get; set; }

        public Action<IWebSocketConnection, string> OnText { get; set; }

        public Action<IWebSocketConnection, byte[]> OnBinary { get; set; }

        public int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
        {
            lock (_sendlock)
            {
                return WebSocket.SendFrame(BaseSocket, _mask, opcode, buffer, offset, count);
            }
        }

        /// <summary>
        /// Runs the blocking Send on a pool thread; it still takes the same send lock.
        /// </summary>
        public Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count)
            => TaskEx.Run(() => Send(opcode, buffer, offset, count));

        protected void Open()
        {
            Status = WebSocketStatus.Open;
            LogDebug("open", BaseSocket.RemoteEndPoint);
            OnOpen?.Invoke(this);
        }

        /// <summary>
        /// Blocks until the connection ends; afterwards Status is Closed and the socket is closed.
        /// </summary>
        public void Handle()
        {
            try
            {
                while (true)
                {
                    WebSocketOpCode opcode;
                    // The callback lets Receive send control replies through the locked Send
                    // rather than writing to the socket directly.
                    byte[] data = WebSocket.Receive(BaseSocket, (op, d) => Send(op, d, 0, d.Length), out opcode);
                    // A null result is taken as the connection being gone; the finally block still
                    // runs.
                    if (data == null) break;
                    if (opcode == WebSocketOpCode.Close)
                    {
                        // Open means the peer started the close, so its payload is echoed back.
                        // Closing means Close started it and this frame is the answer, so nothing
                        // is sent.
                        if (Status == WebSocketStatus.Open)
                        {
                            Status = WebSocketStatus.Closing;
                            Send(WebSocketOpCode.Close, data, 0, data.Length);
                        }
                        break;
                    }
                    if (opcode == WebSocketOpCode.Text)
                    {
                        OnText?.Invoke(this, Encoding.UTF8.GetString(data));
                    }
                    else
                    {
                        OnBinary?.Invoke(this, data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged at Debug level, including socket errors after Close
                // has closed the socket.
                LogDebug(ex.GetType(), ex.Message);
            }
            finally
            {
                // Status is set before OnClose, so handlers already see Closed.
                Status = WebSocketStatus.Closed;
                BaseSocket.TryClose();
                OnClose?.Invoke(this);
            }
        }

        /// <summary>
        /// Starts the closing handshake; Handle ends when the peer answers.
        /// </summary>
        public void Close()
        {
            // Only an Open connection starts closing, so repeated calls or calls after the end do
            // nothing.
            if (Status != WebSocketStatus.Open) return;
            Status = WebSocketStatus.Closing;
            try
            {
                Send(WebSocketOpCode.Close, new byte[0], 0, 0);
                // Shutting down only the send half lets Handle keep reading until the peer's Close
                // arrives.
                BaseSocket.Shutdown(SocketShutdown.Send);
            }
            catch (Exception)
            {
                // If the send fails, closing the socket makes Handle's receive end, so its finally
                // block still runs.
                BaseSocket.TryClose();
            }
        }

        public void LogVerbose(params object[] args) => log(LogLevel.Verbose, args);

        public void LogDebug(params object[] args) => log(LogLevel.Debug, args);

        public void LogInformation(params object[] args) => log(LogLevel.Information, args);

        public void LogWarning(params object[] args) => log(LogLevel.Warning, args);

        public void LogError(params object[] args) => log(LogLevel.Error, args);

        /// <summary>
        /// The source is "ws#" plus the ID, for example "ws#3"; no category is given.
        /// </summary>
        void log(LogLevel level, object[] args) => Logger.Default.Log(level, "ws#" + ID, null, args);
    }
}
