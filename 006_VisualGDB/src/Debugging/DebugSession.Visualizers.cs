/// <summary>
/// The visualizer files of the session, which the expression evaluators of its stack frames
/// apply to the expressions they hand out.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// Applies the loaded visualizer files to expressions; null when none are loaded.
	/// </summary>
	internal ExpressionFilterLoader NatvisProcessor;
}
