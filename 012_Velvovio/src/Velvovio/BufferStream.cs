/*
 * Reads and writes values at Position inside one growable byte array, so a message can be built
 * and then sent straight from Buffer, or an array of received bytes attached and parsed. Every
 * write goes through reserve, which may swap Buffer for a larger copy, and then written, which
 * moves Length up to Position. Reads go through ReadByte or take, which refuse to pass Length. A
 * stream made from an array or a capacity starts empty for writing; Attach starts with the given
 * count as readable data.
 */
using System;
using System.IO;
using System.Text;

namespace Velvovio
{
    /// <summary>
    /// A byte buffer read and written in place: integers little-endian, strings UTF-8 behind a
    /// 7-bit encoded length (the empty string is one 00 byte), byte arrays raw. Position and
    /// Length count from Offset; Length is the written (or attached) extent. Writing past the end
    /// of the buffer grows it, so Buffer may change.
    /// </summary>
    public class BufferStream
    {
        public byte[] Buffer { get; private set; }

        public int Offset { get; }

        public int Position { get; set; }

        public int Length { get; private set; }

        public BufferStream(byte[] buffer)
            : this(buffer, 0, 0)
        {
        }

        public BufferStream(int capacity)
            : this(new byte[capacity])
        {
        }

        /// <summary>
        /// Private, so callers choose between an empty stream to write and an attached extent to
        /// read.
        /// </summary>
        BufferStream(byte[] buffer, int offset, int length)
        {
            Buffer = buffer;
            Offset = offset;
            Length = length;
        }

        public static BufferStream Attach(byte[] buffer) => Attach(buffer, 0, buffer.Length);

        public static BufferStream Attach(byte[] buffer, int offset, int count) => new BufferStream(buffer, offset, count);

        public void WriteByte(int value)
        {
            reserve(1);
            // WriteByte stores only the low 8 bits of value, which Write(string) relies on when it
            // passes n | 0x80.
            Buffer[Offset + Position++] = (byte)value;
            written();
        }

        public void Write(short value) => Write(BitConverter.GetBytes(value));

        public void Write(int value) => Write(BitConverter.GetBytes(value));

        public void Write(byte[] data)
        {
            reserve(data.Length);
            System.Buffer.BlockCopy(data, 0, Buffer, Offset + Position, data.Length);
            Position += data.Length;
            written();
        }

        public void Write(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            uint n = (uint)data.Length;
            // Writes 7 bits per byte, lowest first, with the high bit set on every byte but the
            // last. Example: 300 bytes of text gives 0xAC then 0x02, because 300 & 0x7f is 0x2C
            // and 300 >> 7 is 2.
            for (; n >= 0x80; n >>= 7)
            {
                WriteByte((int)(n | 0x80));
            }
            WriteByte((int)n);
            Write(data);
        }

        /// <summary>
        /// The next byte, or -1 at the end.
        /// </summary>
        public int ReadByte() => Position < Length ? Buffer[Offset + Position++] : -1;

        /// <summary>
        /// take advances Position and returns Buffer, so the value is read from the 2 bytes just
        /// passed.
        /// </summary>
        public short ReadInt16() => BitConverter.ToInt16(take(2), Offset + Position - 2);

        public int ReadInt32() => BitConverter.ToInt32(take(4), Offset + Position - 4);

        public string ReadString()
        {
            int n = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = ReadByte();
                if (b < 0) throw new EndOfStreamException();
                // Reverses Write(string): each byte's low 7 bits are placed 7 bits higher than the
                // previous byte's, until a byte below 0x80 ends the length.
                n |= (b & 0x7f) << shift;
                if (b < 0x80) break;
            }
            take(n);
            return Encoding.UTF8.GetString(Buffer, Offset + Position - n, n);
        }

        byte[] take(int count)
        {
            // Position is left unchanged when the bytes are not all there.
            if (Position + count > Length) throw new EndOfStreamException();
            Position += count;
            return Buffer;
        }

        void reserve(int count)
        {
            int need = Offset + Position + count;
            if (need <= Buffer.Length) return;
            // Grows to at least double, so repeated small writes copy rarely. Example: 16 bytes,
            // Offset 0, Position 14, writing 4 needs 18 and gets 32. The whole array is copied,
            // Offset bytes included, so Offset stays valid.
            byte[] grown = new byte[Math.Max(need, Buffer.Length * 2)];
            System.Buffer.BlockCopy(Buffer, 0, grown, 0, Buffer.Length);
            Buffer = grown;
        }

        void written()
        {
            // Length only grows: writing again after moving Position back keeps the longer extent.
            if (Position > Length) Length = Position;
        }
    }
}
