using System;
using Velvovio;
namespace Tuno
{
    /// <summary>
    /// 二进制协议：
    /// 帧结构：
    /// control frame:  0xA0, 000R + 动作(4), 长度(2)   R表示reply
    /// control frame (mini):  0x10, R000 + 动作(4)
    /// </summary>
    public class TunoFrame
    {
        public static BufferStream Create(TunoAction action, bool reply, int length = 1024)
        {
            var act = (int)action;
            if (act > 0x0f)
                throw new ArgumentOutOfRangeException("action");

            byte[] buffer = new byte[length];
            var bs = new BufferStream(buffer);
            //header
            bs.WriteByte(0xa0);
            bs.WriteByte((reply ? 0x10 : 0x00) + act);
            bs.Position += 2;  //payload length
            return bs;
        }

        /// <summary>
        /// Reads one frame into buffer: its head, then the payload length that Finish wrote there,
        /// however the segments split it and whatever follows it. The frame's length, or 0.
        /// </summary>
        public static int Receive(System.Net.Sockets.Socket socket, byte[] buffer)
        {
            int actual = socket.Read(buffer, 0, 4) ? 4 + (buffer[2] << 8) + buffer[3] : 0;
            if (actual > 4 && !socket.Read(buffer, 4, actual - 4)) actual = 0;
            return actual;
        }

        public static void Finish(BufferStream bs)
        {
            bs.Position = 2;
            int length = bs.Length - 4;
            bs.WriteByte(length >> 8);
            bs.WriteByte(length & 0xff);
        }
    }
}
