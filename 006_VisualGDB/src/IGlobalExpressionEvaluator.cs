/// <summary>
/// An evaluator of expressions in the global scope of the debugged program.
/// </summary>
public interface IGlobalExpressionEvaluator
{
}
