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
	// The number of button usages in all ranges, which no report can exceed.
	readonly uint buttonCount;
	readonly HatSwitchDesc hatSwitch;

	HidDeviceMapping( nint preparsedData, uint buttonCount, HatSwitchDesc hatSwitch )
	{
		this.preparsedData = preparsedData;
		this.buttonCount = buttonCount;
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
			uint buttonCount = 0;
			for( int i = 0; i < count; i++ )
				buttonCount += (uint)( buttons[ i ].usageMax - buttons[ i ].usageMin + 1 );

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

			if( buttonCount > 0 || hat )
			{
				var result = new HidDeviceMapping( preparsed, buttonCount, hat );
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
		if( buttonCount == 0 )
			return;
		uint length = buttonCount;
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
