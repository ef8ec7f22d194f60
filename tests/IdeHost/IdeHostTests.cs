using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Core.Tests.IdeHost
{
    // The example IDE host (IdeHost.exe, beside the core library) run under Mono: it sites the
    // package with the IDE stand-ins, the package initializes and registers its commands, and a
    // command id of its command table reaches the package's handler, which then starts the add-in:
    // its controller class (whose fields are the package's WPF tool-window hosts) loads with the WPF
    // stand-ins, is made with the host's automation object and sets up its tool windows and
    // commands, up to the IDE-side host, whose COM message filter needs the Windows Forms thread
    // context and ole32 that Mono lacks. A kernel-module project given on the command line opens
    // through the package's project factory into the host's solution first. An id that the package
    // did not register has no handler.
    public class IdeHostTests
    {
        // The host stands in the core project's output folder, with its WPF stand-ins beside it
        // (not in the test's folder, where the reference copies the program alone).
        static string Program()
        {
            string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(own));
            return Path.GetFullPath(Path.Combine(own, "..", "..", "..", "..", "build", "Core", "bin", configuration, "net48", "IdeHost.exe"));
        }

        static int Run(string command, out string output)
        {
            var start = new ProcessStartInfo("mono", "\"" + Program() + "\" " + command)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (var process = Process.Start(start))
            {
                var text = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                bool ended = process.WaitForExit(120000);
                if (!ended)
                    process.Kill();
                output = text.Result + error.Result;
                Assert.True(ended, "the host did not end: " + output);
                return process.ExitCode;
            }
        }

        // A kernel module's settings as the kernel wizard makes them (tests/Projects/KernelModuleProjectTests.cs).
        const string KernelModule = @"<?xml version=""1.0""?>
<VisualGDBProjectSettings2 xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <ConfigurationName>Debug</ConfigurationName>
  <Project xsi:type=""com.visualgdb.project.linux.kernel"">
    <DirectAccessDirectory>/home/user/module</DirectAccessDirectory>
  </Project>
  <Build xsi:type=""com.visualgdb.build.linux.kernel.module"">
    <MakeFilePathRelativeToSourceDir>Makefile</MakeFilePathRelativeToSourceDir>
  </Build>
</VisualGDBProjectSettings2>";

        [Fact]
        public void ThePackageInitializesAndACommandOfItsTableReachesItsHandler()
        {
            string output;
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string project = Path.Combine(dir, "demo.vkrnlproj");
            File.WriteAllText(project, KernelModule);
            int registered;
            try
            {
                registered = Run("4150 \"" + project + "\"", out output);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
            Assert.Contains("package: initialized: True", output);
            Assert.Contains("demo.vkrnlproj: project demo, ", output);
            Assert.NotEqual(4, registered);
            Assert.DoesNotContain("no handler is registered", output);
            Assert.DoesNotContain("Could not load type of field 'AddInController", output);
            Assert.Contains("at DebuggerToolHost..ctor", output);

            Assert.Equal(4, Run("4151", out output));
            Assert.Contains("command 4151: no handler is registered", output);
        }
    }
}
