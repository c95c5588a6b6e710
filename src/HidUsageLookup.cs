/*
 * Turns packed HID usages into readable names from a table in the embedded archive, caching each
 * answer. The entry holds a 4-byte little-endian count, then that many sorted uint keys, then one
 * length byte per key, then the UTF-8 names back to back.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text;
using static System.Runtime.InteropServices.MemoryMarshal;

namespace RawInput
{
    sealed record HidUsageLookup
    {
        /// <summary>
        /// Misses are cached too, so each usage costs at most one search.
        /// </summary>
        private readonly Dictionary<uint, string> cache = new();

        // Sorted, packed usages ([uint, uint, ...])
        private readonly ReadOnlyMemory<byte> keys;
        // String lengths ([byte, byte, ...])
        private readonly ReadOnlyMemory<byte> lengths;
        // Concatenated strings from the usage table ([byte, byte, byte, ...])
        private readonly ReadOnlyMemory<byte> names;

        public HidUsageLookup()
        {
            using var archive = ControllerDB.openArchive();
            var entry = MiscUtils.getEntry(archive, "usb-hid.bin");
            using var reader = entry.Open();
            var intBytes = new byte[4];
            Net4Compat.ReadExactly(reader, intBytes);
            var length = BinaryPrimitives.ReadInt32LittleEndian(intBytes);
            var arr = new byte[entry.Length - 4];
            Net4Compat.ReadExactly(reader, arr);
            var mem = arr.AsMemory();
            keys = mem.Slice(0, 4 * length);
            mem = mem.Slice(4 * length);
            // One byte per name, so no name can be longer than 255 bytes.
            lengths = mem.Slice(0, length);
            mem = mem.Slice(length);
            names = mem;
        }

        /// <summary>
        /// The name of a usage packed as RawInputUsage packs it; a usage the table lacks gets
        /// RawInputUsage's own text.
        /// </summary>
        public string lookup(uint usage)
        {
            if (cache.TryGetValue(usage, out var name)) return name;
            // Keys are reinterpreted in machine byte order, and BinarySearch needs them sorted
            // ascending; a negative result means the usage is absent.
            var index = Cast<byte, uint>(keys.Span).BinarySearch(usage);
            if (index < 0)
            {
                name = new RawInputUsage(usage).ToString();
            }
            else
            {
                var lens = lengths.Span;
                var offset = 0;
                // A name's offset is the sum of the lengths before it: with lengths 5 and 3 ahead
                // of it, index 2 starts at byte 8.
                for (var i = 0; i < index; i++) offset += lens[i];
                name = Net4Compat.GetString(Encoding.UTF8, names.Span.Slice(offset, lens[index]));
            }
            cache.Add(usage, name);
            return name;
        }
    }
}
