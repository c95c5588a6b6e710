/*
 * Reads vendor, product and revision numbers out of a device's hardware ID strings and holds them
 * as a small value type. list and packFirst both look up the device node's HardwareIds
 * multi-string and pass each entry through tryParse; list yields every entry that parses, while
 * packFirst stops at the first. A parsed value can be packed into a ulong, restored with unpack,
 * or converted to a ControllerGuid. Both encodings put the tag 3 in the first ushort, and equality
 * and hashing go through pack.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace RawInput;

internal readonly struct HardwareID : IEquatable<HardwareID>
{
    private readonly ushort vendor;
    private readonly ushort product;
    private readonly ushort version;

    private HardwareID(ushort vendor, ushort product, ushort version)
    {
        this.vendor = vendor;
        this.product = product;
        this.version = version;
    }

    /// <summary>
    /// The iterator is deferred, so the device lookup runs only when enumeration starts; entries
    /// that don't parse are skipped.
    /// </summary>
    public static IEnumerable<HardwareID> list(string deviceId)
    {
        var ids = ConfigWinAPI.getMultiString(ConfigWinAPI.locateDeviceNode(deviceId), in DevicePropertyKeys.HardwareIds);
        if (ids is null || ids.Length == 0) yield break;

        foreach (var entry in ids)
        {
            if (tryParse(entry) is { } hwid)
                yield return hwid;
        }
    }

    /// <summary>
    /// A packed value always has 3 in its first ushort, so it never equals 0, and 0 can mean that
    /// no entry parsed.
    /// </summary>
    public static ulong packFirst(string deviceId)
    {
        var ids = ConfigWinAPI.getMultiString(ConfigWinAPI.locateDeviceNode(deviceId), in DevicePropertyKeys.HardwareIds);
        if (ids is null || ids.Length == 0) return 0;

        foreach (var entry in ids)
        {
            if (tryParse(entry) is { } hwid)
                return hwid.pack();
        }

        return 0;
    }

    /// <summary>
    /// For "USB\VID_1234&amp;PID_ABCD&amp;REV_0100" this yields vendor 0x1234, product 0xABCD and
    /// version 0x0100; a missing or unparsable REV_ leaves version at 0.
    /// </summary>
    private static HardwareID? tryParse(string entry)
    {
        if (string.IsNullOrWhiteSpace(entry)) return null;

        var vIndex = entry.IndexOf("VID_", StringComparison.OrdinalIgnoreCase);
        var pIndex = entry.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
        if (vIndex < 0 || pIndex < 0) return null;

        if (!ushort.TryParse(entry.Substring(vIndex + 4, 4), NumberStyles.HexNumber, null, out var vendor)) return null;
        if (!ushort.TryParse(entry.Substring(pIndex + 4, 4), NumberStyles.HexNumber, null, out var product)) return null;

        ushort version = 0;
        var rIndex = entry.IndexOf("REV_", StringComparison.OrdinalIgnoreCase);
        if (rIndex >= 0 && rIndex + 4 + 4 <= entry.Length)
            _ = ushort.TryParse(entry.Substring(rIndex + 4, 4), NumberStyles.HexNumber, null, out version);

        return new HardwareID(vendor, product, version);
    }

    public static implicit operator ControllerGuid(in HardwareID hwid)
    {
        // The result is sixteen bytes in the platform's byte order: the tag at ushort 0, vendor at
        // 2, product at 4, version at 6, and zeros elsewhere.
        Span<ushort> buff = stackalloc ushort[8];
        buff[0] = 3;
        buff[2] = hwid.vendor;
        buff[4] = hwid.product;
        buff[6] = hwid.version;
        return new ControllerGuid(MemoryMarshal.AsBytes(buff));
    }

    public ulong pack()
    {
        Span<ushort> buff = stackalloc ushort[4];
        buff[0] = 3;
        buff[1] = vendor;
        buff[2] = product;
        buff[3] = version;
        // The four ushorts are read back as one ulong, so the bit layout follows the platform's
        // byte order; unpack reverses it with the same layout.
        return MemoryMarshal.Cast<ushort, ulong>(buff)[0];
    }

    public static HardwareID unpack(ulong packed)
    {
        Span<ushort> buff = stackalloc ushort[4];
        MemoryMarshal.Cast<ushort, ulong>(buff)[0] = packed;

        // This rejects values that pack did not produce.
        if (buff[0] != 3)
            throw new ArgumentException();

        return new HardwareID(vendor: buff[1], product: buff[2], version: buff[3]);
    }

    public bool Equals(HardwareID other) => pack() == other.pack();
    public override bool Equals(object? obj) => obj is HardwareID other && Equals(other);
    public override int GetHashCode() => pack().GetHashCode();

    public static bool operator ==(HardwareID a, HardwareID b) => a.pack() == b.pack();
    public static bool operator !=(HardwareID a, HardwareID b) => a.pack() != b.pack();
}
