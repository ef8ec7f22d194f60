/*
 * Saves project settings to a file in a fresh temporary folder, loads them back, and checks how
 * BuildVariableExpander expands $(...) references from them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VisualGDBProjectHelpers;
using Xunit;

namespace Core.Tests.Projects
{
    public class BuildVariableExpanderTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "vars-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(dir, true);

        // The project's folder, configuration, its own variables (a per-user value wins) and the
        // build settings' source folder make up the build directory and the target's path.
        [Fact]
        public void TargetPathIsExpandedFromTheSavedProjectsVariables()
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            var saved = new VisualGDBProjectSettings
            {
                ConfigurationName = "Debug",
                MainBuildDirectory = "$(SourceDir)/build",
                PathOfMainBinary = "bin/$(OutName)",
                Settings = new BasicBuildSettings { AdditionalBuildVariables = new List<BuildVariable> { new BuildVariable { Name = "OutName", Value = "demo", PerUserValue = "mine" } } },
            };
            Assert.True(saved.SaveAs(file));

            var expander = new BuildVariableExpander(VisualGDBProjectSettings.Load(file));

            // $(SourceDir) resolves to the folder holding the settings file, so the build
            // directory becomes dir/build. In bin/$(OutName), PerUserValue mine wins over Value
            // demo, and TargetFileName is just the file part, mine.
            Assert.Equal(dir + "/build/bin/mine|Debug|mine", expander.Transform("$(TargetPath)|$(ConfigurationName)|$(TargetFileName)"));
            // An unknown variable stays as written rather than becoming empty.
            Assert.Equal("$(NoSuchVariable)", expander.Transform("$(NoSuchVariable)"));
        }
    }
}
