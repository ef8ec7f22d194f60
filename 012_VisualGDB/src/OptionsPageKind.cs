/// <summary>
/// Option pages that components can ask the package to open.
/// </summary>
public enum OptionsPageKind
{
	General,
	CodeJumps,
	AdvancedBuildLog,
}
