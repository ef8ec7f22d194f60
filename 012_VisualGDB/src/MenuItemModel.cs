/// <summary>
/// One entry of a dynamic menu; its ToString is the text shown for it.
/// </summary>
public interface MenuItemModel
{
	void Execute();
}
