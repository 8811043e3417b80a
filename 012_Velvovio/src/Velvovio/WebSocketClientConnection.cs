using System;
using WebSocketException = System.Net.WebSockets.WebSocketException;

namespace Velvovio
{
    /// <summary>
    /// The client end: Connect dials and shakes hands, then raises OnOpen; frames sent are masked.
    /// </summary>
    public class WebSocketClientConnection : WebSocketConnection
    {
        public WebSocketClientConnection()
            : base(true)
        {
        }

        public void Connect(Uri uri)
        {
            BaseSocket = SocketEx.Connect(uri.Host, uri.Port);
            if (!WebSocket.ClientShake(BaseSocket, uri))
            {
                BaseSocket.TryClose();
                throw new WebSocketException("shake failed");
            }
            Open();
        }
    }
}
