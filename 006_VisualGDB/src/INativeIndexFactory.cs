/// <summary>
/// Creates the native source index (a COM object) for a working directory, with the clang options
/// and include paths it parses with; null arrays go with a zero count.
/// </summary>
public interface INativeIndexFactory
{
	INativeBuildHost CreateIndex(string workingDir, int optionCount, string[] clangOptions, int pathCount, string[] clangPaths, string name);
}
