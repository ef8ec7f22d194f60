/*
 * Runs project builds either locally, by launching msbuild.exe, or remotely, by uploading a
 * generated makefile to the build machine and running make or ninja there. Build and Clean both go
 * through localBuild, which passes the project file, platform and configuration to MSBuild and
 * waits for it to exit. The remote build compares the local makefile's MD5 with md5sum output from
 * the remote copy and uploads only when no line matches. It then runs the make tool from the
 * mapped remote source directory. CleanRemote deletes the mapped remote output directory.
 */
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDBExtensibility;
using MeldeTia.Tools;

class MSBuildSubsystem : BuildInstanceBase, BuildRunner, IDisposable
{
	/// <summary>
	/// Overridable hook whose base body does nothing.
	/// </summary>
	protected virtual void OnCommandStarting(CommandLineAction action, bool remote)
	{
	}

	MSBuildSubsystemSettings settings;
	public MSBuildSubsystem(ProjectContext4 config, MSBuildSubsystemSettings s) : base(config)
	{
		settings = s;
	}

	bool localBuild(bool clean)
	{
		// Without a configured platform, the literal name "VisualGDB" is passed to MSBuild.
		string platform = settings.PlatformName ?? "VisualGDB";
		try
		{
			string arg = "";
			// Clean selects the clean target; otherwise MSBuild runs the project's default target.
			if (clean)
				arg = " /t:clean";
			ProcessStartInfo info = new ProcessStartInfo();
			info.FileName = "msbuild.exe";
			info.Arguments = "\"" + Path.Combine(Services.ProjectFolder, settings.ProjectFile) + "\" /property:Platform=" + platform + " /property:Configuration=" + Services.ProjectSettings2.ConfigurationName + arg;
			info.UseShellExecute = false;
			var p = Process.Start(info);
			if (DebugOutputFlags.IsVerbose)
				Services.WriteLine(p.StartInfo.FileName + " " + p.StartInfo.Arguments, OutputLineType.Raw);
			// Blocks until MSBuild finishes; only exit code zero counts as success.
			p.WaitForExit();
			return p.ExitCode == 0;
		}
		catch(Exception e)
		{
			// Any failure to start MSBuild is reported and turned into a false result instead of
			// an exception.
			Services.WriteLine("Failed to start MSBuild.exe: " + e.Message + ". Ensure that MSBuild is in your PATH.", OutputLineType.Error);
			return false;
		}
	}

