/// <summary>
/// A pre-compiled package whose sources can be downloaded on demand when the debugger steps into
/// them: its ID and version (which together name the download), its display name and the
/// directory its sources were built from.
/// </summary>
public class DownloadableSourcePackage
{
	public string UniqueID;
	public string Version;
	public string Name;
	public string OriginalDirectory;

	public override string ToString() => UniqueID + "-" + Version;
}
