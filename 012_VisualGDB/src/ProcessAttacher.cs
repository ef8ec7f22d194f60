/// <summary>
/// A debugger session that can attach to a running process by its ID; the attach callback of an
/// attach session uses it once the debugger is up. error receives the debugger's message when
/// attaching fails.
/// </summary>
public interface ProcessAttacher
{
	bool AttachToPid(int pid, out string error, bool isNewSession);

	/// <summary>The same as AttachToPid.</summary>
	bool e1(int pid, out string error, bool isNewSession);
}
