using System.Collections.Generic;

/// <summary>A project tree item that can be dragged, cut or copied.</summary>
public interface IDraggableItem
{
	/// <summary>
	/// The drop effects the item allows when dragged together with the items already picked
	/// (None when it cannot go with them).
	/// </summary>
	ItemDropEffects GetDragEffects(List<IDraggableItem> alreadySelected);
}
