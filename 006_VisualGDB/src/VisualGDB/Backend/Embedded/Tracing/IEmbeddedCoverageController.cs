/*
 * Bundles what a coverage view uses: an execution stepper, a disassembly adornment provider, the
 * coverage information source, global statistics and a recent-lines snapshot. It adds a settable
 * suspended flag and a SupportsRecentLines flag.
 */
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Embedded.Tracing
{
	interface IEmbeddedCoverageController
	{
		ExecutionStepper Stepper { get; }
		IRegionListProvider DisassemblyAdornmentManager { get; }
		IEmbeddedCodeCoverageInformationSource CoverageInfo { get; }
		StatisticsEntry[] GlobalStatistics { get; }
		bool IsSuspended { get; set; }
		IRecentLinesSnapshot RecentLinesSnapshot { get; }
		bool SupportsRecentLines { get; }
	}
}
