/*
 * Asynchronous versions of the Send helpers: text is UTF-8 encoded into a Text frame, byte ranges
 * go as Binary frames, and the task from SendAsync is returned unchanged.
 */
using System.Text;
using System.Threading.Tasks;

namespace Velvovio
{
    public static class WebSocketConnectionTaskExtensions
    {
        public static Task<int> SendAsync(this IWebSocketConnection sck, string text)
        {
            var buffer = Encoding.UTF8.GetBytes(text);
            return sck.SendAsync(WebSocketOpCode.Text, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// offset and count are passed through as given, with no checks here.
        /// </summary>
        public static Task<int> SendAsync(this IWebSocketConnection sck, byte[] buffer, int offset, int count)
        {
            return sck.SendAsync(WebSocketOpCode.Binary, buffer, offset, count);
        }
    }
}
