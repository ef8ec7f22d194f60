/// <summary>
/// The debugged process as the IDE's process object reports it.
/// </summary>
public class ProgramInfo
{
	public string executablePath;
	/// <summary>Process ID the debugger adapter reports for the program.</summary>
	public int gdbAdaperPID;
	/// <summary>Target architecture name, or null if not known.</summary>
	public string cpuArchitecture;

	public ProgramInfo(string executablePath, int pid)
	{
		this.executablePath = executablePath;
		gdbAdaperPID = pid;
	}

	public override string ToString()
	{
		return string.Format("{0} ({1})", executablePath, gdbAdaperPID);
	}
}
