/// <summary>
/// A debugger session attached to a Linux kernel: reads target memory and expressions, loads the
/// symbols of kernel modules and relocates their sections, and unloads the module under test.
/// </summary>
public interface IDebugSession
{
	event GdbStopHandler AfterStop;

	/// <summary>
	/// Returns the bytes read from address, fewer than size when the read stops early; error is
	/// nonzero when the read failed.
	/// </summary>
	byte[] ReadTrimmedMemory(ulong address, int size, out uint error);

	string EvaluateExpression(string expression, int threadId, int frame, bool flag = true);

	MiResponse ExecuteCliCommand(string format, params object[] args);

	void LogError(string message);

	void LoadModuleSymbols(KernelModuleInfo module, bool force, bool quiet, string symbolFile);

	/// <summary>
	/// Runs while the target is held by scope, so the new section addresses take effect before it
	/// resumes.
	/// </summary>
	void RelocateModuleSections(CommandScope scope, KernelModuleInfo module);

	/// <summary>
	/// Returns false while the module cannot be unloaded yet; callers retry.
	/// </summary>
	bool TryUnloadModule();

	ITerminalSession ProgramOutputView { get; }
}
