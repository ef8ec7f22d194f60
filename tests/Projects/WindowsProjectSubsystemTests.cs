using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

namespace Core.Tests.Projects
{
    // A settings file of a project built and debugged on this computer (the default settings: a
    // Windows project, custom build, local debugging) read as the command-line program reads it:
    // the subsystems are those that its host finds in the core library.
    public class WindowsProjectSubsystemTests : IDisposable
    {
        const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.windows"" />
  <Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>
    <MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.local"" />
</VisualGDBProjectSettings2>";

        readonly string dir = Path.Combine(Path.GetTempPath(), "winproj-" + Guid.NewGuid().ToString("N"));
        readonly IHostServices original = HostHelpers.DefaultContext;
        readonly string unattended;

        public WindowsProjectSubsystemTests()
        {
            Directory.CreateDirectory(dir);
            // No user is there: the licence notices go to the console, not to message boxes.
            unattended = Environment.GetEnvironmentVariable("AGENT_WORKFOLDER");
            Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", dir);
            HostHelpers.DefaultContext = new HostHelpers.HostContext(new VisualGDBHost.CommandLineHost());
        }

        public void Dispose()
        {
            HostHelpers.DefaultContext = original;
            Environment.SetEnvironmentVariable("AGENT_WORKFOLDER", unattended);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TheProjectIsBuiltHereAndDebuggedWithTheLocalSubsystemWhichStopsAtTheLicenceCheck()
        {
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(file, Settings);

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            Assert.IsType<WindowsProjectSubsystemSettings>(settings.Project);
            Assert.IsType<LocalDebugSubsystemSettings>(settings.Debug);
            Assert.False(SettingsSerializers.IsProjectHandled(settings));

            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            {
                Assert.Equal(global::BSPEngine.ToolchainType.Windows, context.ToolchainKind);
                Assert.Null(context.DefaultRemoteHost);
                var debug = Assert.IsType<LocalDebugSubsystem>(context.DebugDeployer);
                // The licence-client stand-in refuses every key, so starting a session is cancelled.
                Assert.Throws<OperationCanceledException>(() => debug.CreateDebugSession(context, null));
            }
        }
    }
}
