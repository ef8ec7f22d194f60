/*
 * Loads variants of one settings file through the command-line host set up by UnattendedHost, then
 * checks which subsystems the loaded file yields and what they do. Each test writes into the fresh
 * temporary folder `dir`, which is also AGENT_WORKFOLDER. Most tests derive their file from the
 * `Settings` text by exact string replacement before loading it with
 * SettingsSerializers.LoadProjectSettings, then open a ProjectContext4 or ProjectBuildContext on
 * the result. Some tests run gcc, gdb or sh, so those must be on the path. The tests that replace
 * HostHelpers.DefaultContext put it back before UnattendedHost.Dispose restores the original.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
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
    public class WindowsProjectSubsystemTests : UnattendedHost
    {
        /// <summary>
        /// Several tests rewrite this text with Replace on exact substrings: the self-closing Debug
        /// element, the Build opening tag, the BuildCommand line, the three-line Build block with
        /// its line breaks and indentation, and "&lt;Project ". If any of these changes, Replace
        /// leaves the text as it is, and the test quietly runs on these default settings.
        /// </summary>
        internal const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.windows"" />
  <Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>
    <MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.local"" />
</VisualGDBProjectSettings2>";

        /// <summary>
        /// With the unchanged settings, the xsi:type names become the Windows project and local
        /// debug classes, and the context reports a Windows toolchain with no remote host.
        /// </summary>
        [Fact]
        public void TheProjectIsBuiltHereAndDebuggedWithTheLocalSubsystemWhichStopsAtTheLicenceCheck()
        {
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(file, Settings);

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            Assert.IsType<WindowsProjectSubsystemSettings>(settings.Project);
            Assert.IsType<LocalDebugSubsystemSettings>(settings.Debug);

            // The using block disposes the context even when an assertion inside it fails.
            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            {
                Assert.Equal(global::BSPEngine.ToolchainType.Windows, context.ToolchainKind);
                Assert.Null(context.DefaultRemoteHost);
                var debug = Assert.IsType<LocalDebugSubsystem>(context.DebugDeployer);
                // The licence-client stand-in refuses every key, so starting a session is cancelled.
                Assert.Throws<OperationCanceledException>(() => debug.CreateDebugSession(context, null));
            }
        }

        // Behind the licence check the local subsystem's session is the plain gdb session: it starts
        // this computer's gdb with the launch settings of the file, on the program in the project
        // directory, with no deployment; the first stop is its own one at main.
        [Fact]
        public void TheSessionBehindTheLicenceCheckStartsGdbOnTheBuiltProgramAndStopsAtABreakpoint()
        {
            // twice(21) is 42, so main returns 0; -g keeps the symbols that the breakpoint on
            // twice and the reported function names rely on.
            File.WriteAllText(Path.Combine(dir, "demo.c"), "int twice(int v)\n{\n    return v * 2;\n}\n\nint main(void)\n{\n    return twice(21) - 42;\n}\n");
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o demo demo.c") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                // ExitCode may only be read once the process has exited, hence the wait first.
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // The local Debug element gets launch settings for gdb; $(ProjectDir) stands for
            // `dir`, where gcc has just written demo.
            File.WriteAllText(file, Settings.Replace(@"<Debug xsi:type=""com.visualgdb.debug.local"" />", @"<Debug xsi:type=""com.visualgdb.debug.local"">
    <LaunchGDBSettings xsi:type=""GDBLaunchParametersNewInstance""><GDBExe>gdb</GDBExe><DebuggedProgram>$(ProjectDir)/demo</DebuggedProgram></LaunchGDBSettings>
  </Debug>"));

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            using (var session = new DebugSubsystemBase(context, (LocalDebugSubsystemSettings)settings.Debug, null))
            {
                // Current is only used once IsReady holds, so ApplySettings must run first.
                session.ApplySettings(null, false);
                Assert.True(session.IsReady);
                // The handler is attached before Run so that the first stop cannot be missed;
                // TryTake waits up to 20000 ms for each stop.
                var stops = new BlockingCollection<StopRecord>();
                session.Current.StopReported += (s, r) => stops.Add(r);
                Assert.True(session.Current.ExecuteCommand("-break-insert twice").Succeeded);
                string error;
                Assert.True(session.Current.Run(out error), error);
                StopRecord stop;
                Assert.True(stops.TryTake(out stop, 20000), "no stop reported");
                // The first stop is the session's own one at main, so the breakpoint inserted at
                // twice is only the second stop, after ResumeContinue.
                Assert.Equal("main", stop.FunctionName);
                Assert.True(session.Current.ResumeContinue(out error), error);
                Assert.True(stops.TryTake(out stop, 20000), "no stop reported");
                Assert.Equal(global::GDBController.KnownStopReason.Breakpoint, stop.StopReason);
                Assert.Equal("twice", stop.FunctionName);
                session.Current.Shutdown();
            }
        }

        /// <summary>
        /// Makes the protected NotifySessionConfigured callable from a test; every constructor
        /// argument is null.
        /// </summary>
        class Controller : GdbDebugSession2
        {
            public Controller() : base(null, null, null) { }
            public void Configured(DebuggerSession session) => NotifySessionConfigured(session);
        }

        // The configured session is announced whether or not anyone listens for it.
        [Fact]
        public void TheConfiguredSessionIsAnnouncedWithNoListener()
        {
            // Passes if no exception is thrown when nothing has subscribed.
            new Controller().Configured(null);
        }

        // Debugging on the build computer itself has no deployment host, so nothing is deployed.
        [Fact]
        public void ARemoteDebugSessionWithNoDeploymentHostListsNoDeployedItems()
        {
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // Only the Debug type name changes, which makes the cast to
            // RemoteDebugSubsystemSettings below valid.
            File.WriteAllText(file, Settings.Replace("com.visualgdb.debug.local", "com.visualgdb.debug.remote"));

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            using (var session = new RemoteGdbDebugSubsystem(context, (RemoteDebugSubsystemSettings)settings.Debug, null))
                Assert.Empty(session.GetDeployedItems());
        }

        // The IDE names the project by its file and its active configuration with the platform.
        [Fact]
        public void AnMSBuildProjectsIntermediateDirectoryIsThatOfItsActiveConfiguration()
        {
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // The build type becomes msbuild and the BuildCommand line is removed, leaving the
            // rest of the Build block.
            File.WriteAllText(file, Settings.Replace(@"<Build xsi:type=""com.visualgdb.build.custom"">", @"<Build xsi:type=""com.visualgdb.build.msbuild"">").Replace("<BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>", ""));
            // FakeObject answers each member by name (properties as get_…), and returns null for
            // anything else. The configuration's name, "Debug|VisualGDB", matches the project's
            // ConfigurationId("Debug", "VisualGDB"), and its ExpandMacros answer is the only
            // source of the expected result.
            var debug = FakeObject<global::GalleRio.IVCConfiguration>.Create((name, args) => name == "get_NameIncludingPlatform" ? "Debug|VisualGDB" : name == "ExpandMacros" ? "/obj/Debug/" : null);
            var vcProject = FakeObject<global::GalleRio.IVCProject>.Create((name, args) => name == "get_Configurations" ? new[] { debug } : null);
            var project = FakeObject<IProjectConfiguration>.Create((name, args) => name == "get_FullPath" ? Path.Combine(dir, "demo.vcxproj") : name == "get_Kind" ? new ConfigurationId("Debug", "VisualGDB") : name == "get_NativeProject" ? (object)vcProject : null);
            var registry = FakeObject<IGdbSessionHost>.Create((name, args) => name == "FindProjectBySettingsFile" ? project : null);
            // The context is created while the command-line host is current; `host` keeps that
            // host so the finally block can restore it even if the assertion fails.
            var host = HostHelpers.DefaultContext;
            using (var context = new ProjectContext4(SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file)), HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            {
                Assert.True(context.IsEmbeddedTarget);
                // "/obj/Debug/" can only be reached through ProjectRegistry,
                // FindProjectBySettingsFile, NativeProject, Configurations and ExpandMacros on the
                // configuration matching Debug|VisualGDB.
                HostHelpers.DefaultContext = FakeObject<IHostServices>.Create((name, args) => name == "get_ProjectRegistry" ? registry : null);
                try
                {
                    Assert.Equal("/obj/Debug/", context.GetIntermediateDirectory());
                }
                finally
                {
                    HostHelpers.DefaultContext = host;
                }
            }
        }

        // The program an MSBuild project builds is that of its active configuration.
        [Fact]
        public void AnMSBuildProjectsTargetIsThatOfItsActiveConfiguration()
        {
            var debug = FakeObject<global::GalleRio.IVCConfiguration>.Create((name, args) => name == "get_NameIncludingPlatform" ? "Debug|VisualGDB" : name == "ExpandMacros" ? "/out/demo" : null);
            var vcProject = FakeObject<global::GalleRio.IVCProject>.Create((name, args) => name == "get_Configurations" ? new[] { debug } : null);
            var project = FakeObject<IProjectConfiguration>.Create((name, args) => name == "get_FullPath" ? Path.Combine(dir, "demo.vcxproj") : name == "get_Kind" ? new ConfigurationId("Debug", "VisualGDB") : name == "get_NativeProject" ? (object)vcProject : null);
            var info = new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding();
            // No host swap is needed here, because the project is handed to DebugInfoCollector
            // directly.
            new MSBuildSubsystem2().ApplyProjectInfo(new DebugInfoCollector(project), info);
            Assert.Equal("/out/demo", info.TargetPath);
        }

        // Each qmake build of the same settings passes the additional qmake arguments once.
        [Fact]
        public void EachQMakeBuildPassesTheAdditionalArgumentsOnce()
        {
            // The script appends all its arguments as one line to qmake.log in its working
            // directory, so each qmake run adds exactly one line.
            File.WriteAllText(Path.Combine(dir, "qmake.sh"), "echo \"$@\" >> qmake.log\n");
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // The three-line Build block must match `Settings` character for character. The make
            // command is `true`, so the make step succeeds without doing anything.
            File.WriteAllText(file, Settings.Replace(@"<Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>
    <MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>", @"<Build xsi:type=""com.visualgdb.build.qmake"">
    <MakeCommandTemplate><Command>true</Command></MakeCommandTemplate>
    <QMakeCommand><Command>sh</Command><Arguments>qmake.sh</Arguments><WorkingDirectory>$(ProjectDir)</WorkingDirectory></QMakeCommand>
    <QMakeAdditionalArguments>CONFIG+=debug</QMakeAdditionalArguments>"));

            VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
            // Both builds use the same loaded settings object, so two identical lines in the log
            // show that the second build passes the arguments just as the first did.
            for (int i = 0; i < 2; i++)
                using (var context = new ProjectBuildContext(settings, HostHelpers.AppServices.HostConnectionFactory, null, null))
                    Assert.True(context.Subsystem.Build(false, null));
            Assert.Equal(new[] { "CONFIG+=debug", "CONFIG+=debug" }, File.ReadAllLines(Path.Combine(dir, "qmake.log")));
        }

        // A property sheet's unconditioned user macros hold for every configuration; conditioned
        // ones only for the sheet's own condition.
        [Fact]
        public void AnImportedPropertySheetGivesItsUnconditionedMacros()
        {
            // Board has no condition; Opt applies only to Release, while the sheet below is
            // imported for Debug.
            File.WriteAllText(Path.Combine(dir, "macros.props"), @"<Project xmlns=""http://schemas.microsoft.com/developer/msbuild/2003""><PropertyGroup Label=""UserMacros"">
  <Board>f4</Board><Opt Condition=""'$(Configuration)'=='Release'"">2</Opt></PropertyGroup></Project>");
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // "<Project " occurs only once, as the Project element, so the ImportedPropertySheets
            // element is inserted just before it.
            File.WriteAllText(file, Settings.Replace("<Project ", @"<ImportedPropertySheets><ImportedPropertySheet><Path>macros.props</Path>
    <MatchingCondition>'$(Configuration)'=='Debug'</MatchingCondition></ImportedPropertySheet></ImportedPropertySheets>
  <Project "));

            var values = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file)).ImportedPropertySheets[0].Values;
            Assert.Equal("f4", values["Board"]);
            // Opt's Release condition does not hold under the sheet's Debug condition, so Opt is
            // left out rather than stored empty.
            Assert.False(values.ContainsKey("Opt"));
        }
    }
}
