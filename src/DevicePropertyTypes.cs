/*
 * Lists the device property type codes this library expects, and checks a reported type against an
 * expected one by keeping only the base-type and modifier bits of both, throwing ArgumentException
 * on a mismatch.
 */
using System;

namespace RawInput;

/// <summary>
/// DEVPROP_TYPE_* values of the properties this library reads.
/// </summary>
enum DevicePropertyType : uint
{
	Guid = 0x0D,
	String = 0x12,
	/// <summary>
	/// Combines to 0x2012: the string type with the list modifier.
	/// </summary>
	StringList = String | DevicePropertyTypes.TypemodList,
}

static class DevicePropertyTypes
{
	public const uint TypemodList = 0x2000;
	public const uint TypemodArray = 0x1000;

	const uint maskType = 0xfff;
	const uint maskTypeMod = 0xf000;

	public static DevicePropertyType mask( this DevicePropertyType val, uint mask = maskType | maskTypeMod )
		=> (DevicePropertyType)((uint)val & mask);

	public static void check( this DevicePropertyType val, DevicePropertyType expected )
	{
		if(val.mask() == expected.mask())
			return;
		throw new ArgumentException( "Unexpected device property type" );
	}
}
