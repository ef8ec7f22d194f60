/// <summary>
/// The common base of the expression evaluators a debug session hands out for a stack frame.
/// </summary>
public abstract class ExpressionEvaluatorBase
{
}
