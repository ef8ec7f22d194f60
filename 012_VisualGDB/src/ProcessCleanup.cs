/// <summary>A debug session that leaves processes behind (gdb, gdbserver, the debugged program) and ends them when it shuts down.</summary>
public interface ProcessCleanup
{
	/// <summary>Ends the processes the session started.</summary>
	void b_4();
}
