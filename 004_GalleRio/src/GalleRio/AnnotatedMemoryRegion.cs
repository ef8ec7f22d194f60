/*
 * Describes a named code or data range in memory with an optional source location, and formats
 * both for display.
 */
using System.IO;

namespace GalleRio
{
	public class AnnotatedMemoryRegion
	{
		public ulong Address { get; set; }
		public int Size { get; set; }
		public bool IsCode { get; set; }
		public string Name { get; set; }
		public string File { get; set; }
		public int Line { get; set; }

		public string UserFriendlyLocation
		{
			get
			{
				if (string.IsNullOrEmpty(File))
					return "";
				return string.Format("{0}: {1}", Path.GetFileName(File), Line + 1);
			}
		}

		public int IconIndex { get { return IsCode ? 72 : 138; } }

		public override string ToString()
		{
			// The end is Address + Size, so 0x1000 with Size 16 prints "0x1000 - 0x1010: name
			// (code)".
			return string.Format("0x{0:x} - 0x{1:x}: {2} (", Address, Address + (uint)Size, Name) + (IsCode ? "code" : "data") + ")";
		}
	}
}
