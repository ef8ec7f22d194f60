using System.Collections.Generic;

/// <summary>A project tree item that dragged or pasted items can be dropped on (a folder, a project).</summary>
public interface IItemDropTarget
{
	/// <summary>The effects a drop of the items would have here (None when they cannot be dropped).</summary>
	ItemDropEffects GetDropEffects(IEnumerable<IDraggableItem> sources);

	/// <summary>Drops the items here with the given effect (copy or move).</summary>
	void Drop(IEnumerable<IDraggableItem> sources, ItemDropEffects effect);
}
