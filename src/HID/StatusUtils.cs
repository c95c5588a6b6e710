/*
 * Turns HID API statuses into exceptions: success returns, a named status is reported by name, and
 * any other code is shown as eight hex digits.
 */
using System;

namespace RawInput.HID;

static class StatusUtils
{
	public const uint facility = 0x11u<<16;
	public const uint fail = 0xC0000000U | facility;

	public static void check( this HidpStatus status )
	{
		if(status == HidpStatus.Success)
			return;
		if(Enum.IsDefined( typeof(HidpStatus), status ))
			throw new InvalidOperationException( $"HID API failed with status {status}" );
		throw new InvalidOperationException( $"HID API failed with status code 0x{(uint)status:X8}" );
	}
}
