/// <summary>
/// What a project tree node lets the current selection do (drop or remove items, run its
/// actions): nothing, or the operation asked for.
/// </summary>
public enum NodeState
{
	/// <summary>The selection cannot be handled here.</summary>
	Invalid = 0,
	Disabled = Invalid,
	/// <summary>The selection can be handled (e.g. files from disk can be added).</summary>
	SupportsAddFilesFromDisk = 1,
	Enabled = SupportsAddFilesFromDisk,
}
