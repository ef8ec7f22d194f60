/*
 * Copies the built CppEngineHost.exe into a fresh temporary directory, compiles a small engine
 * library beside it whose Run method holds the code a test supplies, and starts the host under
 * mono in that directory. One test checks that the host runs a library under either of two names
 * and passes on its arguments. The other makes the engine throw a nested exception and reads the
 * report file that the host writes.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace Core.Tests.EngineHost
{
	/// <summary>
	/// Starts the built engine host under Mono beside a small engine library written by the test.
	/// </summary>
	public class CppEngineHostTests : IDisposable
	{
		readonly string _Dir = Path.Combine(Path.GetTempPath(), "enginehost-" + Guid.NewGuid().ToString("N"));

		public CppEngineHostTests()
		{
			Directory.CreateDirectory(_Dir);
			// tests/bin/<configuration>/net48 -> build/CppEngineHost/bin/<configuration>/net48
			var testDir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\'));
			// From tests/bin/<configuration>/net48, four parents up reach the root, and
			// testDir.Parent.Name is the configuration.
			string host = Path.Combine(testDir.Parent.Parent.Parent.Parent.FullName, "build", "CppEngineHost", "bin", testDir.Parent.Name, "net48", "CppEngineHost.exe");
			File.Copy(host, Path.Combine(_Dir, "CppEngineHost.exe"));
		}

		public void Dispose() => Directory.Delete(_Dir, true);

		void WriteEngine(string fileName, string runBody)
		{
			// runBody becomes the body of the static CppEngineHost.CppEngineHost.Run(string[]).
			string source = "namespace CppEngineHost { public class CppEngineHost { public static void Run(string[] args) { " + runBody + " } } }";
			var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { OutputAssembly = Path.Combine(_Dir, fileName) }, source);
			Assert.Empty(result.Errors);
		}

		Process StartHost(params string[] args)
		{
			// Each argument is quoted, so "engine 1" reaches the engine as one argument.
			var start = new ProcessStartInfo("mono", "CppEngineHost.exe " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = _Dir };
			// TMPDIR points at _Dir, so files the host writes to the temporary folder land where
			// the failure test looks for its report.
			start.EnvironmentVariables["TMPDIR"] = _Dir;
			return Process.Start(start);
		}

		[Theory]
		[InlineData("VisualGDBCore.dll")]
		[InlineData("VisualKernelCore.dll")]
		public void HostRunsTheEngineLibraryBesideItWithItsArguments(string library)
		{
			// Backslashes are doubled because the path is pasted into a C# string literal.
			string output = Path.Combine(_Dir, "run.txt").Replace("\\", "\\\\");
			WriteEngine(library, "System.IO.File.WriteAllText(\"" + output + "\", string.Join(\"|\", args));");
			using (var host = StartHost("--pipe", "engine 1"))
			{
				Assert.True(host.WaitForExit(60000));
				Assert.Equal(0, host.ExitCode);
			}
			Assert.Equal("--pipe|engine 1", File.ReadAllText(Path.Combine(_Dir, "run.txt")));
		}

		[Fact]
		public void EngineFailureLeavesAReportWithEveryInnerError()
		{
			WriteEngine("VisualGDBCore.dll", "throw new System.InvalidOperationException(\"engine failed\", new System.IO.IOException(\"pipe closed\"));");
			using (var host = StartHost())
			{
				string report = null;
				// Up to 600 polls 100 ms apart, about a minute; polling stops early once the
				// report appears.
				for (int i = 0; i < 600 && report == null; i++)
				{
					// The report is named with a backslash before it, which is part of the name here.
					report = Directory.GetFiles(_Dir).FirstOrDefault(f => f.EndsWith("CppEngineHostException" + host.Id + ".txt"));
					if (report == null && !host.HasExited)
						Thread.Sleep(100);
				}
				// The report is found as soon as it is created: wait until its text stops growing.
				string text = "";
				// Up to 100 reads 200 ms apart, stopping once two reads in a row return the same
				// non-empty text.
				for (int i = 0; report != null && i < 100; i++)
				{
					Thread.Sleep(200);
					string now = File.ReadAllText(report);
					if (now.Length > 0 && now == text)
						break;
					text = now;
				}
				// The host then asks whether to open the report and waits for an answer.
				if (!host.HasExited)
					host.Kill();
				host.WaitForExit();
				Assert.NotNull(report);
				Assert.Contains("engine failed", text);
				Assert.Contains("pipe closed", text);
				// The outer message comes before the inner one.
				Assert.True(text.IndexOf("engine failed") < text.IndexOf("pipe closed"));
				// Splitting on the marker gives one more piece than there are markers, so this
				// asserts exactly two.
				Assert.Equal(2, text.Split(new[] { "Inner exception:" }, StringSplitOptions.None).Length - 1);
			}
		}
	}
}
