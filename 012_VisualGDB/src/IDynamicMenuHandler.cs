/// <summary>A command handler of a project tree item that fills a dynamic menu (for instance a list of targets).</summary>
public interface IDynamicMenuHandler : IItemCommandHandler
{
	/// <summary>The entries of the dynamic menu that starts at the given command; null when the item has none for it.</summary>
	IDynamicMenuItem[] GetDynamicMenuItems(object key);
}
