/*
 * Groups raw input devices under their parent nodes in the device configuration tree, and builds
 * lookup tables from raw device handles to names and HID handlers. InputDevices.enumerate first
 * maps device interface paths to instance IDs for the mouse, keyboard and HID interfaces. It then
 * walks the raw device list, finds each device's parent node and buckets the devices by parent.
 * Each bucket becomes a DeviceInfo, and the private constructor indexes every child by its handle.
 * Disposing InputDevices disposes each DeviceInfo, which in turn disposes its children.
 */
using System;
using System.Runtime.InteropServices;
using System.Linq;
using System.Collections.Generic;

namespace RawInput;

internal readonly struct DeviceNameID
{
    public readonly string id;
    public readonly string name;

    public DeviceNameID(string id, string name)
    {
        this.id = id;
        this.name = name;
    }
}

internal sealed record DeviceInfo : IDisposable
{
    public readonly string id;
    public readonly string description;
    public readonly RawDeviceInfo[] devices;

    internal DeviceInfo(string id, string description, List<RawDeviceInfo> devices)
	{
        this.id = id;
        this.description = description;
		// ToArray copies the list, so later changes to the caller's list do not reach this record.
		this.devices = devices.ToArray();
	}

	public override string ToString()
	{
		return description;
	}

	/// <summary>
	/// The record owns its child raw devices and disposes each of them here.
	/// </summary>
	public void Dispose()
	{
		foreach (var d in devices)
			d.Dispose();
	}
}
internal sealed record InputDevices : IDisposable
{
	private readonly DeviceInfo[] devices;
	// map Win32 device handle to hardware device ID and device description
	private readonly IReadOnlyDictionary<nint, DeviceNameID> deviceLookup;
	// map Win32 device handle to Hid mapping, for devices equipped with one
	private readonly IReadOnlyDictionary<nint, RawInput.HidHandlers> dictHid;
    // instance paths of all enumerated parent devices
    private readonly HashSet<string> deviceIDs;

    public static InputDevices enumerate() {
        // Keys are device interface paths, compared case-insensitively, and values are instance
        // IDs.
        Dictionary<string, string> devices = deviceMappingDictionary();
        
        Dictionary<IntPtr, List<RawDeviceInfo>> children = [];
        int count = 0;
        // The device in hand; disposing it again once collected is harmless.
        RawDeviceInfo? current = null;
        try {
            foreach (var d in RawDeviceInfo.enumerate(devices)) {
                current = d;
                string name = d.name;
                // The indexer throws if a raw device's name is absent from the setup map; the
                // catch below handles that case.
                IntPtr node = ConfigUtils.findParent(devices[name]);

                if (!children.TryGetValue(node, out var subdevices)) {
                    subdevices = [];
                    children.Add(node, subdevices);
                }
                
                subdevices.Add(d);
                // Counts every child device across all parents, so the constructor can presize the
                // handle lookup.
                ++count;
            }
            var all = new DeviceInfo[children.Count];
            int idx = 0;
            // Holds the parent instance paths with ordinal comparison; equals and hasDevice work
            // only on this set.
            HashSet<string> ids = new(children.Count, StringComparer.Ordinal);
            foreach (var (node, subdevices) in children) {
                string name = deviceDescription(node, subdevices);
                string id = ConfigWinAPI.instancePath(node);
                ids.Add(id);
                all[idx] = new(id, name, subdevices);
                ++idx;
            }
            return new(all, ids, count);
        } catch {
            // A device unplugged since the setup listing makes a lookup throw: release what was read.
            current?.Dispose();
            foreach (var subdevices in children.Values)
                foreach (var d in subdevices)
                    d.Dispose();
            // The exception is rethrown unchanged once every device read so far has been released.
            throw;
        }
    }

    /// <summary>
    /// Controller bindings are tried first; a null or whitespace-only name moves on to the next
    /// child.
    /// </summary>
    static string deviceDescription(IntPtr configNode, IEnumerable<RawDeviceInfo> children) {
        // the first child device with a controller bindings name
        // is presumed to provide the device description
        foreach (var c in children) {
            ControllerBindings? bindings = c.controllerBindings;
            if (bindings is not null) {
                string? name = bindings.name;
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
        }
        // otherwise, use the description from the configuration tree
        return ConfigUtils.deviceDescription(configNode);
    }

    static Dictionary<string, string> deviceMappingDictionary() {
        Dictionary<string, string> mapping = new(StringComparer.OrdinalIgnoreCase);
        // Dictionary.Add throws if the same path appears under two of these interfaces.
        ReadOnlySpan<Guid> interfaces = [SetupWinAPI.interfaceMouse, SetupWinAPI.interfaceKeyboard, SetupWinAPI.interfaceHid];
        foreach (var iface in interfaces) {
            foreach (var did in SetupWinAPI.listDevicePaths(iface)) {
                mapping.Add(did.path, did.id);
            }
        }
        return mapping;
    }

    private InputDevices(DeviceInfo[] devices, HashSet<string> deviceIDs, int count)
	{
		this.devices = devices;
        this.deviceIDs = deviceIDs;
        // Add throws on a duplicate handle, so each raw device handle must appear once across all
        // parents.
        Dictionary<nint, DeviceNameID> lookup = new(count);
		Dictionary<nint, RawInput.HidHandlers> hid = [];
		foreach (var parent in devices)
		{
			foreach (var device in parent.devices)
			{
                DeviceNameID ndi = new(device.id, parent.description);
                lookup.Add(device.device, ndi);
				HidDeviceMapping? handler = device.hidMapping;
				if (handler is not null)
				{
					// Only devices with a HID mapping get an entry, so lookupHid returns null for
					// all the others.
					hid.Add(device.device, new RawInput.HidHandlers(handler, device.controllerBindings));
				}
			}
		}
		deviceLookup = lookup;
		dictHid = hid;
	}

	public void combinedUsage(HashSet<RawInputUsage> set)
	{
		// The caller's set is cleared, then refilled with the usages of all child devices;
		// repeated usages collapse to one entry.
		set.Clear();
		foreach (var parent in devices)
		{
			foreach (var device in parent.devices)
			{
				var usage = device.info.usage();
				set.Add(usage);
			}
		}
	}

	public DeviceNameID lookupDevice(IntPtr device)
	{
		// An unknown handle yields the default struct, whose id and name are both null.
		return deviceLookup.TryGetValue(device, out var name) ? name : default;
	}

	public RawInput.HidHandlers? lookupHid(IntPtr device)
	{
		return dictHid.TryGetValue(device, out var hid) ? hid : null;
	}

	public IEnumerable<string> list() {
		return devices.Select(di => di.description);
	}
	
	/// <summary>
	/// Only parent instance paths are compared, so two enumerations with the same parents but
	/// different children count as equal.
	/// </summary>
	public bool equals(InputDevices that) {
        return this.deviceIDs.SetEquals(that.deviceIDs);
	}

    public bool hasDevice(string id)
    {
        return deviceIDs.Contains(id);
    }

    /// <summary>
    /// Searches all children linearly with exact, case-sensitive string equality, and returns the
    /// first match.
    /// </summary>
    public RawDeviceInfo? findByHardwareId(string id)
    {
        foreach (var device in devices) {
            foreach (var hardware in device.devices) {
                if (hardware.id == id)
                    return hardware;
            }
        }
        return null;
    }

    public void Dispose()
	{
		foreach (var d in devices)
			d.Dispose();
	}
}
