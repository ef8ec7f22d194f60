using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using Xunit;

namespace Core.Tests.Projects
{
    // A settings object shown in the properties window (here the tree view page of a CMake
    // project's node) as the property page wraps it: a descriptor provider holds the edits back,
    // and Apply opens the object's commit scope, writes the held values and closes the scope.
    public class PropertyPageCommitTests : UnattendedHost
    {
        const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.windows"" />
  <Build xsi:type=""com.visualgdb.build.cmake"" />
</VisualGDBProjectSettings2>";

        [Fact]
        public void AnEditAppliedThroughThePageReachesTheProjectsSettingsFile()
        {
            string path = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(path, Settings);
            var file = new ProjectSettingsFileInfo(path);
            var project = (ProjectBase)CMakeProject.CreateProject(new ProjectHost(new ProjectHost.ImageTypeSet()), SettingsSerializers.LoadProjectSettings(file));

            var page = new PropertyDescriptorProvider(new ObjectMetadata { ObjectType = project.GetPropertyEntries().Single().Converter }, true, null);
            page.GetProperties()["SortTargetsByName"].SetValue(page, false);
            using (page.BeginCommit())
                page.CommitPending();

            var saved = (CMakeBuildSubsystemSettings)SettingsSerializers.LoadProjectSettings(file).Build;
            Assert.False(saved.ProjectModeSettings.ProjectItemSettings.SortTargetsByName);
        }

        // The linker inputs read for a name that no target of the project has are empty, not null,
        // so a missing-symbol check on them does not throw.
        [Fact]
        public void LinkerInputsForAnUnknownTargetAreEmptyNotNull()
        {
            string path = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(path, Settings);
            var project = CMakeProject.CreateProject(new ProjectHost(new ProjectHost.ImageTypeSet()), SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(path)));
            var configuration = FakeObject<IProjectConfiguration>.Create((name, args) => name == "GetReport" ? project : null);

            Assert.NotNull(new CMakeBuildSubsystem2(null, null, null, null, null).ReadValue(configuration, "app"));
        }

        public class AcronymSettings
        {
            public int MaxCPUCount { get; set; }
        }

        // A property with no display name is shown under its name split into words; an acronym
        // in it keeps its capitals.
        [Fact]
        public void APropertyNameWithAnAcronymKeepsItsCapitalsOnThePage()
        {
            var page = new PropertyDescriptorProvider(new ObjectMetadata { ObjectType = new AcronymSettings() });
            Assert.Equal("Max CPUCount", page.GetProperties()["MaxCPUCount"].DisplayName);
        }

        // The names a list property's view shows follow a later edit of the list, not the first
        // read of it.
        [Fact]
        public void AListViewsNamesFollowALaterEditOfTheList()
        {
            string[] names = { "-O2" };
            var list = FakeObject<ArgumentModel.ICommandSet>.Create((name, args) =>
            {
                if (name == "SetNames")
                    names = (string[])args[0];
                return name == "get_Names" ? names : null;
            });
            var view = new TokenListView(list).view;

            Assert.Equal(new[] { "-O2" }, view.Names);
            list.SetNames(new[] { "-O2", "-g" });
            Assert.Equal(new[] { "-O2", "-g" }, view.Names);
        }

        // A sub-property with a choice list reports the choice that the statement holds as selected.
        [Fact]
        public void AChoicePropertySelectsTheChoiceTheStatementHolds()
        {
            var command = CMakeNode.ReadCommands("CMakeLists.txt", new[] { "target_link_libraries(app PRIVATE m)" }).Single();
            var spec = new ArgumentSpec { IntraArrayMatchFormat = new[] { new OptionDefinition { Variable = "scope", Constraint = ArgumentModel.ParsedName.ParseAll("PUBLIC|PRIVATE|INTERFACE") } } };
            var match = new SourceGroupRuleSet.MatchState { statement = new ArgumentSource(null, command, command.Span), index = 1 };
            var node = new PropertyNode("target_link_libraries", new SourceGroupRuleSet.StatementCollection(new[] { match }, spec, null, null, null, null, null), spec);

            Assert.Equal("PRIVATE", ((ArgumentModel.IValueHolder)node.FindEntry("scope", true)).Selected.Name);
        }
    }
}
