/*
 * Declares managed mirrors of the Win32 raw input records, device list entries and device info
 * blocks, with field order and explicit offsets matching the native layout so they can be read
 * straight from API buffers. RawKeyboard and RawMouse add small decoders: a keyboard record yields
 * its key and release state, and a mouse record yields the button presses and wheel directions it
 * carries. RidDeviceInfo turns a device's info block into a usage page and usage pair, and the
 * enums hold the numeric values the API uses.
 */
using System;
using System.Runtime.InteropServices;

namespace RawInput {

	// raw input structures
	//============================================================================
	public readonly struct RawKeyboard {
		public readonly ushort scanCode;
		public readonly RawKeyboardFlags flags;
		readonly ushort reserved;
		public readonly ushort virtualKey;
		public readonly int message;
		public readonly uint extraInfo;

		//------------------------------------------------------------------------
		public bool hasFlag(RawKeyboardFlags bit) {
			return (bit & flags) != 0;
		}

		//------------------------------------------------------------------------
		public bool released => hasFlag(RawKeyboardFlags.KeyBreak);

		//------------------------------------------------------------------------
		internal KeyboardKey key {
			get {
				// Only the low three flag bits, KeyBreak, E0 and E1, are kept; flags 3 gives 3, a
				// released E0 key.
				var f = (eKeyEventFlags)(byte)((ushort)flags & 7);
				return new KeyboardKey(scanCode, f);
			}
		}
	}

	//============================================================================
	internal readonly struct RawMouse {
		public readonly RawMouseFlags mouseFlags;
		/// <summary>
		/// Keeps buttonFlags at byte offset 4, after the 16-bit mouseFlags.
		/// </summary>
		readonly ushort padding;
		public readonly RawMouseButtons buttonFlags;
		public readonly short wheelDelta;
		public readonly uint rawButtons;
		public readonly int lastX;
		public readonly int lastY;
		public readonly uint extraInformation;

		//------------------------------------------------------------------------
		bool hasFlag(RawMouseButtons bit) {
			return (buttonFlags & bit) != 0;
		}

		//------------------------------------------------------------------------
		public System.Collections.Generic.IEnumerable<eMouseCommand> commands() {
			// Only Down bits yield commands, in the fixed order left, right, middle, X1, X2; Up
			// bits are ignored, and one record can yield several commands.
			if (buttonFlags == 0) yield break;
			if (hasFlag(RawMouseButtons.LeftDown)) yield return eMouseCommand.Left;
			if (hasFlag(RawMouseButtons.RightDown)) yield return eMouseCommand.Right;
			if (hasFlag(RawMouseButtons.MiddleDown)) yield return eMouseCommand.Middle;
			if (hasFlag(RawMouseButtons.Button4Down)) yield return eMouseCommand.X1;
			if (hasFlag(RawMouseButtons.Button5Down)) yield return eMouseCommand.X2;
			// Both wheel kinds read the same wheelDelta, and a zero delta yields nothing;
			// MouseWheel with -120 gives WheelDown and with +120 gives WheelUp.
			if (hasFlag(RawMouseButtons.MouseWheel) && wheelDelta != 0) {
				yield return wheelDelta < 0 ? eMouseCommand.WheelDown : eMouseCommand.WheelUp;
			}
			if (hasFlag(RawMouseButtons.HorizontalWheel) && wheelDelta != 0) {
				yield return wheelDelta < 0 ? eMouseCommand.WheelLeft : eMouseCommand.WheelRight;
			}
		}
	}

	//============================================================================
	[StructLayout(LayoutKind.Explicit)]
	internal struct RidDeviceInfo {
		/// <summary>
		/// cbSize at offset 0 and type at 4 are followed by three info blocks overlaid at offset 8,
		/// and type says which one holds data; cbSize must be set before the struct is passed to
		/// the API.
		/// </summary>
		[FieldOffset(0)]
		public int cbSize;
		[FieldOffset(4)]
		public readonly RawInputDeviceType type;
		[FieldOffset(8)]
		public readonly RidDeviceInfoMouse mouse;
		[FieldOffset(8)]
		public readonly RidDeviceInfoKeyboard keyboard;
		[FieldOffset(8)]
		public readonly RidDeviceInfoHid hid;

