/*
 * Enumerates the present device interfaces of one interface class through SetupAPI and yields each
 * interface's path with its device instance id. The public listDevicePaths opens a device info set
 * and wraps it so the set is destroyed afterwards. It then walks interface indices from zero until
 * the API reports no more items. For each interface, the detail query returns the path and fills a
 * device info record, and that record is then used to query the instance id. The work is lazy: no
 * API call happens until iteration starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RawInput;

// wrappers over Windows SetupAPI 

readonly struct DeviceID
{
	public readonly string path;
	public readonly string id;
	public DeviceID( string path, string id )
	{
		this.path = path;
		this.id = id;
	}
}

static partial class SetupWinAPI
{
	/// <summary>
	/// Interface class GUIDs that callers can pass to listDevicePaths.
	/// </summary>
	public static readonly Guid interfaceHid = new( 0x4d1e55b2U, 0xf16f, 0x11cf, 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 );
	public static readonly Guid interfaceKeyboard = new( 0x884b96c3U, 0x56ef, 0x11d1, 0xbc, 0x8c, 0x00, 0xa0, 0xc9, 0x14, 0x05, 0xdd );
	public static readonly Guid interfaceMouse = new( 0x378de44cU, 0x56ef, 0x11d1, 0xbc, 0x8c, 0x00, 0xa0, 0xc9, 0x14, 0x05, 0xdd );

	[DllImport( "setupapi.dll", SetLastError = true, ExactSpelling = true )]
	static extern bool SetupDiEnumDeviceInterfaces(
		nint infoSet, nint infodata, in Guid ifaceClass, int index,
		ref SP_DEVICE_INTERFACE_DATA ifaceData );

	[DllImport( "setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true )]
	static extern nint SetupDiGetClassDevsW( nint pClassGuid, nint enumerator, nint hwndParent, eDeviceFlags flags );

	// we need overefined variation here to support unicode marshalling 
	[DllImport( "setupapi.dll", SetLastError = true, ExactSpelling = true )]
	static extern bool SetupDiGetDeviceInterfaceDetailW( nint infoSet, in SP_DEVICE_INTERFACE_DATA ifaceData,
		nint detailData, int detailDataSize, out int requiredSize, nint deviceInfoData );

	[DllImport( "setupapi.dll", SetLastError = true, ExactSpelling = true )]
	static extern bool SetupDiDestroyDeviceInfoList( nint deviceInfoSet );

	[DllImport( "setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdW", SetLastError = true, ExactSpelling = true )]
	static unsafe extern bool SetupDiGetDeviceInstanceIdW( nint infoSet, in SP_DEVINFO_DATA deviceInfo, char* instanceId,
		int size, out int requiredSize );

	/// <summary>
	/// SetupDiGetClassDevsW returns this value when it fails.
	/// </summary>
	const nint INVALID_HANDLE_VALUE = -1;

	const int ERROR_NO_MORE_ITEMS = 259;

	const int ERROR_INSUFFICIENT_BUFFER = 122;

	[StructLayout( LayoutKind.Sequential )]
	struct SP_DEVICE_INTERFACE_DATA
	{
		public int cbSize;
		public Guid ifaceClassId;
		public int flags;
		nint reserved;
	}

	[StructLayout( LayoutKind.Sequential )]
	struct SP_DEVINFO_DATA
	{
		public int cbSize;
		public Guid classGuid;
		public int DevInst;
		ulong reserved;
	}

	/// <summary>
	/// Dispose resets list to zero after destroying it, so a second Dispose call does nothing.
	/// </summary>
	struct DeviceInfoList : IDisposable
	{
		public nint list { get; private set; }
		public DeviceInfoList( nint list )
		{
			this.list = list;
		}

		public void Dispose()
		{
			if(list != 0)
			{
				SetupDiDestroyDeviceInfoList( list );
				list = 0;
			}
		}
	}

	public static IEnumerable<DeviceID> listDevicePaths( Guid ifaceClass )
	{
		// Inside the iterator, the set is destroyed when iteration completes or when the
		// enumerator is disposed, as foreach does on an early exit.
		using var infoSet = getClassDevices( ifaceClass );
		foreach(var path in listDevicePaths( infoSet.list, ifaceClass ))
			yield return path;
	}

	enum eDeviceFlags : uint
	{
		Default = 0x00000001,
		Present = 0x00000002,
		AllClasses = 0x00000004,
		Profile = 0x00000008,
		DeviceInterface = 0x00000010
	}

	unsafe static DeviceInfoList getClassDevices( Guid guid )
	{
		// Present limits the set to devices currently attached, and DeviceInterface makes the GUID
		// an interface class rather than a setup class.
		nint list = SetupDiGetClassDevsW( (nint)( &guid ), 0, 0, eDeviceFlags.Present | eDeviceFlags.DeviceInterface );

		if(list == INVALID_HANDLE_VALUE)
			Marshal.ThrowExceptionForHR( Marshal.GetHRForLastWin32Error() );

		return new DeviceInfoList( list );
	}

	static IEnumerable<DeviceID> listDevicePaths( nint infoSet, Guid ifaceClass )
	{
		// Both the invalid handle and zero are rejected.
		if(infoSet == INVALID_HANDLE_VALUE || infoSet == 0)
			throw new ArgumentException();

		int cbInterfaceData = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>();

		for(int index = 0; ; ++index)
		{
			// cbSize is set to the managed struct size before every call, because the API checks
			// it.
			SP_DEVICE_INTERFACE_DATA ifaceData = new SP_DEVICE_INTERFACE_DATA
			{
				cbSize = cbInterfaceData
			};

			// A failure with ERROR_NO_MORE_ITEMS ends the sequence normally; any other error
			// throws.
			if(!SetupDiEnumDeviceInterfaces( infoSet, 0, in ifaceClass, index, ref ifaceData ))
			{
				int error = Marshal.GetLastWin32Error();
				if(error == ERROR_NO_MORE_ITEMS)
					break;
				throw new Win32Exception( error );
			}

			( string path, SP_DEVINFO_DATA deviceInfo ) = getDevicePath( infoSet, in ifaceData );

			string id = getDeviceId( infoSet, in deviceInfo );

			yield return new DeviceID( path, id );
		}
	}

	/// <summary>
	/// The first call asks for the size. The detail data is a cbSize field followed by the
	/// NUL-terminated path; cbSize counts the field and one character, padded to the pointer size.
	/// </summary>
	static unsafe (string, SP_DEVINFO_DATA) getDevicePath( nint infoSet, in SP_DEVICE_INTERFACE_DATA ifaceData )
	{
		// With a null buffer and zero size, the call must fail with ERROR_INSUFFICIENT_BUFFER and
		// report the byte count. Any other error, or success, throws.
		SetupDiGetDeviceInterfaceDetailW( infoSet, in ifaceData, 0, 0, out int requiredSize, 0 );
		int error = Marshal.GetLastWin32Error();
		if(error != ERROR_INSUFFICIENT_BUFFER)
			throw new Win32Exception( error );

		// Rounds up to whole longs so the pinned buffer is 8-byte aligned and large enough. For
		// example, requiredSize 150 gives 19 longs, which is 152 bytes.
		var buffer = new long[( requiredSize + 7 ) / 8];
		var deviceInfo = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
		fixed(long* p = buffer)
		{
			*(int*)p = IntPtr.Size == 8 ? 8 : 6;
			if(!SetupDiGetDeviceInterfaceDetailW( infoSet, in ifaceData, (nint)p, requiredSize, out requiredSize, (nint)( &deviceInfo ) ))
				throw new Win32Exception( Marshal.GetLastWin32Error() );
			// The path begins at byte offset 4, right after the int cbSize field, and the string
			// constructor reads up to the terminating NUL.
			return ( new string( (char*)( (byte*)p + 4 ) ), deviceInfo );
		}
	}

	/// <summary>
	/// Tries a 256-character buffer, then once more with the size the first call asked for.
	/// </summary>
	static unsafe string getDeviceId( nint infoSet, in SP_DEVINFO_DATA deviceInfo )
	{
		// size is also the out parameter, so a failed first call leaves the required length in it
		// for the second attempt. If the second attempt also lacks room, the loop ends and
		// ApplicationException is thrown.
		int size = 256;
		for(int attempt = 0; attempt < 2; ++attempt)
		{
			fixed(char* p = new char[size])
			{
				if(SetupDiGetDeviceInstanceIdW( infoSet, in deviceInfo, p, size, out size ))
					return new string( p );
			}
			int error = Marshal.GetLastWin32Error();
			if(error != ERROR_INSUFFICIENT_BUFFER)
				throw new Win32Exception( error );
		}
		throw new ApplicationException( "SetupDiGetDeviceInstanceId failed" );
	}
}
