using System.Collections.Generic;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A debugger for a language that runs on top of the native program (e.g. a script engine);
	/// a session lists the ones it has.
	/// </summary>
	public interface IHighLevelLanguageEngine
	{
		/// <summary>
		/// A breakpoint in the engine's own code at the location; null when the location is not
		/// the engine's, so that gdb sets a native breakpoint there. The project settings come as
		/// object, as the extension API hands them out elsewhere.
		/// </summary>
		IHighLevelLanguageBreakpoint TryCreateBreakpoint(object projectSettings, RawSourceLocation location);

		/// <summary>
		/// Rewrites a thread's native frames in place (e.g. replaces interpreter frames by the
		/// script's frames); state is what the engine keeps for the session between calls.
		/// </summary>
		void FilterStackFrames(DebugSession session, List<IStackFrame> frames, out object state);
	}
}
