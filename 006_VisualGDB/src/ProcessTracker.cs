/// <summary>
/// Follows the processes of one target while a tool stops running instances of a program on it;
/// it holds the connection the processes are looked up and killed through.
/// </summary>
internal class ProcessTracker
{
	public readonly TargetController Target;

	public ProcessTracker(TargetController target)
	{
		Target = target;
	}
}
