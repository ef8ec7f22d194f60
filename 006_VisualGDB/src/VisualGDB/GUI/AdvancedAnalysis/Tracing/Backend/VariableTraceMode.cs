/*
 * Trace depth for a variable: none, shallow or deep.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	public enum VariableTraceMode
	{
		None,
		Shallow,
		Deep
	}
}
