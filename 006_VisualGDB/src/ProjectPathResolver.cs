/*
 * Turns a command-line argument into a BuildJob. The argument's extension decides whether it is
 * taken directly as the project file; anything else goes to ProjectFileHelper to find the project,
 * solution and configuration. The project and solution paths are then checked on disk and cleared
 * with a warning if missing, and configuration and platform fall back to Debug and Win32. For
 * .vcproj and .vcxproj projects the JobId is the settings file path with its macros expanded;
 * otherwise it is the raw argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using BSPEngine;
using Dravidor;
using ZalmeZa.Commands;
using VisualGDB.Builder;
using VisualGDB.ProjectEngine;

internal class ProjectPathResolver
{
	/// <summary>
	/// A null or empty command is returned unchanged. projectDir always ends up with a trailing
	/// backslash, so "$(ProjectDir)obj" with projectDir "src" becomes "src\obj". Each Replace is
	/// case-sensitive and replaces every occurrence.
	/// </summary>
	public static string ExpandMacros(string command, string projectDir, string configuration, string platform)
	{
		if (string.IsNullOrEmpty(command))
			return command;

		if (!projectDir.EndsWith(@"\"))
			projectDir += @"\";

		return command.Replace(@"$(ProjectDir)", projectDir).Replace("$(ConfigurationName)", configuration).Replace("$(PlatformName)", platform);
	}

	public static BuildRunner2.BuildJob ResolveProject(string argument, BuildRunner2.BuildJobSettings settings)
	{
		bool isVSProject = false;
		bool verbose = DebugOutputFlags.IsVerbose;

		string projectFile;
		// Extension checks ignore case (ignoreCase true, culture null), so "App.VCXPROJ" matches
		// too.
		if (argument.EndsWith(".vcproj", true, null) || argument.EndsWith(".vcxproj", true, null))
		{
			projectFile = argument;
			isVSProject = true;
		}
		else if (argument.EndsWith(".vgdbcmake", true, null))
			projectFile = argument;
		else if (argument.EndsWith(".vgdbproj", true, null))
		{
			projectFile = argument;
			// A platform that is already set is kept; otherwise "VisualGDB" is used, which also
			// keeps the Win32 default below from applying.
			settings.Platform = settings.Platform ?? "VisualGDB";
		}
		else
		{
			Console.WriteLine("VisualKernel: Warning: Project/solution/configuration not specified in command line. Your Makefiles will not be auto-updated. Please go to VisualKernelProject Properties and click 'repair command lines'.");
			// This branch can fill settings.ProjectRoot and settings.Configuration through the out
			// parameters.
			ProjectFileHelper.FindProjectAndSolution(argument, out projectFile, out settings.ProjectRoot, out settings.Configuration);
		}

		if (!string.IsNullOrEmpty(projectFile) && !File.Exists(projectFile))
		{
			Console.WriteLine("VisualKernel: Warning: The project file {0} does not exist!", projectFile);
			projectFile = null;
		}
		else if (verbose)
			Console.WriteLine("VisualKernel: using project file {0}", projectFile);

		// ProjectRoot is tested with File.Exists, so it is treated as a file path, which the
		// messages call the solution file.
		if (!string.IsNullOrEmpty(settings.ProjectRoot) && !File.Exists(settings.ProjectRoot))
		{
			Console.WriteLine("VisualKernel: Warning: The solution file {0} does not exist! Please reload your solution.", settings.ProjectRoot ?? "");
			settings.ProjectRoot = null;
		}
		else if (verbose)
			Console.WriteLine("VisualKernel: using solution file {0}", settings.ProjectRoot);

		if (string.IsNullOrEmpty(settings.Configuration))
		{
			Console.WriteLine("VisualKernel: Warning: No configuration specified, defaulting to 'Debug'. Use '/config:<name>' to override.");
			settings.Configuration = "Debug";
		}
		else if (verbose)
			Console.WriteLine("VisualKernel: using configuration {0}", settings.Configuration);

		if (string.IsNullOrEmpty(settings.Platform))
		{
			Console.WriteLine("VisualKernel: Warning: No platform specified, defaulting to 'Win32'.");
			settings.Platform = "Win32";
		}

		string commandLine;
		if (isVSProject)
		{
			// Path.GetDirectoryName drops the trailing separator, so one is appended here. On
			// Windows that separator is a backslash, so ExpandMacros finds it already present and
			// adds no second one.
			var projectDirectory = Path.GetDirectoryName(projectFile) + Path.DirectorySeparatorChar;
			commandLine = ProjectFileHelper.GetSettingsFilePath(projectFile, settings.Configuration, settings.Platform);
			commandLine = ExpandMacros(commandLine, projectDirectory, settings.Configuration, settings.Platform);
		}
		else
			commandLine = argument;

		return new BuildRunner2.BuildJob()
		{
			ProjectPath = projectFile,
			JobId = commandLine,
			Settings = settings
		};
	}
}
