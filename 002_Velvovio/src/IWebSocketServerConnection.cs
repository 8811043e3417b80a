/*
 * Declares WebSocket frame opcodes, connection lifecycle states, and a server connection contract
 * exposing a name/value item collection.
 */
using System;
using System.Collections.Specialized;

namespace Velvovio {
  public enum WebSocketOpCode {
    Continue = 0,
    Text = 1,
    Binary = 2,
    /// <summary>
    /// The numeric values mirror WebSocket frame opcodes, so control frames start at 8.
    /// </summary>
    Close = 8,
    Ping = 9,
    Pong = 10
  }

  public enum WebSocketStatus {
    Connecting = 0,
    Open,
    Closing,
    Closed
  }

  public interface IWebSocketServerConnection : IWebSocketConnection, IDisposable {
    NameValueCollection Items { get; }
  }
}
