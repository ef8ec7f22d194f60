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
        [Fact]
        public void InstallsZipWithoutItsTopDirectory()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string zip = Path.Combine(root, "pkg.zip"), target = Path.Combine(root, "installed");
            Directory.CreateDirectory(root);
            try
            {
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("pkg-1.0/bin/tool.txt").Open()))
                    writer.Write("tool");

                var entry = new PackageDownloader.DownloadEntry
                {
                    DownloadURLs = URLWithParameters.FromSingleURL(new Uri(zip).AbsoluteUri),
                    FriendlyName = "test package",
                    TargetDirectory = target,
                    SkipTopDirectories = 1,
                };
                var installed = PackageDownloader.InstallPackages(new List<PackageDownloader.DownloadEntry> { entry }, false);

                Assert.Single(installed);
                Assert.Equal("tool", File.ReadAllText(Path.Combine(target, "bin", "tool.txt")));
                Assert.False(Directory.Exists(Path.Combine(target, "pkg-1.0")));
            }
            finally
            {
                PackageDownloader.DeleteDirectory(root);
            }
        }
    }
}
