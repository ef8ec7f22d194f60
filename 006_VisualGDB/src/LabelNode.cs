/// <summary>
/// A label ("retry:") found by the declarator parser at the start of a statement.
/// </summary>
public class LabelNode : Declarator
{
	/// <summary>The ':' that ends the label; it terminates the label statement.</summary>
	public TokenTypes.Token f;
}
