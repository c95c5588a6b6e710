/*
 * Maps controller GUIDs to parsed button bindings, using a table embedded in the assembly. The
 * single instance reads the archive entry once. The entry holds a 4-byte little-endian count, then
 * that many 16-byte GUIDs in ascending order, then newline-separated mapping lines in the same
 * order as the GUIDs. lookup binary-searches the GUIDs, fetches the line at the same index, and
 * caches the parsed ControllerBindings under a lock. ControllerLookup tries each hardware ID of a
 * device in turn, and ControllerGuid gives the ordering the search needs.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection;
using System.Text;

namespace RawInput
{
    sealed record ControllerDB
    {
        /// <summary>
        /// Created when the class is first used, so the archive is read once.
        /// </summary>
        public static readonly ControllerDB instance = new();

        private readonly ReadOnlyMemory<byte> guids;
        private readonly ReadOnlyMemory<byte> lines;
        /// <summary>
        /// Guards cache, and lookup holds it for the whole search.
        /// </summary>
        private readonly object syncRoot = new();
        /// <summary>
        /// Holds only hits, so an unknown GUID is searched again on every call.
        /// </summary>
        private readonly Dictionary<ControllerGuid, ControllerBindings> cache = new();

        private ControllerDB()
        {
            using var archive = openArchive();
            var entry = MiscUtils.getEntry(archive, "controller.windows.bin");
            using var reader = entry.Open();
            var intBytes = new byte[4];
            Net4Compat.ReadExactly(reader, intBytes);
            var length = BinaryPrimitives.ReadInt32LittleEndian(intBytes);
            // entry.Length is the uncompressed size, so this buffer takes everything after the
            // count.
            var arr = new byte[entry.Length - 4];
            Net4Compat.ReadExactly(reader, arr);
            var mem = arr.AsMemory();
            guids = mem.Slice(0, length * 16);
            lines = mem.Slice(length * 16);
        }

        /// <summary>
        /// Binary search over the sorted GUIDs; the line at the same index is parsed and cached.
        /// Null when the GUID is absent.
        /// </summary>
        public ControllerBindings? lookup(in ControllerGuid guid)
        {
            lock (syncRoot)
            {
                if (cache.TryGetValue(guid, out var cached)) return cached;
                var span = guids.Span;
                // hi starts at the last GUID index: with 3 GUIDs (48 bytes) it is 2.
                int lo = 0, hi = span.Length / 16 - 1;
                while (lo <= hi)
                {
                    var mid = (lo + hi) >> 1;
                    // The search relies on the stored GUIDs being sorted in the order CompareTo
                    // defines.
                    var cmp = new ControllerGuid(span.Slice(mid * 16, 16)).CompareTo(guid);
                    if (cmp < 0) lo = mid + 1;
                    else if (cmp > 0) hi = mid - 1;
                    else
                    {
                        // A line is parsed only on a hit; a line that ControllerBindings rejects
                        // throws out of lookup and is not cached.
                        var bindings = new ControllerBindings(line(mid));
                        cache.Add(guid, bindings);
                        return bindings;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Lines are separated by '\n'.
        /// </summary>
        private string line(int index)
        {
            var span = lines.Span;
            // Skips index newlines from the start, so the cost grows with the index: line(2) walks
            // past two lines.
            for (; index > 0; index--) span = span.Slice(span.IndexOf((byte)'\n') + 1);
            var end = span.IndexOf((byte)'\n');
            // The last line may have no trailing newline, in which case the rest of the span is
            // taken.
            return Net4Compat.GetString(Encoding.UTF8, end < 0 ? span : span.Slice(0, end));
        }

        internal static ZipArchive openArchive()
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RawInput.Data.controls.zip")
                ?? throw new ApplicationException("An embedded resource is missing");
            // On success the archive owns the stream; if construction throws, the stream is
            // disposed here before rethrowing.
            try { return new ZipArchive(stream, ZipArchiveMode.Read); }
            catch { stream.Dispose(); throw; }
        }
    }

    static class ControllerLookup
    {
        /// <summary>
        /// The bindings of the first of the device's hardware IDs that the controller database
        /// holds; null when it holds none.
        /// </summary>
        public static ControllerBindings? lookup(string name, IReadOnlyDictionary<string, string> deviceMapping)
        {
            // IDs are tried in the order HardwareID.list yields them, and the first one found
            // wins.
            foreach (var hwid in HardwareID.list(deviceMapping[name]))
            {
                if (ControllerDB.instance.lookup(hwid) is { } bindings) return bindings;
            }
            return null;
        }
    }

    /// GUIDs for DirectInput controllers seem to all follow a particular format, so parsing and comparing them on-demand is very fast
    readonly struct ControllerGuid : IComparable<ControllerGuid>, IEquatable<ControllerGuid>
    {
        /// <summary>
        /// The first and last eight bytes, each read big-endian.
        /// </summary>
        private readonly ulong e1, e2;

        public ControllerGuid(ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length != 16) throw new ArgumentException();
            // Big-endian reads make the unsigned order of e1, then e2, match the byte-by-byte
            // order of the 16 bytes; a GUID starting 00 01 sorts before one starting 01 00.
            e1 = BinaryPrimitives.ReadUInt64BigEndian(bytes);
            e2 = BinaryPrimitives.ReadUInt64BigEndian(bytes.Slice(8));
        }

        public int CompareTo(ControllerGuid other)
        {
            var cmp = e1.CompareTo(other.e1);
            return cmp == 0 ? e2.CompareTo(other.e2) : cmp;
        }

        public bool Equals(ControllerGuid other) => e1 == other.e1 && e2 == other.e2;

        public override bool Equals(object? obj) => obj is ControllerGuid guid && Equals(guid);

        public override int GetHashCode()
        {
            // Both halves are multiplied by the same constant and XORed, then the high 32 bits are
            // folded into the low ones; equal GUIDs give equal hashes.
            var x = e1 * 0x9e3779b97f4a7c15;
            var y = e2 * 0x9e3779b97f4a7c15;
            var mix = x ^ y;
            return unchecked((int) (mix ^ (mix >> 32)));
        }
    }
}
