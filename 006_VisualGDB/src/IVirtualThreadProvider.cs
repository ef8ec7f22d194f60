/// <summary>
/// Lists the RTOS threads of the debugged program, reading the RTOS's structures through the
/// evaluator it is given.
/// </summary>
public interface IVirtualThreadProvider
{
	IVirtualThread[] GetVirtualThreads(IGlobalExpressionEvaluator evaluator);
}
