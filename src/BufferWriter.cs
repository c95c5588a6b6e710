/*
 * Builds a binary message by appending to one growing byte list: single bytes, little-endian
 * 32-bit integers, and byte runs or UTF-8 strings preceded by a variable-length size prefix.
 * Callers write fields in order and then call result to take a copy of everything written.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace RawInput
{
    public record BufferWriter
    {
        readonly List<byte> bytes = new List<byte>();

        public void write(byte b)
        {
            bytes.Add(b);
        }

        /// <summary>
        /// Always emits exactly four bytes, low byte first.
        /// </summary>
        public void write(uint u32)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(span, u32);
            Net4Compat.AddRange(bytes, span);
        }

        /// <summary>
        /// The length prefix comes before the data, so a reader knows how many bytes follow.
        /// </summary>
        public void writeBytes(ReadOnlySpan<byte> span)
        {
            encodeMultibyte(span.Length);
            Net4Compat.AddRange(bytes, span);
        }

        public void write(string str)
        {
            Encoding enc = Encoding.UTF8;
            Span<byte> span = stackalloc byte[enc.GetByteCount(str)];
            Net4Compat.GetBytes(enc, str, span);
            writeBytes(span);
        }

        public byte[] result() => bytes.ToArray();

        /// <summary>
        /// The position of the leading marker bit gives the prefix length: 0x80 means one byte,
        /// 0x40 two, 0x20 three, 0x10 four, and a 0x08 byte is followed by four big-endian bytes.
        /// For example, 300 (0x012C) becomes 0x41 0x2C.
        /// </summary>
        void encodeMultibyte(int val)
        {
            if (val < 0)
                throw new ArgumentOutOfRangeException();

            if (val < 0x80)
            {
                bytes.Add(checked((byte)(val | 0x80)));
                return;
            }

            Span<byte> span = stackalloc byte[5];
            // Offset 1 leaves span[0] free for the five-byte marker; shorter forms slice off
            // leading zero bytes.
            BinaryPrimitives.WriteInt32BigEndian(span.Slice(1), val);
            if (val < 0x4000)
            {
                span = span.Slice(3);
                span[0] = checked((byte)(span[0] | 0x40));
            }
            else if (val < 0x200000)
            {
                span = span.Slice(2);
                span[0] = checked((byte)(span[0] | 0x20));
            }
            else if (val < 0x10000000)
            {
                span = span.Slice(1);
                span[0] = checked((byte)(span[0] | 0x10));
            }
            else
                span[0] = 8;
            Net4Compat.AddRange(bytes, span);
        }
    }
}
