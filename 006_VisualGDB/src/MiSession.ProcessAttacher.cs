/// <summary>An MI session attaches to a process with -target-attach.</summary>
public abstract partial class MiSession : ProcessAttacher
{
	bool ProcessAttacher.AttachToPid(int pid, out string error, bool isNewSession)
	{
		return Attach(pid, out error, isNewSession);
	}

	bool ProcessAttacher.e1(int pid, out string error, bool isNewSession)
	{
		return Attach(pid, out error, isNewSession);
	}
}
