/*
 * Turns a device instance path into the configuration-manager node most useful for telling devices
 * apart, reads whether a node sits on the USB bus, and picks a display description. findParent
 * moves up to a USB parent and past a usbccgp composite parent, using onUsbBus for each USB test.
 */
using System;

namespace RawInput {

	//============================================================================
	internal static class ConfigUtils {
		static readonly Guid busTypeUsb = new Guid(0x9d7debbc, 0xc85d, 0x11d1, 0x9e, 0xb4, 0x00, 0x60, 0x08, 0xc3, 0xa1, 0x9a);

		//------------------------------------------------------------------------
		public static nint findParent(string name) {
			var item = ConfigWinAPI.locateDeviceNode(name);
			// Paths starting with ACPI\ return the located node itself, without asking for any
			// parent.
			if (name.StartsWith("ACPI\\", StringComparison.OrdinalIgnoreCase)) {
				// desktop motherboard devices.
				return item;
			}
			var parent = ConfigWinAPI.getParentNode(item);
			if (onUsbBus(parent)) {
				// where possible, move into the USB parent
				// since that is what most applications will
				// be looking for to disambiguate devices.
				item = parent;
			}

			// Non-USB nodes stop here, so only USB nodes reach the composite-parent check.
			if (!onUsbBus(item)) {
				return item;
			}
			parent = ConfigWinAPI.getParentNode(item);
			if (ConfigWinAPI
				.getString(parent, in DevicePropertyKeys.Service)
				?.Equals("usbccgp", StringComparison.OrdinalIgnoreCase) ?? false) {
				// skip over USB Composite Device.
				return parent;
			}
			return item;
		}

		//------------------------------------------------------------------------
		public static bool onUsbBus(nint node) {
			// A missing property, or one not typed as a GUID, gives null, so such a node counts as
			// off the bus.
			var busType = ConfigWinAPI.tryGetGuid(node, in DevicePropertyKeys.BusTypeGuid);
			if ((busType is Guid bus) && bus == busTypeUsb) {
				return true;
			}
			return false;
		}

		//------------------------------------------------------------------------
		public static string deviceDescription(nint node) {
			var desc = ConfigWinAPI.getString(node, in DevicePropertyKeys.BusReportedDeviceDesc);
			if (desc != null) {
				return desc;
			}
			desc = ConfigWinAPI.getString(node, in DevicePropertyKeys.FriendlyName);
			if (desc != null) {
				return desc;
			}
			return ConfigWinAPI.getString(node, in DevicePropertyKeys.DeviceDesc);
		}
	}
}
