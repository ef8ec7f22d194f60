/*
 * Writes a kernel module's settings file, loads it, and checks that the project and debug parts
 * deserialize into the kernel subsystem settings types selected by their xsi:type names. A
 * ProjectContext4 over those settings must give a KernelBuildInfo as its debug deployer, and
 * creating a debug session must end in OperationCanceledException.
 */
using System;
using System.IO;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using Xunit;

namespace Core.Tests.Projects
{
    // A kernel module's settings file as the kernel wizard makes it (kernel project, module build,
    // kernel debugging) read as the command-line program reads it.
    public class KernelModuleProjectTests : UnattendedHost
    {
        /// <summary>
        /// Each xsi:type attribute selects the settings class the serializer creates for that part,
        /// so a wrong name would fail the IsType checks below.
        /// </summary>
        const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.linux.kernel"">
    <DirectAccessDirectory>/home/user/module</DirectAccessDirectory>
    <SkipBuildIfNoSourceFilesChanged>false</SkipBuildIfNoSourceFilesChanged>
  </Project>
  <Build xsi:type=""com.visualgdb.build.linux.kernel.module"">
    <MakeFilePathRelativeToSourceDir>Makefile</MakeFilePathRelativeToSourceDir>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.linux.kernel"">
    <KernelConnection xsi:type=""com.visualgdb.debug.linux.kernel.connection.custom""><Host>localhost</Host></KernelConnection>
  </Debug>
</VisualGDBProjectSettings2>";

        [Fact]
        public void TheModuleOpensWithTheKernelSubsystemsAndItsDebugSessionStopsAtTheEditionCheck()
        {
            string file = Path.Combine(dir, "module-Debug.vgdbsettings");
            File.WriteAllText(file, Settings);

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            Assert.IsType<LinuxKernelProjectSubsystemSettings>(settings.Project);
            Assert.IsType<LinuxKernelDebugSubsystemSettings>(settings.Debug);

            // The context is still disposed through using, because Assert.Throws catches the
            // session's exception inside the block.
            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            {
                var debug = Assert.IsType<KernelBuildInfo>(context.DebugDeployer);
                // The licence-client stand-in refuses every key, so starting a session is cancelled.
                Assert.Throws<OperationCanceledException>(() => debug.CreateDebugSession(context, null));
            }
        }
    }
}
