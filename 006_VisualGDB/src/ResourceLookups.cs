/// <summary>
/// Wraps two table types behind lookup interfaces. LookupSource maps text to an index and can
/// export its table as bytes, while ByteTextReader maps an index back to text, read from a byte
/// array or an archive entry.
/// </summary>
internal static class ResourceLookups
{
	public class LookupSource : IIndexLookup
	{
		public int IndexOf(string text)
		{
			return table.GetIndex(text);
		}

		internal byte[] GetBytes()
		{
			return table.ToArray();
		}

		private LookupTable table = new LookupTable();
	}

	public class ByteTextReader : IStringLookup
	{
		private StringTable2 strings;

		public ByteTextReader(ref ArchiveSource source, int index)
		{
			strings = new StringTable2(source.ReadEntry(index));
		}

		public ByteTextReader(byte[] data)
		{
			strings = new StringTable2(data);
		}

		public string LookupName(int index)
		{
			return strings.GetString(index);
		}
	}
}
