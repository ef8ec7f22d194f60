namespace VisualGDB.Wizard.Linux
{
	/// <summary>
	/// How an imported project's sources appear in Solution Explorer: with their directory
	/// structure, all in the root folder, or not at all (they can be added by hand).
	/// </summary>
	public enum SourceImportMode
	{
		ImportWithSubdirs,
		ImportPlain,
		DoNotImport,
	}
}
