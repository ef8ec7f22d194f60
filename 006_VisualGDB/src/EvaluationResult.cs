/// <summary>
/// Live access to the memory of a running target. Start brings up the evaluator behind it; it is
/// safe to call more than once.
/// </summary>
public interface EvaluationResult
{
	void Start();

	void Write(ulong address, byte[] data);
}