		//------------------------------------------------------------------------
		public RawInputUsage usage() {
			switch (type) {
			// Mouse and keyboard info blocks carry no usage, so fixed Generic-page usages are
			// returned; only HID devices read theirs from the hid block, and any other type
			// throws.
			case RawInputDeviceType.Mouse: return new RawInputUsage(HIDUsagePage.Generic, 2);
			case RawInputDeviceType.Keyboard: return new RawInputUsage(HIDUsagePage.Generic, 6);
			case RawInputDeviceType.Hid: return new RawInputUsage(hid.usagePage, hid.usage);
			default: throw new ArgumentException();
			}
		}
	}

	//============================================================================
	internal enum RawInputDeviceType: uint {
		Mouse = 0,
		Keyboard = 1,
		Hid = 2,
	}

	//============================================================================
	internal enum eRawInputCommand: uint {
		Input = 0x10000003,
	}

	//============================================================================
	internal enum RawInputCode: byte {
		Input = 0,
		InputSink = 1,
	}

	//============================================================================
	internal enum HIDUsagePage: ushort {
		Generic = 0x01,
		Button = 0x09,
		Consumer = 0x0C,
	}

	//============================================================================
	[Flags]
	public enum RawKeyboardFlags: ushort {
		/// <summary>
		/// Make is zero, so a press is shown by KeyBreak being clear.
		/// </summary>
		Make = 0,
		KeyBreak = 1,
		E0 = 2,
		E1 = 4,
	}

	//============================================================================
	[Flags]
	internal enum RawMouseFlags: ushort {
		MoveRelative = 0,
		MoveAbsolute = 1,
	}

	//============================================================================
	[Flags]
	internal enum RawMouseButtons: ushort {
		/// <summary>
		/// Each button has a Down bit followed by its Up bit; commands reads only the Down ones.
		/// </summary>
		LeftDown = 0x0001,
		LeftUp = 0x0002,
		RightDown = 0x0004,
		RightUp = 0x0008,
		MiddleDown = 0x0010,
		MiddleUp = 0x0020,
		Button4Down = 0x0040,
		Button4Up = 0x0080,
		Button5Down = 0x0100,
		Button5Up = 0x0200,
		MouseWheel = 0x0400,
		HorizontalWheel = 0x0800,
	}

	//============================================================================
	internal readonly struct RawInputDeviceList {
		/// <summary>
		/// One entry of the device list, a handle followed by its type; getDeviceList passes the
		/// entry size as 16.
		/// </summary>
		public readonly nint device;
		public readonly RawInputDeviceType type;
	}

	//============================================================================
	internal struct RawInputDevice {
		public HIDUsagePage usagePage;
		public ushort usage;
		public uint flags;
		public nint target;
	}

	//============================================================================
	internal readonly struct RawInputHeader {
		public readonly RawInputDeviceType type;
		public readonly int size;
		public readonly nint device;
		public readonly nint wParam;
	}

	//============================================================================
	internal readonly struct RidDeviceInfoMouse {
		public readonly uint id;
		public readonly uint numberOfButtons;
		public readonly uint sampleRate;
		/// <summary>
		/// An int rather than a bool, keeping the native 4-byte field.
		/// </summary>
		public readonly int hasHorizontalWheel;
	}

	//============================================================================
	internal readonly struct RidDeviceInfoKeyboard {
		public readonly uint type;
		public readonly uint subType;
		public readonly uint keyboardMode;
		public readonly uint numberOfFunctionKeys;
		public readonly uint numberOfIndicators;
		public readonly uint numberOfKeysTotal;
	}

	//============================================================================
	internal readonly struct RidDeviceInfoHid {
		public readonly uint vendorId;
		public readonly uint productId;
		public readonly uint versionNumber;
		/// <summary>
		/// The 16-bit usagePage and usage follow three 32-bit fields; RidDeviceInfo.usage reads
		/// them for HID devices.
		/// </summary>
		public readonly HIDUsagePage usagePage;
		public readonly ushort usage;
	}

}
