using System.Runtime.InteropServices;

/// <summary>Commands of the VSStd2K command set that the project tree routes to its items.</summary>
[Guid("1496A755-94DE-11D0-8C3F-00C04FC2AAE2")]
public enum IncludeExcludeCommand
{
	ExcludeFromProject = 1671,
	IncludeInProject = 1672,
}
