/// <summary>
/// One entry of a drop-down menu that a tree node fills at run time (the run, startup target and
/// debugger setup menus): the menu shows its ToString() text and calls Start when it is chosen.
/// </summary>
public interface CommandDescriptor
{
	void Start();
}
