using System.IO;

/// <summary>
/// One recorded trace event (one data fragment) in the event table of a trace: where its data
/// starts in the trace data stream, which physical tracepoint wrote it, its number among that
/// tracepoint's events, when it arrived, and the serials of the previous and next event of the
/// same logical tracepoint (-1 where there is none). Stored as 28 bytes.
/// </summary>
public struct TraceEventRecord
{
	public const int RecordSize = 28;

	/// <summary>
	/// Offset of the event's data in the trace data stream. The stream starts with one padding
	/// byte, so a real event never has offset 0 and the default record is invalid.
	/// </summary>
	public long DataOffset;
	public int PreviousSerial;
	public int NextSerial;
	public int TraceIndex;
	public int Index;
	/// <summary>
	/// Milliseconds from the start of the trace to the arrival of the event.
	/// </summary>
	public int ProcessingTimestamp;

	public bool IsValid => DataOffset > 0;

	public void Write(BinaryWriter writer)
	{
		writer.Write(DataOffset);
		writer.Write(PreviousSerial);
		writer.Write(NextSerial);
		writer.Write(TraceIndex);
		writer.Write(Index);
		writer.Write(ProcessingTimestamp);
	}

	/// <summary>
	/// Reads the fields in the order Write stores them.
	/// </summary>
	public void Read(BinaryReader reader)
	{
		DataOffset = reader.ReadInt64();
		PreviousSerial = reader.ReadInt32();
		NextSerial = reader.ReadInt32();
		TraceIndex = reader.ReadInt32();
		Index = reader.ReadInt32();
		ProcessingTimestamp = reader.ReadInt32();
	}

	/// <summary>
	/// Reads the fields from an event table held in memory, in the order (and the little-endian
	/// form) Write stores them; the source moves past the 28 bytes.
	/// </summary>
	public void Read(ref ArchiveSource source)
	{
		DataOffset = source.ReadLong();
		PreviousSerial = source.ReadInt();
		NextSerial = source.ReadInt();
		TraceIndex = source.ReadInt();
		Index = source.ReadInt();
		ProcessingTimestamp = source.ReadInt();
	}
}
