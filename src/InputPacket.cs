/*
 * Copies one raw input record, named by a WM_INPUT lParam, into a byte buffer kept across calls
 * that grows in 1024-byte steps. span then exposes just the bytes of the last read.
 */
using System;

namespace RawInput {
	//============================================================================
	internal sealed class InputPacket {
		byte[] buffer = new byte[128];
		int length;
		/// <summary>
		/// Header size handed to GetRawInputData: three 8-byte words, 24 bytes.
		/// </summary>
		const int cbHeader = sizeof(ulong) * 3;

		//------------------------------------------------------------------------
		public ReadOnlySpan<byte> span {
			get {
				if (length == 0) {
					throw new InvalidOperationException("InputPacket is empty");
				}
				return new ReadOnlySpan<byte>(buffer, 0, length);
			}
		}

		//------------------------------------------------------------------------
		public unsafe void fromUnmanaged(nint lParam) {
			if (lParam == 0) throw new ArgumentException();
			length = 0;
			int nBytes = buffer.Length;
			uint r;
			fixed (byte* pBuffer = buffer) {
				r = InputWinAPI.GetRawInputData(
					lParam,
					eRawInputCommand.Input,
					(nint)pBuffer,
					ref nBytes,
					cbHeader);
			}
			// A result within the buffer is the record length, and zero leaves the packet empty so
			// span throws; the failure value is larger and falls through.
			if (r <= buffer.Length) {
				length = (int)r;
				return;
			}
			// A failure whose nBytes is no larger than the buffer cannot be retried.
			if (nBytes <= buffer.Length) throw new ApplicationException("GetRawInputData failed");
			// Rounds up to a multiple of 1024, so a need of 1500 bytes gives 2048; the larger
			// buffer is kept for later packets.
			buffer = new byte[(nBytes + 1023) & ~1023];
			nBytes = buffer.Length;
			fixed (byte* pBuffer = buffer) {
				r = InputWinAPI.GetRawInputData(
					lParam,
					eRawInputCommand.Input,
					(nint)pBuffer,
					ref nBytes,
					cbHeader);
			}
			if (unchecked(r == (uint)-1L)) throw new ApplicationException("GetRawInputData failed");
			length = (int)r;
		}
	}
}
