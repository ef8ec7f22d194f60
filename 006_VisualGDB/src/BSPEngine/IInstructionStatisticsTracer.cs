/*
 * Declares a disposable tracer that exposes overall execution totals and answers per-range
 * queries, with InstructionStatisticsType flags choosing which counters to fill; All is 7, the OR
 * of FetchCounts, ExecCounts and SkipCounts.
 */
using System;

namespace BSPEngine
{
	[Flags]
	public enum InstructionStatisticsType
	{
		None = 0,
		FetchCounts = 1,
		ExecCounts = 2,
		SkipCounts = 4,
		All = 7,
	}

	public interface IStatisticalInstructionTracer : IDisposable
	{
		StructuredTraceStatistics Statistics { get; }
		InstructionRangeStatistics QueryInstructionRangeStatistics(InstructionStatisticsType types, ulong startAddress, int rangeSizeInBytes);
		void Stop();
	}
}
