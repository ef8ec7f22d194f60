/*
 * Checks PackageDownloader.InstallPackages with local file URLs. A zip is unpacked into its target
 * with the leading directory levels given by SkipTopDirectories dropped. A failed download keeps
 * the other entries flagged with it from being installed, and errors throw only when the caller
 * asks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using BSPEngine;
using Xunit;

namespace Core.Tests.Packages
{
    public class PackageDownloaderTests
    {
        static string MakeZip(string root)
        {
            string zip = Path.Combine(root, "pkg.zip");
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("pkg-1.0/bin/tool.txt").Open()))
                writer.Write("tool");
            return new Uri(zip).AbsoluteUri;
        }

        /// <summary>
        /// The flag passed as wholeSet; in the second test the two entries that have it set succeed
        /// or fail together, so one failed download keeps the other from being unpacked.
        /// </summary>
        static PackageDownloader.DownloadEntry Entry(string url, string target, bool wholeSet) => new PackageDownloader.DownloadEntry
        {
            DownloadURLs = URLWithParameters.FromSingleURL(url),
            TargetDirectory = target,
            UnpackIfDownloadSucceedes = wholeSet,
        };

        [Fact]
        public void InstallsZipWithoutItsTopDirectory()
        {
            // A fresh directory under the temp path keeps runs from seeing each other's files.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string target = Path.Combine(root, "installed");
            Directory.CreateDirectory(root);
            try
            {
                string zip = MakeZip(root);
                var entry = new PackageDownloader.DownloadEntry
                {
                    DownloadURLs = URLWithParameters.FromSingleURL(zip),
                    FriendlyName = "test package",
                    TargetDirectory = target,
                    SkipTopDirectories = 1,
                };
                // false asks for failures to be reported without an exception.
                var installed = PackageDownloader.InstallPackages(new List<PackageDownloader.DownloadEntry> { entry }, false);

                Assert.Single(installed);
                Assert.Equal("tool", File.ReadAllText(Path.Combine(target, "bin", "tool.txt")));
                // SkipTopDirectories = 1 removed the pkg-1.0 level, so bin sits directly in the
                // target.
                Assert.False(Directory.Exists(Path.Combine(target, "pkg-1.0")));
            }
            finally
            {
                PackageDownloader.DeleteDirectory(root);
            }
        }

        [Fact]
        public void FailedDownloadKeepsItsSetOutAndIsThrownOnlyWhenAsked()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try
            {
                string zip = MakeZip(root), missing = new Uri(Path.Combine(root, "missing.zip")).AbsoluteUri;
                var entries = new List<PackageDownloader.DownloadEntry>
                {
                    Entry(zip, Path.Combine(root, "set"), true),
                    Entry(missing, Path.Combine(root, "set"), true),
                    Entry(zip, Path.Combine(root, "alone"), false),
                };

                var installed = PackageDownloader.InstallPackages(entries, false);
                // Only the unflagged "alone" entry is reported as installed.
                Assert.Same(entries[2], Assert.Single(installed));
                // Nothing of the failed set is left on disk, not even the entry whose download
                // succeeded.
                Assert.False(Directory.Exists(Path.Combine(root, "set")));

                // The same entries run again with true, and this time the errors come as an
                // InstallationException.
                var error = Assert.Throws<PackageDownloader.InstallationException>(() => PackageDownloader.InstallPackages(entries, true));
                Assert.Equal(1, error.InstalledCount);
                // Two errors are reported for the set of two entries, though only one of its URLs
                // is missing.
                Assert.Equal(2, error.Errors.Count);
            }
            finally
            {
                PackageDownloader.DeleteDirectory(root);
            }
        }
    }
}
