namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Where a symbol row stands in a flattened tree: its depth and whether it has children and
	/// shows them.
	/// </summary>
	public class HierarchicalNodeInfo
	{
		public HierarchicalNodeInfo(int level, bool hasChildren, bool isExpanded)
		{
			Level = level;
			HasChildren = hasChildren;
			IsExpanded = isExpanded;
		}

		public int Level { get; }
		public bool HasChildren { get; }
		public bool IsExpanded { get; set; }
	}
}
