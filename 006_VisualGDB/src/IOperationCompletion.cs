/// <summary>
/// Completion handle of one build message being collected by a log sink: Complete records the
/// finished message, Cancel drops it when the parser does not take the line after all.
/// </summary>
public interface IOperationCompletion
{
	void Cancel();
	void Complete(ParsedBuildMessage message, int exitCode);
}
