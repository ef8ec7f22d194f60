/*
 * Exposes the built-in type sizes as a DebuggerSession.RegisterState value.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch
{
	public interface IGraphExpressionEvaluator
	{
		DebuggerSession.RegisterState BuiltinTypeSizes { get; }
	}
}
