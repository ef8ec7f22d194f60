/*
 * Sets the trace granularity; each member carries a display label, and Symbol is shown as
 * Functions.
 */
namespace VisualGDB.Backend.Embedded.Tracing
{
	public enum TraceGranularity
	{
		[DisplayLabel("Instructions")]
		Instruction,
		[DisplayLabel("Lines")]
		Line,
		[DisplayLabel("Functions")]
		Symbol,
	}
}
