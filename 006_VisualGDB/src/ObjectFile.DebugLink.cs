using System;
using System.Text;

public partial class ObjectFile
{
	/// <summary>
	/// The .gnu_debuglink section of a stripped binary: the file name of its separate debug
	/// symbols and the CRC32 of that file.
	/// </summary>
	public class DebugLink
	{
		public readonly string FileName;
		public readonly uint CRC32;

		public DebugLink(string fileName, uint crc32)
		{
			FileName = fileName;
			CRC32 = crc32;
		}

		/// <summary>
		/// The debug link of the file; null when it has none. The section holds the file name,
		/// zero-terminated and padded to 4 bytes, then the CRC in the file's byte order.
		/// </summary>
		public static DebugLink Read(ObjectFile file)
		{
			byte[] data = file.LoadSection(file.FindSection(".gnu_debuglink"));
			if (data == null || data.Length == 0)
				return null;
			int end = Array.IndexOf(data, (byte)0);
			if (end <= 0)
				return null;
			string name = Encoding.UTF8.GetString(data, 0, end);
			int crcOffset = (end + 1 + 3) & ~3;
			uint crc = 0;
			if (crcOffset + 4 <= data.Length)
			{
				crc = file.IsBigEndian
					? (uint)(data[crcOffset] << 24 | data[crcOffset + 1] << 16 | data[crcOffset + 2] << 8 | data[crcOffset + 3])
					: BitConverter.ToUInt32(data, crcOffset);
			}
			return new DebugLink(name, crc);
		}
	}
}
