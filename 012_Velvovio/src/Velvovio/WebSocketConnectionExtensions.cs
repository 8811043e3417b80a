/*
 * Send helpers pick the frame opcode from the payload: strings go as UTF-8 Text frames, byte
 * ranges as Binary frames.
 */
using System.Text;

namespace Velvovio
{
    public static class WebSocketConnectionExtensions
    {
        public static int Send(this IWebSocketConnection sck, string text)
        {
            // The whole encoded buffer is sent, from offset 0 to its length.
            var buffer = Encoding.UTF8.GetBytes(text);
            return sck.Send(WebSocketOpCode.Text, buffer, 0, buffer.Length);
        }

        public static int Send(this IWebSocketConnection sck, byte[] buffer, int offset, int count)
        {
            return sck.Send(WebSocketOpCode.Binary, buffer, offset, count);
        }
    }
}
