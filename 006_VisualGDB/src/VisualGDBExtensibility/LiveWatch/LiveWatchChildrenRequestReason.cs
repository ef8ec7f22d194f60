namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Why the tree asks a node for its children.
	/// </summary>
	public enum LiveWatchChildrenRequestReason
	{
		NodeCreatedExpanded,
		NodeExpandedExplicitly,
		RefreshingSingleNode,
		ProcessingDirectNodeGroup,
	}
}
