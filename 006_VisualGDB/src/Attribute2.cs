/// <summary>
/// An attribute written in brackets before a template definition, such as [Main] or
/// [Name(arguments)]; the arguments are null when no parentheses follow the name.
/// </summary>
public class Attribute2
{
	public readonly string Name;
	public readonly SourceSpan Location;
	public readonly Expression[] Arguments;

	public Attribute2(string name, SourceSpan location, Expression[] arguments)
	{
		Name = name;
		Location = location;
		Arguments = arguments;
	}

	public override string ToString()
	{
		return Name;
	}
}
