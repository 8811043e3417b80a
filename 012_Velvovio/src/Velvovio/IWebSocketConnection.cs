using System.Threading.Tasks;

namespace Velvovio
{
    public interface IWebSocketConnection
    {
        /// <summary>
        /// Sends one frame; returns the bytes sent.
        /// </summary>
        int Send(WebSocketOpCode opcode, byte[] buffer, int offset, int count);

        Task<int> SendAsync(WebSocketOpCode opcode, byte[] buffer, int offset, int count);

        void Close();
    }
}
