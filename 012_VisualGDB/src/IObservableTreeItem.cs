/// <summary>
/// A project tree item whose shown state can change while the tree is open: AddPropertyChangedHandler subscribes to its
/// property changes, IsBold tells whether it is shown in bold (for example the startup item), IsExpandedByDefault whether
/// it is expanded by default and HandlesOpen whether it handles being opened
/// (double click, Enter) itself instead of having its document opened.
/// </summary>
public interface IObservableTreeItem
{
	void AddPropertyChangedHandler(ItemPropertyChangedHandler handler);

	bool IsBold();

	bool IsExpandedByDefault();

	bool HandlesOpen();
}
