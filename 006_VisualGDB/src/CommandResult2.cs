/// <summary>
/// The result of a command run on a build machine: its exit code and the output it printed
/// (lines joined with "\n"). The one-letter members are the names the executors fill in.
/// </summary>
public struct CommandResult2
{
	public int ReturnCode;
	public string StandardOutput;

	public bool Success => ReturnCode == 0;

	/// <summary>See Success.</summary>
	public bool Successful => Success;

	public string OutputText => StandardOutput;

	public int a { get { return ReturnCode; } set { ReturnCode = value; } }
	public string d { get { return StandardOutput; } set { StandardOutput = value; } }

	public override string ToString() => string.Format("exit code {0}: {1}", ReturnCode, StandardOutput);
}
