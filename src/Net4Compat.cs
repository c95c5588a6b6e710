using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RawInput
{
    /// <summary>
    /// The net48 forms of the newer framework calls this library makes.
    /// </summary>
    internal static class Net4Compat
    {
        /// <summary>
        /// Fills the whole buffer, or throws when the stream ends first.
        /// </summary>
        public static void ReadExactly(Stream stream, byte[] buffer)
        {
            var done = 0;
            while (done < buffer.Length)
            {
                var read = stream.Read(buffer, done, buffer.Length - done);
                if (read <= 0) throw new EndOfStreamException();
                done += read;
            }
        }

        public static string GetString(Encoding encoding, ReadOnlySpan<byte> bytes) => encoding.GetString(bytes.ToArray());

        public static int GetBytes(Encoding encoding, string str, Span<byte> bytes)
        {
            var arr = encoding.GetBytes(str);
            arr.CopyTo(bytes);
            return arr.Length;
        }

        public static void AddRange(List<byte> list, ReadOnlySpan<byte> bytes)
        {
            foreach (var b in bytes) list.Add(b);
        }

        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
