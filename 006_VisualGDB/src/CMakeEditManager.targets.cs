using System;

internal partial class CMakeEditManager
{
	/// <summary>
	/// Why a target is about to be read or edited; derived managers may redirect the edit to
	/// another target (for example the component that owns it) depending on the purpose.
	/// </summary>
	public enum TargetAccessKind
	{
		Identify,
		Query,
		Properties,
		Settings,
		DisplayName,
		Entries,
		SourceList,
		SourceGroups,
		References,
		Dependencies,
		Modify,
		Write,
		Removal,
	}

	[Flags]
	public enum TargetEditFlags
	{
		None = 0,
		/// <summary>
		/// The caller does not need the target's full property list, so incomplete properties are
		/// not loaded again.
		/// </summary>
		AllowIncompleteProperties = 1,
	}
}
