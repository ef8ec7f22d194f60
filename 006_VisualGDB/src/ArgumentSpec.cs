/// <summary>
/// How the arguments of one CMake command split into named groups, as a statement definition
/// file gives it: the leading components that each take one argument (with the values they
/// accept), the named keyword sections that follow in order (e.g. "SOURCES", "PRIVATE"), and the
/// statement that ends the array when its arguments continue in another statement.
/// </summary>
public class ArgumentSpec
{
	/// <summary>The positional components, each matching one argument ("%name=a|b" in the 'subformat').</summary>
	public OptionDefinition[] IntraArrayMatchFormat;

	/// <summary>The keyword sections in the order the definition lists them.</summary>
	public OptionSpec[] Right;

	/// <summary>The statement whose arguments continue the array ("@name" in the 'subformat'); null when none.</summary>
	public string FormatTerminatorStatementName;

	/// <summary>The name of the group that takes the arguments left after the components and sections; null for an unnamed one.</summary>
	public string RestName;

	/// <summary>Set by the "deleteonempty" flag: a statement left with no arguments by an edit is removed rather than kept empty.</summary>
	public bool DeleteEntryIfEmpty;

	public OptionDefinition[] Options => IntraArrayMatchFormat;

	/// <summary>
	/// The arguments a new statement of this definition gets after the ones its conditions fill:
	/// for each positional component limited to a set of values (such as a scope keyword), the
	/// first value it accepts. Components that take any argument are left to the conditions.
	/// </summary>
	public System.Collections.Generic.IEnumerable<string> GetDefaultArguments()
	{
		foreach (var component in IntraArrayMatchFormat ?? new OptionDefinition[0])
			if (component?.Constraint != null && component.Constraint.Length > 0)
				yield return component.Constraint[0].Name;
	}

	public OptionSpec[] Patterns => Right;
}
