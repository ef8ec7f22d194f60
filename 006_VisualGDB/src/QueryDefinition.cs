/// <summary>
/// A statement to be added to a CMake file when one is missing: the command and its arguments,
/// e.g. "set(VAR a b)" or "add_embedded_resource(NAME x SOURCE y TARGETS z)".
/// </summary>
public class QueryDefinition
{
	public string correspondingCommand;
	public string[] parameters;
	/// <summary>
	/// The command is one of the project's own CMake functions rather than a CMake built-in, so
	/// the file must include the script that defines it.
	/// </summary>
	public bool IsExtensionCommand;

	public QueryDefinition()
	{
	}

	public QueryDefinition(string command, string[] arguments)
	{
		correspondingCommand = command;
		parameters = arguments;
	}

	public override string ToString() => correspondingCommand + "(" + string.Join(" ", parameters ?? new string[0]) + ")";
}
