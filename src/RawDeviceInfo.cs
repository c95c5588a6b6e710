/*
 * Lists the raw input devices that are supported and named in a device mapping. Each one is
 * wrapped with its info and, for HID devices, a HID mapping and controller bindings. enumerate
 * gets the device list from the input API, filters it with isSupported and the mapping's keys, and
 * builds one record for each device that passes. Each record owns its HID mapping and releases it
 * in Dispose, so callers must dispose the records they take.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace RawInput;

using static WinAPI;

internal sealed record RawDeviceInfo : IDisposable
{
    public readonly string name;
    public readonly nint device;
    public readonly RidDeviceInfo info;
    public RawInputDeviceType type => info.type;
    public readonly HidDeviceMapping? hidMapping;
    public readonly ControllerBindings? controllerBindings;
    public readonly string id;

    internal RawDeviceInfo(string name, nint device, in RidDeviceInfo info, IReadOnlyDictionary<string, string> deviceMapping)
    {
        this.name = name;
        this.device = device;
        this.info = info;

        // Only HID devices get a HID mapping and controller bindings; for mice and keyboards both
        // stay null.
        if (info.type is RawInputDeviceType.Hid)
        {
            hidMapping = HidDeviceMapping.query(name);
            try
            {
                controllerBindings = ControllerLookup.lookup(name, deviceMapping);
            }
            catch
            {
                // The device's node is gone when it was unplugged since the setup listing.
                hidMapping?.Dispose();
                // Disposing before the rethrow keeps a half-built record from holding on to the
                // HID mapping.
                throw;
            }
        }

        // The indexer throws if the name is absent, which is why enumerate checks ContainsKey
        // before it constructs a record.
        id = deviceMapping[name];
    }

    // Each entry is usage << 16 | usage page
    private static readonly uint[] supportedUsages = new uint[] {
        0x0001_0001u,
        0x0002_0001u,
        0x0004_0001u,
        0x0005_0001u,
        0x0006_0001u,
        0x0007_0001u,
        0x0001_000Cu
    };

    internal static bool isSupported(in RidDeviceInfo di)
    {
        switch (di.type)
        {
            case RawInputDeviceType.Mouse:
            case RawInputDeviceType.Keyboard:
                return true;

            case RawInputDeviceType.Hid:
                // For usage 0x0005 on page 0x0001 the key is 0x0005_0001, which matches an entry
                // in the table.
                uint key = (uint)di.hid.usage << 16 | (ushort)di.hid.usagePage;
                return ((ReadOnlySpan<uint>)supportedUsages).IndexOf(key) >= 0;

            default:
                return false;
        }
    }

    public static IEnumerable<RawDeviceInfo> enumerate(IReadOnlyDictionary<string, string> deviceMapping)
    {
        // This runs on the first MoveNext, so the list is a snapshot taken at that moment.
        var rawDevices = InputWinAPI.getDeviceList();
        for (int i = 0; i < rawDevices.Length; i++)
        {
            var info = InputWinAPI.getDeviceInfo(rawDevices[i]);
            if (!isSupported(in info)) continue;

            var name = InputWinAPI.getDeviceName(rawDevices[i]);
            if (!deviceMapping.ContainsKey(name)) continue;

            yield return new RawDeviceInfo(name, rawDevices[i].device, in info, deviceMapping);
        }
    }

    public void Dispose()
    {
        hidMapping?.Dispose();
    }
}
