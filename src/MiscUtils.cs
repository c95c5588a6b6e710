/*
 * Extension helpers that skip bytes forward in a stream and look up ZIP archive entries by name,
 * throwing when an entry is missing.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace RawInput
{
	internal static class MiscUtils
	{
		public static void fastForward(this Stream stream,int distance)
		{
			if (distance<0) throw new ArgumentOutOfRangeException();
			// Seekable streams move the position directly. Other streams are read in chunks of up
			// to 8192 bytes that are thrown away, and an EndOfStreamException is thrown if the
			// data ends first.
			if (stream.CanSeek)
			{
				stream.Seek(distance,SeekOrigin.Current);
			}
			else
			{
				byte[] mem=new byte[8192];
				while (distance>0)
				{
					int batch=Math.Min(distance,mem.Length);
					batch=stream.Read(mem,0,batch);
					if (batch<=0) throw new EndOfStreamException();
					distance-=batch;
				}
			}
		}

		/// <summary>
		/// A missing entry raises an ApplicationException that names the entry instead of returning
		/// null.
		/// </summary>
		public static ZipArchiveEntry getEntry(this ZipArchive archive,string entryName) => archive.GetEntry(entryName) ?? throw new ApplicationException("ZIP entry is missing: "+entryName);
		public static Stream openEntry(this ZipArchive archive,string entryName) => archive.getEntry(entryName).Open();
	}
}
