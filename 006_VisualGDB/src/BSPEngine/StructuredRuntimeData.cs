/*
 * Plain result structs for instruction tracing; InstructionRangeStatistics holds fetch, exec and
 * skip counts for one address range, each as a total plus a per-offset array.
 */
namespace BSPEngine
{
	public struct InstructionCounts
	{
		public ulong Total;
		public ulong[] PerOffset;
	}

	public struct InstructionRangeStatistics
	{
		public ulong Address;
		public int SizeInInstructions;
		public InstructionCounts Fetch, Exec, Skip;
	}

	public struct StructuredTraceStatistics
	{
		public ulong TotalInstructionsExecuted;
	}

	public struct TraceStatistics
	{
		public long BytesPerSecond, BytesTotal;
	}

	public struct InstructionTraceFormatInfo
	{
		public AddressWidth AddressWidth;
	}

}
