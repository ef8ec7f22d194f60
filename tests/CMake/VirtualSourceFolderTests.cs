using VisualGDB.Backend.AdvancedProjectHelpers;
using Xunit;

namespace Core.Tests.CMake
{
    public class VirtualSourceFolderTests
    {
        [Fact]
        public void CreateFolderRecursivelyMakesMissingFoldersAndReusesExistingOnes()
        {
            var root = new VirtualSourceFolder { Name = "" };

            var drivers = root.CreateFolderRecursively("Source Files\\Drivers");
            Assert.Equal("Drivers", drivers.Name);
            Assert.Single(root.Subfolders);
            Assert.Equal("Source Files", root.Subfolders[0].Name);

            // Names match ignoring case and either slash; nothing new is made.
            Assert.Same(drivers, root.CreateFolderRecursively("source files/DRIVERS"));
            Assert.Single(root.Subfolders);
            Assert.Single(root.Subfolders[0].Subfolders);

            // An empty or null path is the folder itself.
            Assert.Same(root, root.CreateFolderRecursively(null));
            Assert.Same(root, root.CreateFolderRecursively(""));
        }
    }
}
