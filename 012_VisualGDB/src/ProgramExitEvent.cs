/*
 * Debugger event for program exit, carrying the exit code given at construction and returning it
 * with 0, which is S_OK.
 */
using System;
using Microsoft.VisualStudio.Debugger.Interop;

internal class ProgramExitEvent : DebugEventBase, IDebugProgramDestroyEvent2
{
	readonly uint _ExitCode;

	public ProgramExitEvent(IDebugProgram2 program, uint exitCode)
		: base(program)
	{
		_ExitCode = exitCode;
	}

	public override Type EventInterface { get { return typeof(IDebugProgramDestroyEvent2); } }

	public int GetExitCode(out uint pdwExitCode)
	{
		pdwExitCode = _ExitCode;
		return 0;
	}
}
