/*
 * Declares the hid.dll and kernel32.dll calls that read a HID device's capabilities and decode its
 * input reports, with the native structs they fill. HidDeviceMapping drives them in order.
 * getPreparsedData opens the device by path and returns preparsed data that the caller must
 * release with HidD_FreePreparsedData. HidP_GetCaps gives the counts that size the arrays for
 * HidP_GetButtonCaps and HidP_GetValueCaps. The same preparsed data then goes to HidP_GetUsagesEx
 * and HidP_GetUsageValue for each report.
 */
using System;
using System.Runtime.InteropServices;
using RawInput.HID;

namespace RawInput {

	//============================================================================
	internal enum HidpStatus: uint {
		/// <summary>
		/// Success is the bare facility value, and each failure ORs in the fail bit and its own
		/// code, so no failure equals Success.
		/// </summary>
		Success = StatusUtils.facility,
		InvalidPreparsedData = StatusUtils.fail | 0x01,
		InvalidReportType = StatusUtils.fail | 0x02,
		InvalidReportLength = StatusUtils.fail | 0x03,
		UsageNotFound = StatusUtils.fail | 0x04,
		BufferTooSmall = StatusUtils.fail | 0x07,
		IncompatibleReportId = StatusUtils.fail | 0x0A,
	}

	//============================================================================
	internal enum HidpReportType {
		Input = 0,
	}

	// HIDP_CAPS, of which only the numbers of input caps are read
	//============================================================================
	[StructLayout(LayoutKind.Explicit, Size = 64)]
	internal readonly struct HidCaps {
		/// <summary>
		/// Size = 64 reserves the whole native struct, so HidP_GetCaps writes its undeclared fields
		/// inside this value; the two counts size the caps arrays in HidDeviceMapping.query.
		/// </summary>
		[FieldOffset(46)]
		public readonly ushort numberInputButtonCaps;
		[FieldOffset(48)]
		public readonly ushort numberInputValueCaps;
	}

	// HIDP_BUTTON_CAPS: the union at offset 56 holds a usage range, or one usage
	//============================================================================
	[StructLayout(LayoutKind.Explicit, Size = 72)]
	internal readonly struct HidButtonCaps {
		[FieldOffset(0)]
		public readonly HIDUsagePage usagePage;
		[FieldOffset(12)]
		public readonly bool isRange;
		/// <summary>
		/// With isRange false, the same offset holds the single usage, which is why it serves as
		/// both.
		/// </summary>
		[FieldOffset(56)]
		public readonly ushort usageMin;
		/// <summary>
		/// For a single usage this word is not a maximum, so usageMax falls back to usageMin; query
		/// then counts 1 button, while a range 1..10 counts 10.
		/// </summary>
		[FieldOffset(58)]
		readonly ushort rangeMax;

		//------------------------------------------------------------------------
		public ushort usageMax => isRange ? rangeMax : usageMin;
	}

	// HIDP_VALUE_CAPS
	//============================================================================
	[StructLayout(LayoutKind.Explicit, Size = 72)]
	internal readonly struct HidValueCaps {
		[FieldOffset(0)]
		public readonly HIDUsagePage usagePage;
		[FieldOffset(12)]
		public readonly bool isRange;
		/// <summary>
		/// The value's logical range, e.g. 0 to 7 for a hat with eight directions, which reaches
		/// HatSwitchDesc through query.
		/// </summary>
		[FieldOffset(40)]
		public readonly int logicalMin;
		[FieldOffset(44)]
		public readonly int logicalMax;
		/// <summary>
		/// Only meaningful when isRange is false, since a range puts its minimum here; query checks
		/// isRange before comparing this with 0x39.
		/// </summary>
		[FieldOffset(56)]
		public readonly ushort usage;
	}

	// USAGE_AND_PAGE
	//============================================================================
	internal readonly struct UsageAndPage {
		/// <summary>
		/// The field order follows USAGE_AND_PAGE, usage first, because HidP_GetUsagesEx writes
		/// each pair in that order.
		/// </summary>
		public readonly ushort usage;
		public readonly HIDUsagePage usagePage;
	}

	//============================================================================
	internal static class HidWinAPI {
		const uint FILE_SHARE_READ = 1;
		const uint FILE_SHARE_WRITE = 2;
		const uint OPEN_EXISTING = 3;

		//------------------------------------------------------------------------
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern nint CreateFileW(
			string fileName,
			uint desiredAccess,
			uint shareMode,
			nint securityAttributes,
			uint creationDisposition,
			uint flagsAndAttributes,
			nint templateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool CloseHandle(nint handle);

		/// <summary>
		/// SetLastError lets getPreparsedData turn a failure into an exception from the Win32 error
		/// code; U1 matches the native one-byte BOOLEAN result rather than a four-byte BOOL.
		/// </summary>
		[DllImport("hid.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.U1)]
		static extern bool HidD_GetPreparsedData(nint device, out nint preparsedData);

		[DllImport("hid.dll")]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool HidD_FreePreparsedData(nint preparsedData);

		[DllImport("hid.dll")]
		public static extern HidpStatus HidP_GetCaps(nint preparsedData, out HidCaps caps);

		/// <summary>
		/// length goes in as the array's capacity and comes back as the number of caps written,
		/// which is why query loops to count and not to the array's length.
		/// </summary>
		[DllImport("hid.dll")]
		public static extern unsafe HidpStatus HidP_GetButtonCaps(
			HidpReportType reportType,
			HidButtonCaps* caps,
			ref ushort length,
			nint preparsedData);

		[DllImport("hid.dll")]
		public static extern unsafe HidpStatus HidP_GetValueCaps(
			HidpReportType reportType,
			HidValueCaps* caps,
			ref ushort length,
			nint preparsedData);

		/// <summary>
		/// usageLength likewise goes in as the buffer's capacity and comes back as the number of
		/// pressed usages; HidDeviceMapping sizes that buffer from buttonCount.
		/// </summary>
		[DllImport("hid.dll")]
		public static extern unsafe HidpStatus HidP_GetUsagesEx(
			HidpReportType reportType,
			ushort linkCollection,
			UsageAndPage* buttonList,
			ref uint usageLength,
			nint preparsedData,
			byte* report,
			int reportLength);

		[DllImport("hid.dll")]
		public static extern unsafe HidpStatus HidP_GetUsageValue(
			HidpReportType reportType,
			HIDUsagePage usagePage,
			ushort linkCollection,
			ushort usage,
			out uint usageValue,
			nint preparsedData,
			byte* report,
			int reportLength);

		//------------------------------------------------------------------------
		/// <summary>
		/// Opens the device by its path with no access rights, which is enough to read its
		/// preparsed data, and closes it again.
		/// </summary>
		public static nint getPreparsedData(string path) {
			nint file = CreateFileW(path, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
			// CreateFileW signals failure with INVALID_HANDLE_VALUE, which is -1 and not 0, so
			// that is the value tested.
			if (file == -1) Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
			try {
				if (!HidD_GetPreparsedData(file, out nint preparsed)) {
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
				// The preparsed data stays valid after the file handle closes, and from here on it
				// belongs to the caller.
				return preparsed;
			} finally {
				// Runs on both the return and the throw, so the file handle never outlives this
				// call.
				CloseHandle(file);
			}
		}
	}

}
