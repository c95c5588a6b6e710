/*
 * Turns a raw hat switch reading into a zero-based direction index, a bitmap of direction flags
 * and a button code. HatSwitchDesc keeps the logical range from the value caps and subtracts its
 * minimum. Indices 0 to 7 step clockwise from Up through the diagonals, and out-of-range readings
 * get an empty bitmap.
 */
namespace RawInput.HID;

readonly struct HatSwitchState
{
	public readonly int value;
	public readonly HatSwitchBitmap bitmap;

	public HatSwitchState( int value )
	{
		this.value = value;
		this.bitmap = value switch
		{
			0 => HatSwitchBitmap.Up,
			1 => HatSwitchBitmap.Up | HatSwitchBitmap.Right,
			2 => HatSwitchBitmap.Right,
			3 => HatSwitchBitmap.Right | HatSwitchBitmap.Down,
			4 => HatSwitchBitmap.Down,
			5 => HatSwitchBitmap.Down | HatSwitchBitmap.Left,
			6 => HatSwitchBitmap.Left,
			7 => HatSwitchBitmap.Up | HatSwitchBitmap.Left,
			_ => default
		};
	}

	public HatSwitchState( int value, HatSwitchBitmap bitmap )
	{
		this.value = value;
		this.bitmap = bitmap;
	}

	/// <summary>
	/// Only the four cardinal indices get their own codes. Diagonals and any other index return
	/// 0x10039, the same value HatSwitchDesc stores as its usage.
	/// </summary>
	public uint mapToButton()
	{
		return value switch
		{
			0 => 0x10090u,
			2 => 0x10092u,
			4 => 0x10091u,
			6 => 0x10093u,
			_ => 0x10039u
		};
	}
}

readonly struct HatSwitchDesc
{
	public readonly RawInputUsage usage;
	readonly int logicalMin;
	readonly int logicalMax;
	public HatSwitchDesc( in HidValueCaps cap )
	{
		this.usage = new RawInputUsage( 0x10039u );
		this.logicalMin = cap.logicalMin;
		this.logicalMax = cap.logicalMax;
	}

	public static implicit operator bool( HatSwitchDesc desc ) => (bool)desc.usage;

	/// <summary>
	/// With logicalMin 1 and logicalMax 8, val 3 gives index 2 (Right), and val 0 gives index -1
	/// with an empty bitmap. The upper bound is tested on val, not on the index.
	/// </summary>
	public HatSwitchState state( int val )
	{
		int idx = checked (val - logicalMin);
		if(idx < 0 || val > logicalMax)
			return new HatSwitchState( idx, default );
		return new HatSwitchState( idx );
	}
}
