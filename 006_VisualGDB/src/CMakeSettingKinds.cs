/// <summary>
/// The kinds of values a CMake setting of a target holds (a CMake variable or a statement's
/// arguments), which decide how a property page shows and edits it, and the settings bridge of the
/// component manager that owns it.
/// </summary>
internal class CMakeSettingKinds
{
	public enum ValueKind
	{
		/// <summary>One string.</summary>
		String,
		/// <summary>A list of strings, one per argument.</summary>
		StringList,
		/// <summary>One path, relative to the target's source directory unless absolute.</summary>
		Path,
		/// <summary>A list of paths, each relative to the target's source directory unless absolute.</summary>
		PathList,
	}

	/// <summary>The component manager whose settings the bridge reads and writes.</summary>
	public readonly object Owner;

	public CMakeSettingKinds(object owner)
	{
		Owner = owner;
	}
}
