using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;

/// <summary>
/// A breakpoint the session created for an IDE breakpoint request, as the engine's pending
/// breakpoint drives it: the pending breakpoint is kept as the breakpoint's owner (so the
/// session's breakpoint events lead back to it), and the breakpoint is enabled, disabled and
/// removed through the session.
/// </summary>
public class BreakpointHandle
{
	protected readonly IDebugLocation Breakpoint;
	protected IDebugProgram2 Program;

	public BreakpointHandle(IDebugLocation breakpoint)
	{
		Breakpoint = breakpoint;
	}

	internal void AttachPendingBreakpoint(PendingBreakpoint owner)
	{
		Breakpoint.Tag3 = owner;
		Program = owner?.Program;
	}

	/// <summary>True once the debugger has placed the breakpoint in the program's code.</summary>
	public bool IsResolved()
	{
		return Breakpoint.IsResolved;
	}

	/// <summary>Deletes the breakpoint in the debugger.</summary>
	public void RemoveCurrentBreakpointFromGDB()
	{
		Breakpoint.Remove();
	}

	public void SetEnabledFlag(bool enabled)
	{
		Breakpoint.IsEnabled = enabled;
	}

	public bool IsEnabled()
	{
		return Breakpoint.IsEnabled;
	}

	/// <summary>
	/// Where the breakpoint is bound: its first code location, or a binding without an address
	/// when the debugger placed it in no code of its own.
	/// </summary>
	public BreakpointBinding GetBreakpointInfo()
	{
		IBreakpointInstance first = (Breakpoint as IAdvancedBreakpoint)?.Locations?.FirstOrDefault();
		return new InstanceBinding(this, first);
	}

	/// <summary>One code location of the breakpoint as a binding of the IDE's bound breakpoint.</summary>
	protected sealed class InstanceBinding : BreakpointBinding
	{
		readonly BreakpointHandle owner;
		readonly IBreakpointInstance instance;
		object bindingOwner;

		public InstanceBinding(BreakpointHandle owner, IBreakpointInstance instance)
		{
			this.owner = owner;
			this.instance = instance;
		}

		public IDebugProgram2 k => owner.Program;

		public ulong GetAddress()
		{
			return instance?.Address ?? 0;
		}

		public object GetOwner()
		{
			return instance != null ? instance.Tag4 : bindingOwner;
		}

		public void SetOwner(object value)
		{
			if (instance != null)
				instance.Tag4 = value;
			else
				bindingOwner = value;
		}

		public void SetEnabled(bool enabled)
		{
			if (instance != null)
				instance.IsEnabled = enabled;
			else
				owner.SetEnabledFlag(enabled);
		}

		/// <summary>
		/// The debugger cannot delete one location of a breakpoint, so the location is disabled;
		/// a breakpoint without locations of its own is deleted.
		/// </summary>
		public void Remove()
		{
			if (instance != null)
				instance.Disable();
			else
				owner.RemoveCurrentBreakpointFromGDB();
		}
	}
}
