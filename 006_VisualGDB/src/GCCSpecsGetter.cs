using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;

/// <summary>
/// Finds the include directories and macros that the NDK's compiler uses for a project: it
/// writes a one-file test project, asks ndk-build (with the project's arguments) for the command
/// that would compile it, and runs that compiler with the same flags on empty input. The test
/// project is deleted when the getter is disposed.
/// </summary>
internal class GCCSpecsGetter : IDisposable
{
	/// <summary>The stages shown while the specs are read.</summary>
	public static readonly string[] Title = { "Creating a test project", "Running ndk-build", "Querying the compiler" };

	readonly string _NdkDirectory;
	readonly string _NdkBuildArguments;
	readonly string _TestDirectory;

	public GCCSpecsGetter(string ndkDirectory, string ndkBuildArguments)
	{
		_NdkDirectory = ndkDirectory;
		_NdkBuildArguments = ndkBuildArguments ?? "";
		_TestDirectory = Path.Combine(Path.GetTempPath(), "VisualGDB-ndkspecs-" + Guid.NewGuid().ToString("N"));
	}

	public RawGCCSpecs Do(IBuildTask task)
	{
		task?.ReportTaskProgress(Title[0]);
		string jni = Path.Combine(_TestDirectory, "jni");
		Directory.CreateDirectory(jni);
		File.WriteAllText(Path.Combine(jni, "Android.mk"), "LOCAL_PATH := $(call my-dir)\ninclude $(CLEAR_VARS)\nLOCAL_MODULE := specstest\nLOCAL_SRC_FILES := specstest.cpp\ninclude $(BUILD_SHARED_LIBRARY)\n");
		File.WriteAllText(Path.Combine(jni, "specstest.cpp"), "int specstest() { return 0; }\n");
		task?.ReportTaskCompletion(true);

		task?.ReportTaskProgress(Title[1]);
		string ndkBuild = Path.Combine(_NdkDirectory ?? "", Environment.OSVersion.Platform == PlatformID.Win32NT ? "ndk-build.cmd" : "ndk-build");
		var output = Run(ndkBuild, "-n V=1 -C \"" + _TestDirectory + "\" " + _NdkBuildArguments, task);
		// The dry run prints the compile command of the test file; its program and flags (without
		// the file, its output and dependency options) are what the project is compiled with.
		string compileLine = output.FirstOrDefault(l => l.Contains("specstest.cpp") && l.Contains(" -c "));
		if (compileLine == null)
			throw new Exception("ndk-build did not report how it compiles C++ files. Please check the NDK path and the build arguments.");
		var parts = SizeFormatter.SplitCommandLine(compileLine.Trim()).Select(SizeFormatter.Unquote).ToList();
		string compiler = parts[0];
		var flags = new List<string>();
		for (int i = 1; i < parts.Count; i++)
		{
			string p = parts[i];
			if (p == "-c" || p.EndsWith("specstest.cpp"))
				continue;
			if (p == "-o" || p == "-MF" || p == "-MT" || p == "-MQ")
			{
				i++;
				continue;
			}
			if (p == "-MMD" || p == "-MD" || p == "-MP")
				continue;
			flags.Add(p.Contains(" ") ? "\"" + p + "\"" : p);
		}
		task?.ReportTaskCompletion(true);

		task?.ReportTaskProgress(Title[2]);
		string flagText = string.Join(" ", flags);
		var specs = GCCSpecsDetector.DetectSpecs(arguments => Run(compiler, flagText + " " + arguments, null).ToArray(), "c++");
		task?.ReportTaskCompletion(specs != null);
		return specs;
	}

	/// <summary>Runs a program with no input and gives its output and error lines; a failure to start throws.</summary>
	static List<string> Run(string program, string arguments, IBuildTask task)
	{
		var info = new ProcessStartInfo(program, arguments)
		{
			UseShellExecute = false,
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
		};
		var lines = new List<string>();
		using (var process = Process.Start(info))
		{
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
			process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			process.StandardInput.Close();
			process.WaitForExit();
		}
		if (task != null)
			foreach (var line in lines)
				task.AppendLogLine(line);
		return lines;
	}

	public void Dispose()
	{
		try
		{
			if (Directory.Exists(_TestDirectory))
				Directory.Delete(_TestDirectory, true);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}
}
