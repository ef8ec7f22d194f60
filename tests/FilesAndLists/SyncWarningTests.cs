/*
 * Checks the text of SyncWarning built from a reported FileSystemItem or from a type, path and
 * code. The code is added only when it is not zero.
 */
using ManagedLibSSH2.QuickSync;
using Xunit;

namespace Core.Tests.FilesAndLists
{
    public class SyncWarningTests
    {
        [Fact]
        public void WarningTextNamesTheProblemThePathAndANonZeroCode()
        {
            // A reported item carries the warning type as its number.
            var reported = new SyncWarning(new FileSystemItem { Type = 6, Value = "a/b", Data = 13 });
            Assert.Equal("Failed to copy file 'a/b', error code 13", reported.ToString());

            // Remote and local read failures give the same text, and a code of 0 is left out.
            Assert.Equal("Failed to read file 'x'", new SyncWarning(QuickSyncWarningType.CannotReadRemoteFile, "x", 0).ToString());
            Assert.Equal("Failed to read file 'x'", new SyncWarning(QuickSyncWarningType.CannotReadLocalFile, "x", 0).ToString());
            Assert.Equal("Using slow synchronization engine 'y', error code -1", new SyncWarning(QuickSyncWarningType.UsingSlowEngine, "y", -1).ToString());
            // A type number with no known text prints as the number followed by the quoted path.
            Assert.Equal("7 ''", new SyncWarning((QuickSyncWarningType)7, "", 0).ToString());
        }
    }
}
