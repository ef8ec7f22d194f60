/// <summary>The names under which the debugger objects record what was used.</summary>
internal static class ProtocolHelper
{
	/// <summary>A step (into, over or out) was asked for.</summary>
	public const string SteppingFeature = "Debugging.Stepping";

	/// <summary>The memory context of an expression was asked for (memory window, pointer value).</summary>
	public const string MemoryContextEvent = "Debugging.MemoryContext";

	/// <summary>A pending breakpoint was created.</summary>
	public const string CheckToken = "Debugging.Breakpoints";
}
