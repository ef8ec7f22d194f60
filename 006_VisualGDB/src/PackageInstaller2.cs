using System;
using System.IO;
using BSPEngine;

/// <summary>
/// Downloads one catalog package and unpacks it into a directory of the caller's choosing, as
/// two steps of the caller's progress reporter: the download, then the unpacking.
/// </summary>
public static class PackageInstaller2
{
	/// <summary>
	/// The directory is made when missing; files already in it are replaced. A wrong size or
	/// hash of the download, or an abort, throws before anything is unpacked.
	/// </summary>
	public static void DownloadPackageAndInstallIt(IBuildTask reporter, DownloadablePackage package, string targetDirectory)
	{
		string name = package.PackageDescription ?? package.PackageID;
		string archive = PackageDownloader.DownloadFileList(package.BuildURLList(), package.PackageSize, package.PackageHash, 1, reporter, null, name);
		try
		{
			reporter?.ReportTaskCompletion(true);
			Directory.CreateDirectory(targetDirectory);
			reporter?.AppendLogLine("Unpacking " + name + " to " + targetDirectory + "...");
			PackageDownloader.ExtractArchive(archive, targetDirectory, true, null, reporter, null);
			if (reporter != null && reporter.IsAborted)
				throw new OperationCanceledException();
			reporter?.ReportTaskCompletion(true);
		}
		finally
		{
			File.Delete(archive);
		}
	}
}
