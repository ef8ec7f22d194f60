/// <summary>
/// A project tree item whose shown state can change while the tree is open: d1 subscribes to its
/// property changes, n1 tells whether it is shown in bold (for example the startup item), q whether
/// it is expanded by default and c_2 whether it handles being opened
/// (double click, Enter) itself instead of having its document opened.
/// </summary>
public interface r73
{
	void d1(ItemPropertyChangedHandler handler);

	bool n1();

	bool q();

	bool c_2();
}
