/// <summary>
/// An extra entry of a toolchain selection list that is not a toolchain itself but can produce
/// one (install a package, let the user download more): TryGetPath runs it and gives the
/// toolchain path when it can provide one.
/// </summary>
interface ToolchainChoiceBase
{
	bool CanProvidePath { get; }
	bool TryGetPath(out string path);
}
