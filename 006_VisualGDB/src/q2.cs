/// <summary>
/// How the files of a target are arranged in the project tree: sorted by name rather than kept
/// in build order, and path levels with a single child folded into their parent.
/// </summary>
public struct q2
{
	public bool SortByName;
	public bool FoldSingleItemPathLevels;
}
