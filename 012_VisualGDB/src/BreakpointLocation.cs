using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A breakpoint of gdb (one request that gdb may bind at several code locations), as the
/// engine's PendingBreakpoint2 drives it: its bindings, condition, pass count and hit count.
/// </summary>
public class BreakpointLocation : BreakpointHandle
{
	readonly bool isData;

	public BreakpointLocation(IDebugLocation breakpoint, bool isData)
		: base(breakpoint)
	{
		this.isData = isData;
	}

	IAdvancedBreakpoint Advanced => Breakpoint as IAdvancedBreakpoint;

	internal void SetOwner(PendingBreakpoint2 owner)
	{
		Breakpoint.Tag3 = owner;
		Program = owner?.Program;
	}

	/// <summary>True once gdb has bound the breakpoint to code.</summary>
	public bool IsBound()
	{
		return Breakpoint.IsResolved;
	}

	/// <summary>The code locations gdb bound the breakpoint to.</summary>
	public IEnumerable<BreakpointBinding> GetBindings()
	{
		var locations = Advanced?.Locations ?? new IBreakpointInstance[0];
		return locations.Select(l => (BreakpointBinding)new InstanceBinding(this, l)).ToArray();
	}

	public void Remove()
	{
		RemoveCurrentBreakpointFromGDB();
	}

	public void Enable(bool enabled)
	{
		SetEnabledFlag(enabled);
	}

	/// <summary>
	/// Sets the condition; when isExpression is true the breakpoint stops when the expression's
	/// value changes rather than when it is true. A null condition always stops.
	/// </summary>
	public void SetCondition(string condition, bool isExpression)
	{
		Advanced?.SetCondition(condition, isExpression);
	}

	public void SetPassCount(PassCountMode mode, int count)
	{
		Advanced?.SetPassCount(mode, count);
	}

	/// <summary>How many times the breakpoint was hit, as gdb counts it.</summary>
	public int GetHitCount()
	{
		return Advanced?.IgnoreCount ?? 0;
	}

	public void SetHitCount(int count)
	{
		if (Advanced != null)
			Advanced.IgnoreCount = count;
	}

	/// <summary>True for a data breakpoint (a watched variable).</summary>
	public bool IsData()
	{
		return isData;
	}
}
