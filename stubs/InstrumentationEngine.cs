// Stand-in for the native ELF instrumentation engine, which rewrites an embedded program's ELF
// file so that every function enters and leaves through the profiler's hooks. That engine is not
// part of this source and cannot be had here: the stand-in instruments no function, so the
// instrumenting profiler reports that nothing could be instrumented and does not start.
using System.Collections.Generic;

/// <summary>
/// The contract between the instrumenting profilers and the ELF instrumentation engine.
/// </summary>
public static class InstrumentationEngine
{
	/// <summary>
	/// The profiler side that the engine reports the instrumented functions to.
	/// </summary>
	public interface IAnalysisHost
	{
	}

	/// <summary>
	/// Receives the engine's messages while it instruments a binary.
	/// </summary>
	public interface IInstrumentationSink
	{
		/// <summary>Reports an error; a fatal one ends the analysis.</summary>
		void ReportError(string message, bool isFatal);

		void ReportWarning(string message);

		/// <summary>Passes on a line of the engine's or the program's output.</summary>
		void Write(string text);
	}

	/// <summary>
	/// The running program's instrumentation state; b is the address of the table of per-function
	/// flags (one 32-bit word per hooked function) that the profiler writes to turn hooks on or off.
	/// </summary>
	public interface IStopListener
	{
		ulong b { get; }
	}

	/// <summary>
	/// The functions that must not be instrumented.
	/// </summary>
	public class NonInstrumentableList
	{
	}

	/// <summary>
	/// One call that the instrumented program makes through an RTOS analysis hook: calls to
	/// SourceFunction are sent to TargetFunction (the hook), which calls the original.
	/// </summary>
	public class RedirectionRule
	{
		public string SourceFunction;
		public string TargetFunction;
	}

	/// <summary>
	/// The hooks to add beside the entry and exit hooks.
	/// </summary>
	public class InstrumentationRequest
	{
		public List<RedirectionRule> Redirections;
	}

	/// <summary>
	/// Writes an instrumented copy of executable to instrumentedPath and returns the number of
	/// functions instrumented. The stand-in has no engine to do it and returns 0.
	/// </summary>
	public static int GenerateEntryExitFunctions(string executable, string instrumentedPath, NonInstrumentableList excluded, string hookName, InstrumentationRequest request, IAnalysisHost host)
	{
		return 0;
	}
}
