/*
 * Stores a base directory, file name and relative path, and turns them into path strings by
 * expanding variables and then normalizing the result.
 */
using MeldeTia.Tools;
public class WindowsSideTransformation
{
	public string BaseDirectory;

	public string FileName;

	public string RelativePath;

	public string ResolveRelativePath(VariableManager variableManager)
	{
		return PathUtils.Normalize(variableManager.ExpandVariables<string>(this.RelativePath));
	}

	public string ResolveCombinedPath(VariableManager variableManager)
	{
		// Both parts are expanded before Path.Combine, so if the expanded file name is rooted,
		// Combine returns it and drops the base directory.
		return PathUtils.Normalize(System.IO.Path.Combine(variableManager.ExpandVariables<string>(this.BaseDirectory), variableManager.ExpandVariables<string>(this.FileName)));
	}
}
