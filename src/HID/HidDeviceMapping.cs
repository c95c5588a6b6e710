using System;
using System.Collections.Generic;
using RawInput.HID;

namespace RawInput;

/// <summary>
/// A HID device's input capabilities: its button usage ranges and its hat switch. Owns the
/// device's preparsed data, which Dispose frees.
/// </summary>
sealed class HidDeviceMapping : IDisposable
{
	nint preparsedData;
	readonly HidButtonCaps[] buttons;
	readonly HatSwitchDesc hatSwitch;

	HidDeviceMapping( nint preparsedData, HidButtonCaps[] buttons, HatSwitchDesc hatSwitch )
	{
		this.preparsedData = preparsedData;
		this.buttons = buttons;
		this.hatSwitch = hatSwitch;
	}

	/// <summary>
	/// Null for a device with neither buttons nor a hat switch.
	/// </summary>
	public static unsafe HidDeviceMapping? query( string name )
	{
		nint preparsed = HidWinAPI.getPreparsedData( name );
		try
		{
			HidWinAPI.HidP_GetCaps( preparsed, out var caps ).check();

			var buttons = new HidButtonCaps[caps.numberInputButtonCaps];
			ushort count = (ushort)buttons.Length;
			if( count > 0 )
				fixed( HidButtonCaps* p = buttons )
					HidWinAPI.HidP_GetButtonCaps( HidpReportType.Input, p, ref count, preparsed ).check();
			if( count < buttons.Length )
				Array.Resize( ref buttons, count );

			HatSwitchDesc hat = default;
			var values = new HidValueCaps[caps.numberInputValueCaps];
			count = (ushort)values.Length;
			if( count > 0 )
				fixed( HidValueCaps* p = values )
					HidWinAPI.HidP_GetValueCaps( HidpReportType.Input, p, ref count, preparsed ).check();
			for( int i = 0; i < count; i++ )
			{
				if( values[ i ].usagePage == HIDUsagePage.Generic && !values[ i ].isRange && values[ i ].usage == 0x39 )
					hat = new HatSwitchDesc( in values[ i ] );
			}

			if( buttons.Length > 0 || hat )
			{
				var result = new HidDeviceMapping( preparsed, buttons, hat );
				preparsed = 0;
				return result;
			}
			return null;
		}
		finally
		{
			if( preparsed != 0 )
				HidWinAPI.HidD_FreePreparsedData( preparsed );
		}
	}

	/// <summary>
	/// Clears the list, then adds the usage, packed page &lt;&lt; 16 | usage, of each button that
	/// is down in the report.
	/// </summary>
	public unsafe void pressed( ReadOnlySpan<byte> report, List<uint> list )
	{
		list.Clear();
		uint length = 0;
		foreach( var b in buttons )
			length += (uint)( b.usageMax - b.usageMin + 1 );
		if( length == 0 )
			return;
		var usages = new UsageAndPage[length];
		fixed( UsageAndPage* p = usages )
		fixed( byte* r = report )
			HidWinAPI.HidP_GetUsagesEx( HidpReportType.Input, 0, p, ref length, preparsedData, r, report.Length ).check();
		for( int i = 0; i < length; i++ )
			list.Add( (uint)new RawInputUsage( usages[ i ].usagePage, usages[ i ].usage ) );
	}

	/// <summary>
	/// The hat switch's state in the report, or null for a device without one.
	/// </summary>
	public unsafe HatSwitchState? hat( ReadOnlySpan<byte> report )
	{
		if( !hatSwitch )
			return null;
		uint value;
		fixed( byte* r = report )
			HidWinAPI.HidP_GetUsageValue( HidpReportType.Input, HIDUsagePage.Generic, 0, 0x39, out value, preparsedData, r, report.Length ).check();
		return hatSwitch.state( (int)value );
	}

	public void Dispose()
	{
		if( preparsedData == 0 )
			return;
		HidWinAPI.HidD_FreePreparsedData( preparsedData );
		preparsedData = 0;
	}
}
