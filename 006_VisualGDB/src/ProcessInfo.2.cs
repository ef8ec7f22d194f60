/// <summary>
/// A process that a debugger can attach to: Path is the program's path (or command line when the
/// path is not known), ProcessId its process ID.
/// </summary>
public class ProcessInfo
{
	public readonly string Path;
	public readonly int ProcessId;

	public ProcessInfo(string path, int pid)
	{
		Path = path;
		ProcessId = pid;
	}

	public override string ToString() => ProcessId + " " + Path;
}
