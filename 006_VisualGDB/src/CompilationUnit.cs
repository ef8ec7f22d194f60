using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// One compilation unit of .debug_info, with the values its range lists are read against.
/// </summary>
public class CompilationUnit
{
	/// <summary>
	/// Position of the unit among the units read.
	/// </summary>
	public readonly int Index;
	public readonly global::DebugEntry Entry;
	public readonly RangeListHeader Header;
	/// <summary>
	/// The debug entries (variables, functions, types) of the unit, in the order they were read.
	/// </summary>
	public DebugEntry[] Entries = new DebugEntry[0];
	/// <summary>
	/// The debug info the unit belongs to; it holds the types that entries refer to.
	/// </summary>
	public DebugInfo Owner;

	public CompilationUnit(int index, global::DebugEntry entry, RangeListHeader header)
	{
		Index = index;
		Entry = entry;
		Header = header;
	}

	public IEnumerable<ResolvedSymbol> Symbols => Enumerable.Range(0, Entries.Length).Select(i => new ResolvedSymbol(this, i));

	/// <summary>
	/// A file name of the debug information taken relative to its directory entry: an absolute
	/// name (/..., \\..., C:...) stays as it is; otherwise the two are joined with the separator
	/// the directory uses ('/' unless it only has backslashes). Null parts are skipped.
	/// </summary>
	public static string CombinePaths(string directory, string path)
	{
		if (string.IsNullOrEmpty(directory) || path == null)
			return path;
		if (path.StartsWith("/") || path.StartsWith("\\") || (path.Length >= 2 && path[1] == ':'))
			return path;
		char separator = directory.IndexOf('/') < 0 && directory.IndexOf('\\') >= 0 ? '\\' : '/';
		if (directory.EndsWith("/") || directory.EndsWith("\\"))
			return directory + path;
		return directory + separator + path;
	}

	/// <summary>
	/// Gives the address of an entry, or ulong.MaxValue when it has none; bit 0 of flags tells that
	/// it has an address and bit 1 that it is external.
	/// </summary>
	public ulong GetLocation(int index, out byte flags)
	{
		DebugEntry entry = Entries[index];
		flags = (byte)((entry.HasAddress ? 1 : 0) | (entry.IsExternal ? 2 : 0));
		return entry.HasAddress ? entry.Address : ulong.MaxValue;
	}

	/// <summary>
	/// What one debug entry of a unit tells about a variable, function or type.
	/// </summary>
	public struct DebugEntry
	{
		public string Name, LinkageName, DeclFile;
		public int DeclLine;
		public ulong Address;
		public uint Size;
		/// <summary>
		/// Offset of the entry's DW_AT_ranges list, when HasRanges is set.
		/// </summary>
		public ulong RangesOffset;
		/// <summary>
		/// The type of a variable or function; for a type entry, DefinedType is the type it defines.
		/// </summary>
		public ScopedIndex TypeIndex, DefinedType;
		public bool HasAddress, HasRanges, IsExternal, IsDeclaration, IsArtificial, IsAbstract, IsLocal, IsType;

		internal void Write(BinaryWriter writer)
		{
			writer.Write(Name ?? "");
			writer.Write(LinkageName ?? "");
			writer.Write(DeclFile ?? "");
			writer.Write(DeclLine);
			writer.Write(Address);
			writer.Write(Size);
			writer.Write(RangesOffset);
			writer.WriteIndex(TypeIndex);
			writer.WriteIndex(DefinedType);
			bool[] flags = { HasAddress, HasRanges, IsExternal, IsDeclaration, IsArtificial, IsAbstract, IsLocal, IsType };
			int bits = 0;
			for (int i = 0; i < flags.Length; i++)
				bits |= flags[i] ? 1 << i : 0;
			writer.Write((byte)bits);
		}

		internal static DebugEntry Read(BinaryReader reader)
		{
			var entry = new DebugEntry
			{
				Name = reader.ReadString(),
				LinkageName = reader.ReadString(),
				DeclFile = reader.ReadString(),
				DeclLine = reader.ReadInt32(),
				Address = reader.ReadUInt64(),
				Size = reader.ReadUInt32(),
				RangesOffset = reader.ReadUInt64(),
				TypeIndex = reader.ReadIndex(),
				DefinedType = reader.ReadIndex(),
			};
			int bits = reader.ReadByte();
			entry.HasAddress = (bits & 1) != 0;
			entry.HasRanges = (bits & 2) != 0;
			entry.IsExternal = (bits & 4) != 0;
			entry.IsDeclaration = (bits & 8) != 0;
			entry.IsArtificial = (bits & 16) != 0;
			entry.IsAbstract = (bits & 32) != 0;
			entry.IsLocal = (bits & 64) != 0;
			entry.IsType = (bits & 128) != 0;
			return entry;
		}
	}

	/// <summary>
	/// What reading the unit's range lists needs: its DWARF version and address size, its base
	/// address (DW_AT_low_pc of the unit entry) and its DW_AT_addr_base, where its entries in
	/// .debug_addr start.
	/// </summary>
	public class RangeListHeader
	{
		public ushort Version;
		public byte AddressSize;
		public ulong TargetAddress;
		public ulong DataOffset;
	}
}
