/// <summary>
/// Where the debugger evaluates an expression the user typed: the thread (Stack) and the frame
/// index within it (Depth).
/// </summary>
public struct EvaluationContext
{
	public int Stack;
	public int Depth;
}
