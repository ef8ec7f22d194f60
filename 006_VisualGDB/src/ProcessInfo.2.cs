/// <summary>
/// A process that a debugger can attach to: a is the program's path (or command line when the
/// path is not known), b its process ID.
/// </summary>
public class ProcessInfo
{
	public readonly string a;
	public readonly int b;

	public ProcessInfo(string path, int pid)
	{
		a = path;
		b = pid;
	}

	public override string ToString() => b + " " + a;
}
