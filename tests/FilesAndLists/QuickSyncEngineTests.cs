/*
 * Checks that QuickSyncEngine.ListRemoteFolders on a local folder leaves out the files that the
 * path masks exclude, and keeps relative paths and file sizes.
 */
using System;
using System.IO;
using System.Linq;
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class QuickSyncEngineTests
    {
        [Fact]
        public void ListingKeepsOutTheFilesOfFoldersTheMasksRefuse()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quicksync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "src"));
            Directory.CreateDirectory(Path.Combine(dir, "obj"));
            try
            {
                File.WriteAllText(Path.Combine(dir, "src", "main.c"), "int main;");
                File.WriteAllText(Path.Combine(dir, "obj", "main.o"), "x");
                var masks = PathMask.FromRules(new[] { "-obj/*", "*" }, false);
                // A local folder is listed here, with null for the other reference arguments.
                var set = new QuickSyncEngine().ListRemoteFolders(null, dir, null, OverwriteMode.None, masks);

                // Paths are relative with forward slashes, and obj adds nothing.
                Assert.Equal(new[] { "src/main.c" }, set.Root.AllPaths);
                // Size 9 is the length of "int main;".
                Assert.Equal(9, set.Root.Subdirectories.Single(d => d.Name == "src").Files[0].Size);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
