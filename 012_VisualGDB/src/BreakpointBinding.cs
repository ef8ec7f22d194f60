/// <summary>
/// One place where the debugger has bound a breakpoint, as the engine's bound breakpoint objects
/// see it. The owner is the IDE-side object that represents the binding.
/// </summary>
public interface BreakpointBinding
{
	/// <summary>The program the binding belongs to.</summary>
	Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 k { get; }

	ulong GetAddress();

	object GetOwner();

	void SetOwner(object owner);

	void SetEnabled(bool enabled);

	/// <summary>Deletes the binding in the debugger.</summary>
	void Remove();
}
