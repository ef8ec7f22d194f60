/// <summary>
/// The label a child of a watched variable is shown with ("[3]" for an array element, the member
/// name for a field). The one-letter member is the name the symbol parser uses.
/// </summary>
public class ChildLabel
{
	public string Text;

	public string c { get { return Text; } set { Text = value; } }

	public override string ToString() => Text;
}
