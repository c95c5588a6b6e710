/*
 * Packs a HID usage page and a usage into one uint, with the page in the high 16 bits and the
 * usage in the low 16, so comparing and hashing are single integer operations.
 */
using System;

namespace RawInput;

internal readonly struct RawInputUsage : IEquatable<RawInputUsage>
{
    private readonly uint packed;

    public ushort usage => (ushort)packed;
    public HIDUsagePage usagePage => (HIDUsagePage)(packed >> 16);

    public RawInputUsage(uint packed) { this.packed = packed; }
    /// <summary>
    /// Page 0x0001 with usage 0x0002 packs to 0x0001_0002.
    /// </summary>
    public RawInputUsage(HIDUsagePage page, ushort usage) { packed = (uint)((ushort)page << 16 | usage); }

    public static explicit operator uint(RawInputUsage u) => u.packed;
    /// <summary>
    /// A packed value of zero converts to false, which lets callers test for an unset usage.
    /// </summary>
    public static implicit operator bool(RawInputUsage u) => u.packed != 0;

    public bool Equals(RawInputUsage other) => packed == other.packed;
    public override bool Equals(object? obj) => obj is RawInputUsage other && Equals(other);

    public static bool operator ==(RawInputUsage left, RawInputUsage right) => left.packed == right.packed;
    public static bool operator !=(RawInputUsage left, RawInputUsage right) => left.packed != right.packed;

    public override int GetHashCode() => packed.GetHashCode();
    public override string ToString() => $"{usagePage} - {usage}";
}
