using System.Runtime.CompilerServices;
using VisualGDBExtensibility;

/// <summary>
/// The expression evaluators the package's stack frames format their variables with.
/// </summary>
public partial class DebugSession
{
	readonly ConditionalWeakTable<IStackFrame, GdbExpressionEvaluator> _FrameEvaluators = new ConditionalWeakTable<IStackFrame, GdbExpressionEvaluator>();

	/// <summary>
	/// The evaluator of the frame's expressions (locals, registers, watch expressions and their
	/// custom visualizers). Each frame object gets one, which is reused while the frame object lives.
	/// </summary>
	public GdbExpressionEvaluator GetOrCreateCustomFormatter(IStackFrame frame)
	{
		return _FrameEvaluators.GetValue(frame, f => new GdbExpressionEvaluator(this, f));
	}
}
