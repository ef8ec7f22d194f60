/*
 * Runs two embedded-project tests against real processes on a Linux host, in the folder dir that
 * the base class provides. One test links a two-section ELF and checks the bin that the
 * extra-memory export writes. The other builds a program, serves it through a debug package's
 * gdbserver stub, and follows the session's stops. That test points XDG_DATA_HOME at its own data
 * folder and reloads the host statics so the package is found. Its finally block restores the
 * variable before reloading again, and later tests depend on that order. Process checks scan
 * /proc.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using Xunit;

namespace Core.Tests.Projects
{
    // An embedded project debugged through a debug method that a small debug package gives: its gdb
    // stub is Debian's gdbserver on a free local port, standing for a probe's stub, and the
    // "device" it serves is a program built here with gcc. The toolchain is this computer's gcc,
    // registered as a toolchain profile; both lie in a data folder of the test's own.
    public class EmbeddedProjectSubsystemTests : UnattendedHost
    {
        /// <summary>
        /// The PORT placeholder is replaced with a free port before the file is written. The debug
        /// method ID and the port key must match DebugPackage. EmbeddedProfileFile names
        /// device.xml, which the debug test writes from Profile.
        /// </summary>
        const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.embedded""><EmbeddedProfileFile>device.xml</EmbeddedProfileFile></Project>
  <Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>
    <AbsoluteTargetPath>$(ProjectDir)/demo</AbsoluteTargetPath>
    <MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.embedded"">
    <DebugMethod><ID>com.example.gdbserver</ID><Configuration><Entries><KeyValue><Key>com.example.gdbserver.port</Key><Value>PORT</Value></KeyValue></Entries></Configuration></DebugMethod>
  </Debug>
</VisualGDBProjectSettings2>";

        /// <summary>
        /// Its ToolchainID must equal the one that Toolchain declares, so the project's profile
        /// resolves to this computer's gcc.
        /// </summary>
        const string Profile = @"<EmbeddedProfile><ToolchainID>com.example.host-gcc</ToolchainID><BspID>com.visualgdb.bsp.in-place</BspID><McuID>demo</McuID><BSPSubdirectory>.</BSPSubdirectory><InPlaceMCU><ID>demo</ID></InPlaceMCU></EmbeddedProfile>";

        const string Toolchain = @"<Toolchain><ToolchainID>com.example.host-gcc</ToolchainID><ToolchainName>This computer's gcc</ToolchainName><ToolchainType>Embedded</ToolchainType><GNUTargetID>x86_64-linux-gnu</GNUTargetID><BinaryDirectory>bin</BinaryDirectory></Toolchain>";

        /// <summary>
        /// The $$com.example.gdbserver.port$$ template fills the stub's listen address and gdb's
        /// -target-select command from the same key, so both use the chosen port. --multi with
        /// extended-remote and set remote exec-file lets gdb have the stub start the program.
        /// SuccessfullyStartedRegex matches the line that gdbserver prints once it listens.
        /// </summary>
        const string DebugPackage = @"<EmbeddedDebugPackage><PackageID>com.example.gdbserver</PackageID><SupportedDebugMethods><DebugMethod>
  <ID>com.example.gdbserver</ID>
  <GDBServerApplication>gdbserver</GDBServerApplication>
  <GDBServerArguments><Template>--multi localhost:$$com.example.gdbserver.port$$</Template></GDBServerArguments>
  <GDBServerDelay>10000</GDBServerDelay>
  <SuccessfullyStartedRegex>Listening on port</SuccessfullyStartedRegex>
  <GDBStartupCommands><string>-target-select extended-remote localhost:$$com.example.gdbserver.port$$</string><string>set remote exec-file $(TargetPath)</string></GDBStartupCommands>
</DebugMethod></SupportedDebugMethods></EmbeddedDebugPackage>";

        // The toolchain profile and the debug package are written where the add-in looks for them
        // in the per-user data folder.
        static void WriteDataFolder(string data)
        {
            string toolchain = Path.Combine(data, "VisualGDB", "VisualKernel", "ToolchainProfiles", "localhost", "host-gcc");
            Directory.CreateDirectory(toolchain);
            File.WriteAllText(Path.Combine(toolchain, "toolchain.xml"), Toolchain);
            File.WriteAllText(Path.Combine(toolchain, "ToolchainLink.txt"), "/usr");
            string package = Path.Combine(data, "VisualGDB", "EmbeddedDebugPackages", "gdbserver");
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "EDP.xml"), DebugPackage);
        }

        /// <summary>
        /// Each /proc/&lt;pid&gt;/cmdline separates arguments with NUL bytes; turning them into
        /// spaces lets a text such as localhost:PORT be found across arguments. A process that ends
        /// mid-scan, or whose file can't be read, counts as no match.
        /// </summary>
        static bool IsRunning(string commandLinePart) => Directory.GetDirectories("/proc").Any(p =>
        {
            try { return File.ReadAllText(Path.Combine(p, "cmdline")).Replace('\0', ' ').Contains(commandLinePart); }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        });

        // A killed process takes a moment to go.
        static bool HasEnded(string commandLinePart)
        {
            // Polls at most 50 times, 100 ms apart, so it waits about five seconds before the
            // final check.
            for (int i = 0; i < 50 && IsRunning(commandLinePart); i++)
                Thread.Sleep(100);
            return !IsRunning(commandLinePart);
        }

        // The program's section headers list the higher section of the extra memory first.
        [Fact]
        public void AnExtraMemoryBinHoldsASectionListedAfterAHigherOne()
        {
            // .hi comes first in the file but sits at 0x20000010; .lo comes second at 0x20000000,
            // 16 bytes lower.
            File.WriteAllText(Path.Combine(dir, "m.s"), ".section .hi,\"a\"\n.byte 1,2,3,4\n.section .lo,\"a\"\n.byte 5,6,7,8\n");
            File.WriteAllText(Path.Combine(dir, "m.ld"), "SECTIONS { .hi 0x20000010 : { *(.hi) } .lo 0x20000000 : { *(.lo) } }\n");
            // -nostdlib with the linker script leaves only these two sections at their fixed
            // addresses, and -no-pie keeps those addresses absolute.
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-nostdlib -no-pie -T m.ld -o m.elf m.s") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            // Settings are borrowed from another test class; the ELF the export reads comes from
            // the override path set below.
            File.WriteAllText(file, WindowsProjectSubsystemTests.Settings);
            // One extra memory, EXT, spans 0x20000000 to 0x200000FF and covers both sections;
            // GenerateBinFile makes the export write m-EXT.bin beside m.elf.
            var profile = new EmbeddedProfile { ExtraMemories = new[] { new ExtraMemoryDefinition { Name = "EXT", Address = 0x20000000, Size = 0x100, GenerateBinFile = true } } };
            using (var context = new ProjectContext4(SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file)), HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
            {
                context.SetOverridePath(Path.Combine(dir, "m.elf"));
                EmbeddedBuildInstance.ExportExtraMemories(context, null, profile);
            }
            // The bin starts at the region base: .lo fills offsets 0 to 3 with 5 to 8. The gap
            // from 0x20000004 to 0x2000000F is 12 bytes of 0xFF. .hi then fills offsets 16 to 19.
            // The bin ends after the last section, not at the region's 0x100 size.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine(dir, "m-EXT.bin")));
        }

        [Fact]
        public void TheDebugMethodsStubServesTheProgramAndTheSessionStopsAtMainThenAtABreakpoint()
        {
            // twice(21) - 42 is 0, so the program exits cleanly. -g -O0 keeps the debug info and
            // leaves twice a real function for its breakpoint.
            File.WriteAllText(Path.Combine(dir, "demo.c"), "int twice(int v)\n{\n    return v * 2;\n}\n\nint main(void)\n{\n    return twice(21) - 42;\n}\n");
            using (var gcc = Process.Start(new ProcessStartInfo("gcc", "-g -O0 -o demo demo.c") { WorkingDirectory = dir, UseShellExecute = false }))
            {
                gcc.WaitForExit();
                Assert.Equal(0, gcc.ExitCode);
            }
            // Port 0 makes the system pick a free loopback port. The listener is stopped at once
            // so the stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string file = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(file, Settings.Replace("PORT", port.ToString()));
            File.WriteAllText(Path.Combine(dir, "device.xml"), Profile);

            // The old value is kept so finally can restore it.
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            WriteDataFolder(Path.Combine(dir, "data"));
            // As after a package is installed: the packages are read again.
            HostHelpers.InitializeStatics();
            try
            {
                VisualGDBProjectSettings2 settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
                Assert.IsType<EmbeddedDebugSubsystemSettings>(settings.Debug);
                using (var context = new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null))
                {
                    // Getting an EmbeddedDebugDeployer shows that the embedded debug settings
                    // loaded from the file were used.
                    var deployer = Assert.IsType<EmbeddedDebugDeployer>(context.DebugDeployer);
                    // The licence-client stand-in refuses every key, so starting a session is cancelled.
                    Assert.Throws<OperationCanceledException>(() => deployer.CreateDebugSession(context, null));

                    // Stops are queued so the test can wait for each one with a timeout instead of
                    // racing the event.
                    var stops = new BlockingCollection<StopRecord>();
                    using (var session = deployer.CreateController(context))
                    {
                        // After ApplySettings, the controller must be ready and a process with
                        // localhost:PORT in its command line must run.
                        session.ApplySettings(null, false);
                        Assert.True(session.IsReady);
                        Assert.True(IsRunning("localhost:" + port), "the debug method started no stub");
                        // The handler and both breakpoints are in place before Reset, so the first
                        // stop can't be missed.
                        session.Current.StopReported += (s, r) => stops.Add(r);
                        Assert.True(session.Current.ExecuteCommand("-break-insert main").Succeeded);
                        Assert.True(session.Current.ExecuteCommand("-break-insert twice").Succeeded);
                        // main runs before twice is called, so the first stop after Reset must be
                        // in main.
                        session.Reset();
                        StopRecord stop;
                        Assert.True(stops.TryTake(out stop, 20000), "no stop reported");
                        Assert.Equal("main", stop.FunctionName);
                        string error;
                        // Continuing from main reaches the call twice(21), which must stop with
                        // reason Breakpoint.
                        Assert.True(session.Current.ResumeContinue(out error), error);
                        Assert.True(stops.TryTake(out stop, 20000), "no stop reported");
                        Assert.Equal(global::GDBController.KnownStopReason.Breakpoint, stop.StopReason);
                        Assert.Equal("twice", stop.FunctionName);
                        session.Current.Shutdown();
                    }
                }
                // Once the session and context are disposed, the stub and the program must be gone
                // within the polling window. gdb also matches the program path, because its
                // command line holds that path.
                Assert.True(HasEnded("localhost:" + port), "the gdb stub still runs");
                Assert.True(HasEnded(Path.Combine(dir, "demo")), "the program or gdb still runs");
            }
            finally
            {
                // Restoring the variable before reinitialising makes the statics reload the
                // packages from the original data folder.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
                HostHelpers.InitializeStatics();
            }
        }
    }
}
