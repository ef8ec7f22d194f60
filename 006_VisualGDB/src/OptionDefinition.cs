/// <summary>
/// One positional component of a CMake command's argument array ("%name=a|b" in a statement
/// definition's 'subformat'): the name of the group it fills and the values it accepts (null or
/// empty when it takes any argument).
/// </summary>
public class OptionDefinition
{
	/// <summary>The name of the group the component fills.</summary>
	public string Variable;

	/// <summary>The values the component accepts; null when any argument matches.</summary>
	public ArgumentModel.ParsedName[] Constraint;

	public string Name => Variable;

	public ArgumentModel.ParsedName[] Names => Constraint;
}
