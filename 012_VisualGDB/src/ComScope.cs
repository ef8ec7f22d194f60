/// <summary>
/// The settings scope a debug session runs in, as handed to the session window when a session
/// starts. BreakpointMessages holds the breakpoint requests that other components send to the
/// IDE.
/// </summary>
public abstract class ComScope
{
	public static class BreakpointMessages
	{
		public enum BreakpointKind
		{
			Source,
			Function,
		}

		/// <summary>
		/// A request to set a breakpoint in the IDE: at a 0-based line of a file, or on a function.
		/// </summary>
		public class BreakpointRequest
		{
			public BreakpointKind Kind;
			public string File;
			public uint Line;
			public string FunctionName;
		}
	}
}
