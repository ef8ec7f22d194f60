/*
 * Report layouts: tree from entry, tree from main, or all functions.
 */
namespace VisualGDB.WPF.Profiler
{
	public enum ProfilingReportViewMode
	{
		TreeFromEntry,
		TreeFromMain,
		AllFunctions,
	}
}
