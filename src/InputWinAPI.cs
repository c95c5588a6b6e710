/*
 * Calls the user32 raw input functions to register for input, list attached devices, and read each
 * device's info block and name. The wrappers turn the API's size-or-error returns into exceptions,
 * retrying with a larger buffer when the API reports the size it needs. WinAPI holds the message
 * and registration flag values used with these calls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RawInput {

	//============================================================================
	internal static class WinAPI {
		public const int WM_INPUT_DEVICE_CHANGE = 0x00FE;
		public const int WM_INPUT = 0x00FF;

		public const uint RIDEV_REMOVE = 0x00000001;
		public const uint RIDEV_INPUTSINK = 0x00000100;
		public const uint RIDEV_DEVNOTIFY = 0x00002000;
	}

	//============================================================================
	internal static class InputWinAPI {
		const int ERROR_INSUFFICIENT_BUFFER = 122;

		//------------------------------------------------------------------------
		[DllImport("user32.dll")]
		public static extern uint GetRawInputData(
			nint lParam,
			eRawInputCommand uiCommand,
			nint data,
			ref int pcbSize,
			int cbSizeHeader);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterRawInputDevices(
			nint devices,
			int length,
			int cbSize);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern uint GetRawInputDeviceList(
			nint deviceList,
			ref int count,
			int cbSize);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetRawInputDeviceInfoW(
			nint device,
			eDeviceInfoCommand command,
			nint data,
			ref int size);

		//------------------------------------------------------------------------
		private enum eDeviceInfoCommand: uint {
			PreparsedData = 0x20000005,
			DeviceName = 0x20000007,
			DeviceInfo = 0x2000000B,
		}

		//------------------------------------------------------------------------
		public static unsafe void registerDevices(ReadOnlySpan<RawInputDevice> devices) {
			// An empty span would pin nothing, so it is rejected before the call.
			if (devices.IsEmpty) throw new ArgumentException();
			fixed (RawInputDevice* p = &devices.GetPinnableReference()) {
				if (!RegisterRawInputDevices(
					(nint)p,
					devices.Length,
					sizeof(RawInputDevice)
					)) {
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
				}
			}
		}

		//------------------------------------------------------------------------
		public static unsafe RawInputDeviceList[] getDeviceList() {
			// Starts with room for 256 entries and allows eight attempts, since the needed count
			// can change between calls; after eight, it throws.
			RawInputDeviceList[] list = new RawInputDeviceList[256];
			const int cbSizeEntry = 16;

			for (int i = 0; i < 8; i++) {
				int nEntries = list.Length;
				uint count;
				fixed (RawInputDeviceList* p = list) {
					count = GetRawInputDeviceList((nint)p, ref nEntries, cbSizeEntry);
				}
				// On a too-small buffer nEntries holds the count needed, so the list is
				// reallocated to it and the call repeated; any other error, or a need of zero,
				// throws.
				if (count == unchecked((uint)-1L)) {
					int e = Marshal.GetLastWin32Error();
					if (e != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(e);
					if (nEntries == 0) throw new Win32Exception(e);
					list = new RawInputDeviceList[nEntries];
					continue;
				}
				// A partly filled list is cut to count, so 5 devices in 256 slots give a 5-entry
				// array.
				if (count == 0) return Array.Empty<RawInputDeviceList>();
				if (count < (uint)list.Length) Array.Resize(ref list, (int)count);
				return list;
			}
			throw new ApplicationException("GetRawInputDeviceList unstable readings");
		}

		//------------------------------------------------------------------------
		public static unsafe RidDeviceInfo getDeviceInfo(this RawInputDeviceList entry) {
			var size = sizeof(RidDeviceInfo);
			// cbSize must be set before the call, and only a return equal to the struct size
			// counts as success.
			var result = new RidDeviceInfo { cbSize = size };
			if (
				GetRawInputDeviceInfoW(
					entry.device,
					eDeviceInfoCommand.DeviceInfo,
					(nint)(&result),
					ref size) == size
				) {
				return result;
			}
			var hr = Marshal.GetHRForLastWin32Error();
			// A failure HRESULT throws here; otherwise the ApplicationException below is thrown.
			if (hr < 0) Marshal.ThrowExceptionForHR(hr);
			throw new ApplicationException("GetRawInputDeviceInfo failed");
		}

		//------------------------------------------------------------------------
		public unsafe static string getDeviceName(this RawInputDeviceList entry) {
			var chars = new char[1024];
			int nch;
			// nb is a character count: first the 1024 slots of chars, then, after a too-small
			// reply, the count needed.
			int nb = chars.Length;
			fixed (char* p = chars) {
				nch = GetRawInputDeviceInfoW(
					entry.device,
					eDeviceInfoCommand.DeviceName,
					(nint)p,
					ref nb);
			}
			if (nch == -1) {
				int e = Marshal.GetLastWin32Error();
				if (e != ERROR_INSUFFICIENT_BUFFER) throw new Win32Exception(e);
				chars = new char[nb];
				fixed (char* p = chars) {
					nch = GetRawInputDeviceInfoW(
						entry.device,
						eDeviceInfoCommand.DeviceName,
						(nint)p,
						ref nb);
				}
				if (nch == -1) {
					// ThrowExceptionForHR throws only for a failure HRESULT, so the next line
					// covers the rest.
					Marshal.ThrowExceptionForHR(
						Marshal.GetHRForLastWin32Error());
					throw new ApplicationException("GetRawInputDeviceInfo failed");
				}
			}
			// Only the nch chars written are used, with trailing NULs removed.
			var view = new ReadOnlySpan<char>(chars, 0, nch).TrimEnd('\0');
			fixed (char* p = &view.GetPinnableReference()) {
				return new string(p, 0, view.Length);
			}
		}

		//------------------------------------------------------------------------
		public static RawInputCode rawInputCode(nint wParam) {
			// Only the low byte of wParam is kept: 0 maps to Input and 1 to InputSink.
			return (RawInputCode)(byte)wParam;
		}
	}

}
