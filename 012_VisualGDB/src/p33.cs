using System.Collections.Generic;

/// <summary>A project tree item that dragged or pasted items can be dropped on (a folder, a project).</summary>
public interface p33
{
	/// <summary>The effects a drop of the items would have here (None when they cannot be dropped).</summary>
	ItemDropEffects a_6(IEnumerable<IDraggableItem> sources);

	/// <summary>Drops the items here with the given effect (copy or move).</summary>
	void b_6(IEnumerable<IDraggableItem> sources, ItemDropEffects effect);
}
