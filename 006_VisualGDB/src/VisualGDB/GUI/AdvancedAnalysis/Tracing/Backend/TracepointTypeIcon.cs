/*
 * Icon kinds for tracepoints, one of which each picker node shows.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public enum TracepointTypeIcon
	{
		None, KernelTracepoint, Function, InlineFunction, Module, SourceLine, Unknown, Folder,
	}
}
