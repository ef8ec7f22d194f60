using System.IO;

public static partial class PackageDownloader
{
	/// <summary>
	/// The folder that files of a removed package are moved to (FileHelper.DeleteFiles backs
	/// them up there), so a package deleted by mistake can still be recovered by hand.
	/// </summary>
	public static string FileMask => Path.Combine(Path.GetTempPath(), "RemovedArduinoPackages");
}
