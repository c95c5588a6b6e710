using System;
using System.Runtime.InteropServices;

namespace RawInput {

	// raw input structures
	//============================================================================
	public readonly struct RawKeyboard {
		public readonly ushort scanCode;
		public readonly RawKeyboardFlags flags;
		/// <summary>
		/// Unnamed fields keep the later fields at their native offsets. Removing them shifts every
		/// following field.
		/// </summary>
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
				// Only flag bits 0-2 are passed on, e.g. flags 0x0103 gives 3.
				var f = (eKeyEventFlags)(byte)((ushort)flags & 7);
				return new KeyboardKey(scanCode, f);
			}
		}
	}

	//============================================================================
	internal readonly struct RawMouse {
		public readonly RawMouseFlags mouseFlags;
		/// <summary>
		/// Keeps buttonFlags at its native offset.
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
			if (buttonFlags == 0) yield break;
			if (hasFlag(RawMouseButtons.LeftDown)) yield return eMouseCommand.Left;
			if (hasFlag(RawMouseButtons.RightDown)) yield return eMouseCommand.Right;
			if (hasFlag(RawMouseButtons.MiddleDown)) yield return eMouseCommand.Middle;
			if (hasFlag(RawMouseButtons.Button4Down)) yield return eMouseCommand.X1;
			if (hasFlag(RawMouseButtons.Button5Down)) yield return eMouseCommand.X2;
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
		[FieldOffset(0)]
		public int cbSize;
		[FieldOffset(4)]
		public readonly RawInputDeviceType type;
		/// <summary>
		/// The three views overlap at offset 8. Only the one matching type holds data.
		/// </summary>
		[FieldOffset(8)]
		public readonly RidDeviceInfoMouse mouse;
		[FieldOffset(8)]
		public readonly RidDeviceInfoKeyboard keyboard;
		[FieldOffset(8)]
		public readonly RidDeviceInfoHid hid;

		//------------------------------------------------------------------------
		public RawInputUsage usage() {
			switch (type) {
			// Mouse and keyboard get fixed Generic usages. Only Hid reads its usage from the
			// device info.
			case RawInputDeviceType.Mouse: return new RawInputUsage(HIDUsagePage.Generic, 2);
			case RawInputDeviceType.Keyboard: return new RawInputUsage(HIDUsagePage.Generic, 6);
			case RawInputDeviceType.Hid: return new RawInputUsage(hid.usagePage, hid.usage);
			// Any other device type throws.
			default: throw new ArgumentException();
			}
		}
	}

}
