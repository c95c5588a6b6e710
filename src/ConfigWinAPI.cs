/*
 * Wraps the CfgMgr32 configuration manager: it locates a device node from an instance path, steps
 * to its parent, and reads the node's instance ID and typed properties as GUIDs, strings or string
 * lists. String properties are read with two calls, a size query and then a fill into a byte
 * buffer that makeString reinterprets as UTF-16 with trailing NULs trimmed. Failure codes pass
 * through check, which throws; only a missing property in getProperty and any failure in
 * tryGetGuid give null instead.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RawInput { 

	//============================================================================
	internal static class ConfigWinAPI {
		const uint CR_SUCCESS = 0;
		const uint CR_BUFFER_SMALL = 0x1A;
		const uint CR_NO_SUCH_VALUE = 0x25;

		//------------------------------------------------------------------------
		[DllImport("CfgMgr32.dll", CharSet = CharSet.Unicode)]
		private static extern uint CM_Locate_DevNodeW(
			out nint deviceInstance,
			[MarshalAs(UnmanagedType.LPWStr)] string deviceID,
			LocateDevNodeFlags flags);

		[DllImport("CfgMgr32.dll")]
		private static extern uint CM_Get_Parent(
			out nint parent,
			nint deviceInstance,
			uint flags = 0);

		[DllImport("CfgMgr32.dll")]
		private static extern uint CM_Get_Device_ID_Size(
			out int ccLength,
			nint deviceInstance,
			uint flags = 0);

		[DllImport("CfgMgr32.dll")]
		private static extern unsafe uint CM_Get_Device_IDW(
			nint deviceInstance,
			char* buffer,
			int ccLength,
			uint flags = 0);

		[DllImport("CfgMgr32.dll")]
		private static extern unsafe uint CM_Get_DevNode_PropertyW(
			nint deviceInstance,
			in DevicePropertyKey key,
			out DevicePropertyType propertyType,
			void* buffer,
			ref int bufferSize,
			uint flags = 0);

		[DllImport("CfgMgr32.dll")]
		private static extern int CM_MapCrToWin32Err(uint cr, int defaultError);

		//------------------------------------------------------------------------
		private enum LocateDevNodeFlags: uint {
			Normal = 0,
			Phantom = 0x0001,
			CancelRemove = 0x0002,
			NoValidation = 0x0004,
		}

		//------------------------------------------------------------------------
		public static nint locateDeviceNode(string path) {
			// Any failure code throws through check instead of returning a node.
			uint code = CM_Locate_DevNodeW(out var node, path, LocateDevNodeFlags.Normal);
			check(code);
			return node;
		}

		//------------------------------------------------------------------------
		public static nint getParentNode(nint node) {
			uint code = CM_Get_Parent(out nint parent, node);
			check(code);
			return parent;
		}

		//------------------------------------------------------------------------
		public unsafe static Guid getGuid(nint node, in DevicePropertyKey key) {
			var value = new Guid();
			// The buffer is the Guid local itself, so the size passed is 16 bytes; any non-success
			// code, such as a too-small buffer, throws.
			int size = sizeof(Guid);
			uint code = CM_Get_DevNode_PropertyW(
				deviceInstance: node,
				key: in key,
				out var type,
				buffer: &value,
				bufferSize: ref size);
			check(code);
			DevicePropertyTypes.check(type, DevicePropertyType.Guid);
			return value;
		}

		//------------------------------------------------------------------------
		public unsafe static Guid? tryGetGuid(nint node, in DevicePropertyKey key) {
			var value = new Guid();
			int size = sizeof(Guid);
			uint code = CM_Get_DevNode_PropertyW(
				deviceInstance: node,
				key: in key,
				propertyType: out var type,
				buffer: &value,
				bufferSize: ref size);
			// Unlike getGuid, every failure here, a missing property included, yields null rather
			// than an exception.
			if (code != CR_SUCCESS) return null;
			// The type is masked with 0xFFFF before comparing, and any type other than Guid yields
			// null.
			if (DevicePropertyTypes.mask(type, 0xFFFFu) != DevicePropertyType.Guid) return null;
			return value;
		}

		//------------------------------------------------------------------------
		public unsafe static string instancePath(nint node) {
			// Two calls: the first gets the length in characters, the second fills the buffer, and
			// a failure at either step throws.
			check(CM_Get_Device_ID_Size(out int length, node));
			// The size leaves out the terminating NUL.
			var chars = new char[length + 1];
			fixed (char* p = chars) {
				check(CM_Get_Device_IDW(node, p, chars.Length));
			}
			// makeString trims the NUL, so a length of 10 gives an 11-char buffer and a 10-char
			// string.
			return makeString(chars);
		}

		//------------------------------------------------------------------------
		public static string? getString(nint node, in DevicePropertyKey key) {
			var bytes = getProperty(node, in key, DevicePropertyType.String);
			return bytes == null ? null : makeString(bytes);
		}

		//------------------------------------------------------------------------
		public static string[]? getMultiString(nint node, in DevicePropertyKey key) {
			var bytes = getProperty(node, in key, DevicePropertyType.StringList);
			if (bytes == null) return null;
			// Entries are separated by NULs; empty ones are dropped, so a list holding two IDs
			// gives exactly two strings.
			return makeString(bytes).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
		}

		//------------------------------------------------------------------------
		unsafe static byte[]? getProperty(nint node, in DevicePropertyKey key, DevicePropertyType expected) {
			// The first call asks for the size. A missing property gives null.
			int size = 0;
			uint code = CM_Get_DevNode_PropertyW(node, in key, out var type, null, ref size);
			if (code == CR_NO_SUCH_VALUE) return null;
			// Any other code goes to check, which returns only on CR_SUCCESS, so a successful size
			// query still leads to the allocate-and-read step.
			if (code != CR_BUFFER_SMALL) check(code);
			var bytes = new byte[size];
			fixed (byte* p = bytes) {
				code = CM_Get_DevNode_PropertyW(node, in key, out type, p, ref size);
			}
			check(code);
			// The reported type is compared with expected only after the read has succeeded.
			type.check(expected);
			return bytes;
		}

		//------------------------------------------------------------------------
		static string makeString(ReadOnlySpan<byte> utf16) {
			// Reinterprets the bytes as UTF-16 chars in place; an odd trailing byte is dropped, so
			// 9 bytes give 4 chars.
			return makeString(MemoryMarshal.Cast<byte, char>(utf16));
		}

		//------------------------------------------------------------------------
		static unsafe string makeString(ReadOnlySpan<char> chars) {
			// All trailing NULs are cut, covering the terminator and any zero padding left in the
			// buffer.
			chars = chars.TrimEnd('\0');
			fixed (char* p = &chars.GetPinnableReference()) {
				return new string(p, 0, chars.Length);
			}
		}

		//------------------------------------------------------------------------
		static void check(this uint configStatus) {
			if (configStatus == CR_SUCCESS) return;
			// Maps the status to a Win32 error, passing the negative constant as the value for
			// codes without a mapping.
			int e = CM_MapCrToWin32Err(configStatus, unchecked((int)0x80004005));
			// A negative result is thrown as an HRESULT; a non-negative one becomes a
			// Win32Exception.
			if (e < 0) Marshal.ThrowExceptionForHR(e);
			throw new Win32Exception(e);
		}
	}

	//============================================================================
	internal readonly struct DevicePropertyKey {
		/// <summary>
		/// Field order, a GUID then a 32-bit id, lets a reference to this struct be passed straight
		/// to CM_Get_DevNode_PropertyW as the property key.
		/// </summary>
		readonly Guid fmtid;
		readonly uint pid;

		//------------------------------------------------------------------------
		public DevicePropertyKey(
			uint a,
			ushort b,
			ushort c,
			byte d,
			byte e,
			byte f,
			byte g,
			byte h,
			byte i,
			byte j,
			byte k,
			uint pid) {
			// The eleven leading parts form the GUID in the 32-16-16 plus eight-byte split; pid
			// picks one property under that GUID.
			this.fmtid = new Guid(a, b, c, d, e, f, g, h, i, j, k);
			this.pid = pid;
		}
	}

	//============================================================================
	internal static class DevicePropertyKeys {
		/// <summary>
		/// The first six keys share one GUID and differ only in pid; BusReportedDeviceDesc uses a
		/// different GUID.
		/// </summary>
		public static readonly DevicePropertyKey DeviceDesc
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				2);
		public static readonly DevicePropertyKey HardwareIds
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				3);
		public static readonly DevicePropertyKey Service
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				6);
		public static readonly DevicePropertyKey ClassGuid
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				10);
		public static readonly DevicePropertyKey FriendlyName
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				14);
		public static readonly DevicePropertyKey BusTypeGuid
			= new DevicePropertyKey(
				0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0,
				21);
		public static readonly DevicePropertyKey BusReportedDeviceDesc
			= new DevicePropertyKey(
				0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2,
				4);
	}

}
