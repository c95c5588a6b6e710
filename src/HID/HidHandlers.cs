using System;
using System.Collections.Generic;
using RawInput.HID;

namespace RawInput;

/// <summary>
/// Turns a HID device's input reports into HidCommands for what became pressed since the previous
/// report, named from the usage table and, for a known controller, its bindings.
/// </summary>
sealed class HidHandlers
{
	static readonly HidUsageLookup usageNames = new();

	readonly HidDeviceMapping mapping;
	readonly ControllerBindings? bindings;
	List<uint> down = new();
	List<uint> now = new();
	HatSwitchBitmap hatDirection;

	public HidHandlers( HidDeviceMapping mapping, ControllerBindings? bindings )
	{
		this.mapping = mapping;
		this.bindings = bindings;
	}

	/// <summary>
	/// One report: a command for each button that is down now and was not in the previous report,
	/// then one for a hat switch that moved to a new direction.
	/// </summary>
	public List<HidCommand> handle( ReadOnlySpan<byte> report )
	{
		var result = new List<HidCommand>();
		mapping.pressed( report, now );
		foreach( uint usage in now )
		{
			if( down.Contains( usage ) )
				continue;
			var gamepad = ControllerControl.None;
			if( bindings != null && new RawInputUsage( usage ).usagePage == HIDUsagePage.Button )
				gamepad = bindings.button( (ushort)usage );
			result.Add( new HidCommand( usage, usageNames.lookup( usage ), gamepad ) );
		}
		( down, now ) = ( now, down );

		if( mapping.hat( report ) is HatSwitchState hat && hat.bitmap != hatDirection )
		{
			hatDirection = hat.bitmap;
			if( hat.bitmap != default )
			{
				uint usage = hat.mapToButton();
				var gamepad = bindings?.hatSwitch( hat.bitmap ) ?? ControllerControl.None;
				result.Add( new HidCommand( usage, usageNames.lookup( usage ), gamepad ) );
			}
		}
		return result;
	}
}
