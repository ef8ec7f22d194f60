/// <summary>
/// The target filter of a CMake project. Projects whose analyzer removes targets itself (the
/// ESP-IDF project removes components from its CMakeLists.txt files) turn it on: a target whose
/// removal is pending is then left out of the project's targets until CMake reports the new code
/// model, as the tree already leaves it out.
/// </summary>
internal partial class CMakeProject
{
	/// <summary>True when targets pending removal are left out of Targets.</summary>
	protected bool NodeFilterEnabled { get; set; }

	/// <summary>Whether the target node is listed among the project's targets.</summary>
	bool IsListed(PipelineTargetItem item)
	{
		if (!NodeFilterEnabled || item?.Target == null)
			return true;
		return _CodeModelAnalyzer?.GetPendingChanges(item.Target)?.Removed != true;
	}
}
