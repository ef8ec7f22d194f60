using System.Collections.Generic;
using LanlaLix;

/// <summary>
/// The result of a profiling run as the function tree shows it: the top-level call tree nodes and
/// the totals that the percentage columns are computed from. Held in memory while profiling or
/// read back from a saved report.
/// </summary>
public interface CallTreeData
{
	/// <summary>The number of samples taken in the whole run.</summary>
	long TotalSampleCount { get; }

	/// <summary>The time the application ran in the whole run.</summary>
	long TotalApplicationTime { get; }

	/// <summary>The top-level nodes of the call tree.</summary>
	IEnumerable<ICallTreeNode> GetNodeList();
}
