/*
 * Reads a byte span front to back, consuming bytes as each value is read: single bytes,
 * little-endian 32-bit integers, and length-prefixed byte blobs or UTF-8 strings. The length
 * prefix uses a variable-width big-endian encoding. The reader holds only the remaining span, so
 * each read shrinks it, and reading past the end throws from the span indexer, slicing or
 * BinaryPrimitives.
 */
using System;
using System.Buffers.Binary;
using System.Text;

// unsafe'ish way of reading binary data

namespace RawInput;

public ref struct BufferReader
{
	ReadOnlySpan<byte> span;
	public bool eof => span.IsEmpty;

	public BufferReader( ReadOnlySpan<byte> span )
	{
		this.span = span;
	}

	public byte readByte()
	{
		byte value = span[0];
		span = span.Slice( 1 );
		return value;
	}

	public uint u32()
	{
		uint value = BinaryPrimitives.ReadUInt32LittleEndian( span );
		span = span.Slice( 4 );
		return value;
	}

	public ReadOnlySpan<byte> readBytes()
	{
		int length = decodeMultibyte();
		var bytes = span.Slice( 0, length );
		span = span.Slice( length );
		return bytes;
	}

	public string str() => Net4Compat.GetString( Encoding.UTF8, readBytes() );

	int decodeMultibyte()
	{
		uint value = parseMultibyte( span, out int bytesCount );
		span = span.Slice( bytesCount );
		// The checked cast throws OverflowException for a five-byte length above int.MaxValue
		// instead of returning a negative length.
		return checked((int)value);
	}

	/// <summary>
	/// The first byte's leading bits pick the width. A set high bit means one byte with 7 bits
	/// (0x85 gives 5); 01 means two bytes with 14 bits; 001 means three bytes with 21 bits; 0001
	/// means four bytes with 28 bits. Exactly 0x08 is followed by a full 32-bit value, and any
	/// other first byte throws. Example: 0x41 0x02 reads 0x4102, masked to 0x0102 = 258.
	/// </summary>
	static uint parseMultibyte( ReadOnlySpan<byte> buffer, out int bytesCount )
	{
		int b1 = buffer[0];
		if((b1 & 0x80) != 0)
		{
			bytesCount = 1;
			return checked((uint)(b1 & 0x7f));
		}

		if((b1 & 0b1100_0000) == 0b0100_0000)
		{
			int x = BinaryPrimitives.ReadUInt16BigEndian( buffer ) & 0x3fff;
			bytesCount = 2;
			return (uint)x;
		}
		else if((b1 & 0b1110_0000) == 0b0010_0000)
		{
			uint value = checked((uint)( b1 & 0x1f ))<<16 | BinaryPrimitives.ReadUInt16BigEndian( buffer.Slice( 1, 2 ) );
			bytesCount = 3;
			return value;
		}
		else if((b1 & 0b1111_0000) == 0b0001_0000)
		{
			uint value = BinaryPrimitives.ReadUInt32BigEndian( buffer ) & 0xfffffff;
			bytesCount = 4;
			return value;
		}
		else if(b1 == 0b0000_1000)
		{
			uint value = BinaryPrimitives.ReadUInt32BigEndian( buffer.Slice( 1, 4 ) );
			bytesCount = 5;
			return value;
		}
		else
			throw new ArgumentOutOfRangeException();
	}
}
