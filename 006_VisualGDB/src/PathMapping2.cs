/// <summary>
/// One substitution of a PathMapping: paths under the directory OriginalName are written as
/// ${VariableName}/relative.
/// </summary>
public class PathMapping2
{
	public readonly string VariableName;
	public readonly string OriginalName;

	public PathMapping2(string variableName, string originalName)
	{
		VariableName = variableName;
		OriginalName = originalName;
	}

	public override string ToString() => "${" + VariableName + "} = " + OriginalName;
}
