/// <summary>
/// An entry of a menu whose items are made at run time (such as the debugger setups of a
/// project): its ToString is the menu text and Start runs it.
/// </summary>
public interface yc2
{
	void Start();
}
