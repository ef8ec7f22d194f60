/*
 * Checks that GetAllSketchFiles collects the root's files first and then each subfolder's files
 * depth-first, and that it returns a new list on every call.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using Xunit;

namespace Core.Tests.Projects
{
    public class ArduinoProjectModeSettingsTests
    {
        [Fact]
        public void GetAllSketchFilesListsNestedFoldersAndReturnsACopy()
        {
            var settings = new ArduinoProjectModeSettings();
            settings.RootSketchFolder.Files.Add("main.ino");
            var sub = new VirtualSourceFolder { Name = "extra" };
            sub.Files.Add("helpers.ino");
            sub.Subfolders.Add(new VirtualSourceFolder { Name = "deep", Files = { "deep.ino" } });
            settings.RootSketchFolder.Subfolders.Add(sub);

            var files = settings.GetAllSketchFiles();
            Assert.Equal(new[] { "main.ino", "helpers.ino", "deep.ino" }, files);

            // Clearing the returned list leaves the settings untouched, so a second call still
            // gives 3.
            files.Clear();
            Assert.Equal(3, settings.GetAllSketchFiles().Count);
        }
    }
}
