/// <summary>
/// An extra property page that a project node shows next to its own properties: which page it
/// is (a) and the object the page edits (b).
/// </summary>
public class el2
{
	public k4.b a;
	public object b;

	public override string ToString() => a + ": " + b;
}
