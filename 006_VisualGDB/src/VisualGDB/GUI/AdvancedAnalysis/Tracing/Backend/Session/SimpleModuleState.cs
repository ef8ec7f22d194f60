/*
 * Module states: loaded, unloaded or mismatched.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	public enum SimpleModuleState
	{
		Loaded, Unloaded, Mismatched
	}
}
