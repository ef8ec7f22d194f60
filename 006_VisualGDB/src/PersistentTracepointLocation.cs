using System;

/// <summary>
/// Where a tracepoint was set, kept between sessions: a source file and a line. Used as the key
/// of tracepoint records, so two locations are equal when file (case-insensitively) and line match.
/// </summary>
public struct PersistentTracepointLocation : IEquatable<PersistentTracepointLocation>
{
	public string File;
	public int Line;

	public PersistentTracepointLocation(string file, int line)
	{
		File = file;
		Line = line;
	}

	public bool Equals(PersistentTracepointLocation other)
	{
		return Line == other.Line && StringComparer.InvariantCultureIgnoreCase.Equals(File ?? "", other.File ?? "");
	}

	public override bool Equals(object obj) => obj is PersistentTracepointLocation other && Equals(other);

	public override int GetHashCode() => StringComparer.InvariantCultureIgnoreCase.GetHashCode(File ?? "") ^ Line;

	public static bool operator ==(PersistentTracepointLocation a, PersistentTracepointLocation b) => a.Equals(b);
	public static bool operator !=(PersistentTracepointLocation a, PersistentTracepointLocation b) => !a.Equals(b);

	public override string ToString() => string.Format("{0}:{1}", File, Line);

	/// <summary>
	/// Writes the file as an index into the trace file's string table, then the line.
	/// </summary>
	internal void Serialize(BinaryDataWriter writer, ResourceLookups.LookupSource strings)
	{
		writer.WriteInt32(strings.IndexOf(File));
		writer.WriteInt32(Line);
	}

	/// <summary>
	/// Reads a location written by Serialize, in the same order.
	/// </summary>
	internal static PersistentTracepointLocation Deserialize(ref ArchiveSource source, ResourceLookups.ByteTextReader strings)
	{
		string file = strings.LookupName(source.o());
		int line = source.o();
		return new PersistentTracepointLocation(file, line);
	}
}
