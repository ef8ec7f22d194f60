/*
 * Checks that ApplyChangesRecursive hands a change, addressed with forward slashes, to the folder
 * two levels below the root that was created from the same path with backslashes, and that this
 * folder's files become the entry's Tags.
 */
using Xunit;

namespace Core.Tests.CMake
{
    public class CMakeSourceFolderTests
    {
        [Fact]
        public void ChangesReachAFolderTwoLevelsBelowTheRoot()
        {
            var root = new CMakeSourceFolder { Name = "" };
            var usb = root.CreateFolderRecursively("Source Files\\Drivers\\USB");

            var changes = new ProjectModel.BacktraceGroup();
            changes.Entries.Add(new ProjectModel.BacktraceEntry2(ProjectModel.SourceKind.Executable, "Source Files/Drivers/USB") { Tags = new[] { "usb.c" } });
            root.ApplyChangesRecursive(changes);

            Assert.Equal(new[] { "usb.c" }, usb.Files);
        }
    }
}
