/// <summary>
/// What the user may do with a project tree node from the tree itself: nothing beyond the
/// defaults, look only, remove it, or rename and remove it. Nodes report it through their kind
/// property, and file backends through TryGetStatus. The one-letter members are the names older
/// node classes use for the same values.
/// </summary>
public enum ConfigureResult
{
	/// <summary>The node decides nothing itself; the tree's defaults apply (the project's own default).</summary>
	a = 0,
	None = a,

	/// <summary>Shown read-only: the item is not handled by an editable backend, so it can be neither renamed nor removed.</summary>
	ReadOnly = 1,
	c = ReadOnly,
	Unavailable = ReadOnly,

	/// <summary>Can be removed from the project but not renamed (a non-source sketch file, the default linker script, a resource with no linked file).</summary>
	d = 2,

	/// <summary>Can be renamed and removed.</summary>
	Editable = 3,
	e = Editable,
	Available = Editable,

	/// <summary>A virtual folder: items can be added to it, moved into it and it can be renamed.</summary>
	Folder = 4,

	/// <summary>A build target node.</summary>
	Target = 5,

	/// <summary>A folder browsed while no edit session is open: its contents are only shown.</summary>
	Browse = 6,

	/// <summary>A folder of a project with an open edit session: shown and edited like a virtual folder.</summary>
	ExposeAsFolder = 7,
}
