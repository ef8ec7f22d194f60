/*
 * Downloads and unpacks a batch of Arduino packages inside a host progress operation.
 * InstallPackages builds two step captions per package and runs InstallPackagesCore, which fetches
 * each URL to a temporary file, extracts it into the target directory with the archive's top-level
 * folder stripped, and then deletes the file. A failing package is logged and recorded without
 * stopping the loop, and all failures are raised together after the last package.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
static class ArduinoPackageInstaller
{
public static int InstallPackages(IEnumerable<ArduinoPackageDownload> items)
{
var strings = items.SelectMany(x => new[] { "Downloading " + x.PackageName + "...", "Installing " + x.PackageName + "..." }).ToArray();
return HostHelpers.AppServices.Execute<int>(new IOperationCallback<int>(log => InstallPackagesCore(log, items)), "Installing Arduino packages...", new ErrorHandler2((Exception ex, ref bool handled) => PackageDownloader.OnDownloadError(ex, ref handled)), strings);
}
public static int InstallPackagesCore(IBuildTask log, IEnumerable<ArduinoPackageDownload> items)
{
int copied = 0;
bool atLestOneSucceeded = false;
List<Exception> errors = new List<Exception>();
foreach(var item in items)
{
try
{
var tempFile = PackageDownloader.DownloadFile(URLWithParameters.FromSingleURL(item.Url), 0L, null, 1, log, null, null);
atLestOneSucceeded = true;
if(log != null && log.IsAborted)
throw new OperationCanceledException();
try
{
Directory.CreateDirectory(item.TargetDirectory);
PackageDownloader.ExtractArchive(tempFile, item.TargetDirectory, true, new PackageDownloader.PathStripCallback(FileMatchTransformation), log, null);
copied++;
log?.ReportTaskCompletion(true);
}
finally
{
// The temporary archive is deleted even when extraction throws.
File.Delete(tempFile);
}
}
catch(Exception ex)
{
Logger.ErrorLog.HandleException(ex, "failed to install an Arduino package");
log.AppendLogLine(ex.Message);
errors.Add(ex);
log.ReportTaskCompletion(false);
if(!atLestOneSucceeded)
log.ReportTaskCompletion(false);
}
}

// When the operation was aborted, cancellation is reported instead of the collected errors;
// otherwise the exception carries both the success count and the errors.
if(errors.Count > 0)
{
if(log.IsAborted)
throw new OperationCanceledException();

throw new PackageDownloader.InstallationException(copied, errors);
}

return copied;
}

/// <summary>
/// Drops the first path component of each archive entry, so "avr/bin/gcc.exe" becomes
/// "bin/gcc.exe"; a name with no separator is kept as is.
/// </summary>
private static void FileMatchTransformation(string source, ref string destination)
{
int index = destination.IndexOfAny(new[] { '\\', '/' });
if(index != -1)
destination = destination.Substring(index + 1);
}
}
