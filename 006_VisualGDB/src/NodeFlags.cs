using System;

/// <summary>
/// Traits of a node of a trace data layout, combined as flags. The members keep the short names
/// the layout builder uses for them.
/// </summary>
[Flags]
public enum NodeFlags
{
	/// <summary>A plain node (a member, an element or a string) with no other trait.</summary>
	d = 0,
	/// <summary>Set on the wrapper of an indexed pointer target and on a struct pointer target.</summary>
	a = 1 << 0,
	/// <summary>A node the builder adds for a pointer target ("[i]", "[0]"), not a field of the data.</summary>
	b = 1 << 1,
	/// <summary>Shows the raw value of a pointer.</summary>
	f = 1 << 2,
	/// <summary>A pointer whose target is traced.</summary>
	i = 1 << 3,
	/// <summary>Has member or element children.</summary>
	k = 1 << 4,
	/// <summary>Backed by a view of the traced memory.</summary>
	l = 1 << 5,
	/// <summary>An array.</summary>
	n = 1 << 6,
	/// <summary>The single target ("[0]") of a pointer.</summary>
	o = 1 << 7,
}
