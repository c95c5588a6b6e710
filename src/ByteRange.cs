/*
 * Immutable pair of a start offset and a length, stored unchecked.
 */
namespace RawInput
{
	internal readonly struct ByteRange
	{
		public readonly int start;
		public readonly int length;

		public ByteRange(int start,int length)
		{
			this.start=start;
			this.length=length;
		}
	}
}
