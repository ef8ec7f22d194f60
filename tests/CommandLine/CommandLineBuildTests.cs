/*
 * Runs the command-line program as a separate process under mono against a throwaway make project,
 * then checks its exit code, its console text and the files it leaves behind. xunit builds a new
 * instance for each test, so the constructor gives every test a fresh folder with the makefile,
 * two C sources, their header and a settings file. Dispose deletes that folder, so no test sees
 * another's build output. Run starts the program with quoted arguments, collects both output
 * streams and waits up to two minutes. One test switches the settings to an embedded project with
 * its own toolchain profile, and the last test only round-trips a build job through its serialized
 * form.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Core.Tests.CommandLine
{
    // The command-line program (VisualGDB.exe, beside the core library) run under Mono on a make
    // project of two C files: its settings file (the default project kind, built on this computer)
    // gives "make" and "make clean" as the build and clean commands of the custom build subsystem,
    // run with this computer's gcc.
    public class CommandLineBuildTests : IDisposable
    {
        /// <summary>
        /// The pattern rule builds each .o from its .c, with util.h as an extra dependency. Recipe
        /// lines must begin with the tab shown.
        /// </summary>
        const string Makefile = "demo: main.o util.o\n\tgcc -o demo main.o util.o\n\n%.o: %.c util.h\n\tgcc -c -o $@ $<\n\nclean:\n\trm -f demo main.o util.o\n";
        /// <summary>
        /// Prints twice(21), which the first test expects to read back as 42.
        /// </summary>
        const string Main = "#include <stdio.h>\n#include \"util.h\"\n\nint main(void)\n{\n    printf(\"twice 21 is %d\\n\", twice(21));\n    return 0;\n}\n";
        const string Util = "#include \"util.h\"\n\nint twice(int v)\n{\n    return v * 2;\n}\n";
        /// <summary>
        /// $(ProjectDir) is written literally here and is left for the program to expand.
        /// </summary>
        const string Settings = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.windows"" />
  <Build xsi:type=""com.visualgdb.build.custom"">
    <BuildCommand><Command>make</Command><WorkingDirectory>$(ProjectDir)</WorkingDirectory></BuildCommand>
    <CleanCommand><Command>make</Command><Arguments>clean</Arguments><WorkingDirectory>$(ProjectDir)</WorkingDirectory></CleanCommand>
    <MainBuildDirectory>$(ProjectDir)</MainBuildDirectory>
  </Build>
  <Debug xsi:type=""com.visualgdb.debug.local"" />
</VisualGDBProjectSettings2>";

        /// <summary>
        /// A GUID-named folder, so repeated or parallel runs never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cmdline-" + Guid.NewGuid().ToString("N"));
        readonly string settingsFile;

        public CommandLineBuildTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Makefile"), Makefile);
            File.WriteAllText(Path.Combine(dir, "main.c"), Main);
            File.WriteAllText(Path.Combine(dir, "util.c"), Util);
            File.WriteAllText(Path.Combine(dir, "util.h"), "int twice(int v);\n");
            // The path that the tests pass after /build or /clean, and that the last test stores
            // as the job's project path.
            settingsFile = Path.Combine(dir, "demo-Debug.vgdbsettings");
            File.WriteAllText(settingsFile, Settings);
        }

        public void Dispose() => Directory.Delete(dir, true);

        // The program stands beside the core library, in the test's own folder or in the core
        // project's output folder (the test folder, not the shadow copy that xunit loads from).
        static string Program()
        {
            // TrimEnd drops the trailing separator, so GetDirectoryName below returns the parent
            // of the test folder rather than the test folder itself.
            string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string exe = Path.Combine(own, "VisualGDB.exe");
            if (File.Exists(exe))
                return exe;
            // For a test folder ending in bin/Debug/net48 this yields Debug, the configuration
            // whose core output folder is used next.
            string configuration = Path.GetFileName(Path.GetDirectoryName(own));
            // Goes four levels up from the test folder, then into the core project's output folder
            // for the same configuration.
            return Path.GetFullPath(Path.Combine(own, "..", "..", "..", "..", "build", "Core", "bin", configuration, "net48", "VisualGDB.exe"));
        }

        int Run(out string output, params string[] args)
        {
            // Each argument is wrapped in double quotes, so a path containing spaces stays a
            // single argument.
            var start = new ProcessStartInfo("mono", "\"" + Program() + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The unattended-build variable (the default of the settings' UnattendedBuildVariable)
            // tells the program that no user is there: its messages, the licence notice among
            // them, go to the console instead of message boxes.
            start.EnvironmentVariables["AGENT_WORKFOLDER"] = dir;
            using (var process = Process.Start(start))
            {
                // Both streams are read at the same time, before waiting. Reading one of them to
                // its end first could stall if the program filled the other stream's pipe.
                var text = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // Waits at most 120000 ms, which is two minutes. A program still running after
                // that is killed, and the output it has written so far goes into the failure
                // message.
                bool ended = process.WaitForExit(120000);
                if (!ended)
                    process.Kill();
                output = text.Result + error.Result;
                Assert.True(ended, "the program did not end: " + output);
                // The tests expect 0 for success, 1 for a failed build and 2 for a refused
                // argument.
                return process.ExitCode;
            }
        }

        [Fact]
        public void BuildsTheProjectWithGcc()
        {
            string output;
            Assert.True(Run(out output, "/build", settingsFile, "/config:Debug", "/noinline") == 0, output);

            // The link line from the makefile, as echoed by make, shows that make really ran.
            Assert.Contains("gcc -o demo main.o util.o", output);
            Assert.Contains("========== Build: succeeded ==========", output);
            // The built program is run directly. Its first line shows that both objects were
            // linked.
            using (var demo = Process.Start(new ProcessStartInfo(Path.Combine(dir, "demo")) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                Assert.Equal("twice 21 is 42", demo.StandardOutput.ReadLine());
                demo.WaitForExit();
            }
        }

        // An embedded project (its device in device.xml) builds with the same make commands; its
        // toolchain is this computer's gcc, registered as a toolchain profile in the per-user data
        // folder (here the test's own).
        [Fact]
        public void BuildsAnEmbeddedProjectWithThisComputersGccAsItsToolchain()
        {
            // The profile folder sits under the test's own data folder, which XDG_DATA_HOME is
            // pointed at below.
            string toolchain = Path.Combine(dir, "data", "VisualGDB", "VisualKernel", "ToolchainProfiles", "localhost", "host-gcc");
            Directory.CreateDirectory(toolchain);
            File.WriteAllText(Path.Combine(toolchain, "toolchain.xml"), "<Toolchain><ToolchainID>com.example.host-gcc</ToolchainID><ToolchainType>Embedded</ToolchainType><BinaryDirectory>bin</BinaryDirectory></Toolchain>");
            File.WriteAllText(Path.Combine(toolchain, "ToolchainLink.txt"), "/usr");
            // device.xml names the same ToolchainID as toolchain.xml, which ties the project to
            // this profile.
            File.WriteAllText(Path.Combine(dir, "device.xml"), "<EmbeddedProfile><ToolchainID>com.example.host-gcc</ToolchainID><BspID>com.visualgdb.bsp.in-place</BspID><McuID>demo</McuID><InPlaceMCU><ID>demo</ID></InPlaceMCU></EmbeddedProfile>");
            // Only the project kind and the debug kind change. The build and clean commands stay
            // the same.
            File.WriteAllText(settingsFile, Settings.Replace(@"<Project xsi:type=""com.visualgdb.project.windows"" />", @"<Project xsi:type=""com.visualgdb.project.embedded""><EmbeddedProfileFile>device.xml</EmbeddedProfileFile></Project>").Replace("com.visualgdb.debug.local", "com.visualgdb.debug.embedded"));

            // The old value is saved so that the finally block can restore it for later tests in
            // the same process.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), output;
            // ProcessStartInfo copies this process's environment when Run first touches
            // EnvironmentVariables, so the new value reaches the program.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
            try
            {
                Assert.True(Run(out output, "/build", settingsFile, "/config:Debug", "/noinline") == 0, output);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            }
            Assert.Contains("========== Build: succeeded ==========", output);
            // The makefile still links demo, whatever the project kind.
            Assert.True(File.Exists(Path.Combine(dir, "demo")));
        }

        [Fact]
        public void CleanRemovesWhatTheBuildMade()
        {
            string output;
            Assert.True(Run(out output, "/build", settingsFile, "/config:Debug", "/noinline") == 0, output);
            // util.o must exist first; otherwise its absence after clean would prove nothing.
            Assert.True(File.Exists(Path.Combine(dir, "util.o")));

            Assert.True(Run(out output, "/clean", settingsFile, "/config:Debug", "/noinline") == 0, output);
            Assert.Contains("rm -f demo main.o util.o", output);
            Assert.False(File.Exists(Path.Combine(dir, "demo")));
            Assert.False(File.Exists(Path.Combine(dir, "util.o")));
            // The sources are untouched, because clean removes only the files that rm names.
            Assert.True(File.Exists(Path.Combine(dir, "util.c")));
        }

        [Fact]
        public void ABuildThatFailsOnASourceErrorShowsTheCompilersMessage()
        {
            File.WriteAllText(Path.Combine(dir, "util.c"), "#include \"util.h\"\n\nint twice(int v)\n{\n    return v * 2\n}\n");

            string output;
            Assert.Equal(1, Run(out output, "/build", settingsFile, "/config:Debug", "/noinline"));

            // The position is expected in the file(line,column) form rather than gcc's own
            // colon-separated form.
            Assert.Contains("util.c(5,17): error: expected", output);
            Assert.Contains("========== Build: failed ==========", output);
            Assert.False(File.Exists(Path.Combine(dir, "demo")));
        }

        [Fact]
        public void AWrongArgumentIsRefusedBeforeAnythingRuns()
        {
            string output;
            // No /config switch is given either, and the unknown switch alone yields exit code 2.
            Assert.Equal(2, Run(out output, "/build", settingsFile, "/frobnicate"));

            Assert.Contains("error: Unknown switch '/frobnicate'.", output);
            // No main.o shows that make never started.
            Assert.False(File.Exists(Path.Combine(dir, "main.o")));
        }

        // The job handed to a running host keeps each field in its place when the leading job id is empty.
        [Fact]
        public void ABuildJobWithAnEmptyJobIdKeepsItsFieldsInPlace()
        {
            // Every field after the empty one is set, so any field that moved would show up in the
            // asserts.
            var job = new BuildRunner2.BuildJob { JobId = "", ProjectPath = settingsFile, Settings = new BuildRunner2.BuildJobSettings { ProjectRoot = dir, Configuration = "Debug", Toolchain = "gcc" } };

            // A round trip through Serialize and Deserialize, with nothing in between.
            var read = BuildRunner2.BuildJob.Deserialize(job.Serialize());

            Assert.Equal(settingsFile, read.ProjectPath);
            Assert.Equal("Debug", read.Settings.Configuration);
            Assert.Equal("gcc", read.Settings.Toolchain);
        }
    }
}