	public bool BuildRemoteMakefile(string makefile, string localSourceDir, string makeDriver)
	{
		// With no valid primary host, this only warns and returns true, so the build is not marked
		// as failed.
		if (!Services.HasValidPrimaryHost)
		{
			Services.WriteLine("Trying to perform remote build on a non-remote VisualGDB Project. Please disable the 'Remote Build' setting in VS Project Properties.", OutputLineType.Warning);
			return true;
		}

		// Relative makefile paths are resolved against the local source directory.
		if (!Path.IsPathRooted(makefile))
			makefile = Path.Combine(localSourceDir, makefile);
		if (string.IsNullOrEmpty(makefile) || !File.Exists(makefile))
			throw new Exception("Generated makefile (" + makefile + ") does not exist. Please check your Visual Studio Project Properties.");
		
		string remoteMakeFile = Services.DirectoryMapping.LocalSourcePathToGDBSourcePath(makefile, Services.CommandTransformer, true);
		if (remoteMakeFile == null)
			throw new Exception("No remote path corresponds to " + makefile + ". Please check your source file transfer settings and path mapping settings.");

		Services.DefaultHostContext.ExecuteCommand("mkdir", "-p \"" + PathHelper.ToOctalEscapedString(PathHelper.GetUnixDirectoryName(remoteMakeFile)) + "\"", null, null, null, -1, CommandFlags.None);		//Ensure that the uploaded directory exists
		List<string> md5sum = Services.DefaultHostContext.ExecuteLines("md5sum", "\"" + remoteMakeFile + "\"", null, null, -1, true);
		bool uploaded = false;

		// A null md5sum result skips the comparison, so the makefile is uploaded.
		if (md5sum != null)
		{
			MD5 md5 = MD5.Create();
			byte[] mdf = File.ReadAllBytes(makefile);
			// md5sum prints the digest first, so a case-insensitive prefix match against this
			// lowercase hex string means the remote content is identical.
			string hash = string.Join("", md5.ComputeHash(mdf, 0, mdf.Length).Select(x => string.Format("{0:x2}", x)).ToArray());
			foreach (var line in md5sum)
				if (line.StartsWith(hash, StringComparison.InvariantCultureIgnoreCase))
				{
					uploaded = true;
					break;
				}
		}

		if (!uploaded)
		{
			Services.DefaultHostContext.ExecuteCommand("mkdir", "-p \"" + PathHelper.ToOctalEscapedString(PathHelper.GetUnixDirectoryName(remoteMakeFile)) + "\"", null, null, null, -1, CommandFlags.None);		//Ensure that the uploaded directory exists
			Logger.Instance.LogMessage("Uploading generated " + makefile + " to " + remoteMakeFile + "...");
			if (!Services.DefaultHostContext.UploadPair(remoteMakeFile, makefile, new OutputLineHandler2(Services.WriteLine)))
				throw new Exception("Failed to upload " + makefile + " to " + remoteMakeFile);
		}

		string remoteSource = Services.DirectoryMapping.LocalSourcePathToGDBSourcePath(localSourceDir, Services.CommandTransformer, true);
		if (string.IsNullOrEmpty(remoteSource))
			throw new Exception("No remote path corresponds to " + localSourceDir + ". Please check your source file transfer settings and path mapping settings.");
		// The makefile is passed relative to the remote working directory, with slashes for the
		// Unix side. Example: source C:\src and makefile C:\src\build\Makefile give
		// "build/Makefile".
		string remoteMakefile = PathUtils.GetRelativePath(localSourceDir, makefile, false);
		remoteMakefile = remoteMakefile.Replace('\\', '/');

		// makeDriver is compared case-insensitively, and null means make; settings.MakeCommand
		// overrides either tool name.
		bool useNinja = makeDriver?.ToLower() == "ninja";
		CommandLineAction action = new CommandLineAction()
		{
			Command = settings.MakeCommand ?? (useNinja ? "ninja" : "make"),
			Arguments = "-f \"" + remoteMakefile + "\"",
			WorkingDirectory = remoteSource,
			Environment = ModifiedEnvirionment.Merge(Services.Toolchain2?.ComputedToolchain?.Environment, settings.RemoteBuildEnvironment, true),
			RemoteHost = RemoteHostSettings.BuildMachineShortcut,
		};

		// A job count of 0 or 1 adds no -j option.
		if (settings.ParallelJobCount > 1)
			action.Arguments += " -j" + settings.ParallelJobCount;
		// ninja takes -v for verbose output, while make gets a VERBOSE=1 variable.
		if (DebugOutputFlags.IsVerbose)
			action.Arguments += useNinja ? " -v" : " VERBOSE=1";
		// --no-print-directory is a make option, so it is never added for ninja.
		if (settings.SuppressDirectoryChangeMessages && !useNinja)
			action.Arguments += " --no-print-directory";
		// BuildAsRoot runs the whole make step with elevated rights.
		return Services.ExecuteCommand(action, BuildCommandKind.SuppressOutput, settings.BuildAsRoot ? CommandFlags.Elevated : CommandFlags.None, true);
	}

	public bool CleanRemote(string localOutputDir, string localSourceDir)
	{
		if(!Path.IsPathRooted(localOutputDir))
			localOutputDir = Path.Combine(localSourceDir, localOutputDir);

		string remoteDir = Services.DirectoryMapping.LocalSourcePathToGDBSourcePath(localOutputDir, Services.CommandTransformer, true);
		if(remoteDir == null)
			throw new Exception("No remote path corresponds to " + localOutputDir + ". Please check your source file transfer settings and path mapping settings.");

		string exe = Services.StackUsageDatabasePath;
		string remoteDirQuoted = PathHelper.ToOctalEscapedString(remoteDir);

		Services.ExecuteCommand(new CommandLineAction() { Command = "rm", Arguments = "-rf \"" + remoteDirQuoted + "\"", RemoteHost = RemoteHostSettings.BuildMachineShortcut }, BuildCommandKind.SuppressOutput, CommandFlags.None, true);	//Quotes are safer, even if they may not work always
		// A null path makes the comparison null rather than false, so nothing is removed; a path
		// inside the deleted directory is skipped because rm -rf already removed it.
		if (exe?.StartsWith(remoteDirQuoted + "/") == false)
			Services.ExecuteCommand(new CommandLineAction() { Command = "rm", Arguments = "-f \"" + exe + "\"", RemoteHost = RemoteHostSettings.BuildMachineShortcut }, BuildCommandKind.SuppressOutput, CommandFlags.None, true);
		// Returns true whatever the rm commands report.
		return true;
	}

	public virtual bool Build(bool restart, EventWaitHandle suspensionObject)
	{
		// restart and suspensionObject are ignored; every build is a plain MSBuild run.
		return localBuild(false);
	}

	public virtual bool Clean(EventWaitHandle suspensionObject)
	{
		return localBuild(true);
	}

	public void Dispose()
	{
	}

	public IMakeFileUpdater CreateMakeFileUpdater(string makeFile)
	{
		// No makefile updater object is produced.
		return null;
	}

	public bool CanUpdateMakeFiles => true;
}
