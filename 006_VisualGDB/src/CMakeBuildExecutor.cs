/*
 * Runs the build and clean steps for a CMake-configured project through the project context in
 * Services. Build first decides whether the build folder needs configuring, then runs CMake if so.
 * It then clones the make command template, adds install, target or single-file arguments, and
 * runs it. After a successful build it does optional steps in a fixed order: copy the remote
 * compile database, report memory use, export extra memories, upload installed outputs, and
 * rebuild the fast up-to-date database. Single-file results reach NotifyCreatedSingleFile either
 * directly from RunSingleFileBuild (Ninja) or through SingleFileBuildScope, which scans build
 * output for the produced file. Clean either runs the make tool with "clean" or deletes the binary
 * directory locally or with rm -rf on a remote host.
 */
using System;
using System.Linq;
using ZalmeZa.Commands;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;
using FenteRel;
using MeldeTia.Tools;
using MeldeTia;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Interfaces;
using ManagedLibSSH2.QuickSync;
using VisualGDB.ProjectEngine;

/// <summary>
/// Services, used everywhere below, is inherited from the base class built from the context; the
/// settings and subsystem are shared by Build, Clean and the nested helpers.
/// </summary>
class CMakeBuildExecutor : BuildInstanceBase, BuildRunner, IDisposable
{
    readonly CMakeBuildSubsystemSettings _settings;
    readonly CMakeBuildSubsystem _engine;
    /// <summary>
    /// Only read by CreateMakeFileUpdater, which forwards it to MakeFileUpdater.
    /// </summary>
    bool _modifyMakefiles;
	public CMakeBuildExecutor(ProjectContext4 context, CMakeBuildSubsystemSettings settings, CMakeBuildSubsystem engine, bool modifyMakefiles) : base(context)
    {
        _modifyMakefiles = modifyMakefiles;
        _settings = settings;
        _engine = engine;
    }

    /// <summary>
    /// Returns false when configuring, the make step, single-file setup or deployment fails, and
    /// true otherwise; a missing CMake command throws instead of returning false.
    /// </summary>
    public bool Build(bool rebuildAll, EventWaitHandle cancelRequested)
    {
        if (_settings.CMakeCommand == null)
            throw new Exception("CMake command not defined");
        
        var buildFolder = _engine.CreateInvocation(Services, OptionFlags.Default);
        var cmakeOpts = Services.GetBackendAs<BuildEventHandler>();
        // The generator's main build file marks an already configured folder: "Makefile" by
        // default, "build.ninja" for Ninja.
        string makeFilename = "Makefile";
        if (_settings.IsNinja)
            makeFilename = "build.ninja";

        // With no primary host, a Cygwin toolchain and a build directory starting with "/", the
        // path is mapped to a local path so the Directory and File calls below can use it.
        if (!Services.HasValidPrimaryHost && Services.Toolchain2 != null && Services.Toolchain2.ComputedToolchain.IsCygwin && buildFolder.BuildDirectory.StartsWith("/"))
            buildFolder.BuildDirectory = Services.DirectoryMapping.GDBSourcePathToLocalSourcePath(buildFolder.BuildDirectory, Services.CommandTransformer, false, false);

        bool reconfigure;         
        // Locally the folder is created if needed and the build file checked directly; on a remote
        // host the check runs as a shell command there.
        if(Services.DefaultHostContext == null || Services.DefaultHostContext.IsLocal)
        {
            if (!Directory.Exists(buildFolder.BuildDirectory))
                Directory.CreateDirectory(buildFolder.BuildDirectory);
            reconfigure = !File.Exists(Path.Combine(buildFolder.BuildDirectory, makeFilename));
        }
        else
        {
            Services.DefaultHostContext.SubscribeOutput(buildFolder.BuildDirectory, new OutputLineHandler2(Services.WriteLine));
            // Single quotes in the path become '\'' so the path stays one shell argument, e.g.
            // /b/it's/Makefile becomes '/b/it'\''s/Makefile'; a failing test means the file is
            // missing, so reconfigure is true.
            reconfigure = !Services.DefaultHostContext.Succeeds("test", "-f '" + (buildFolder.BuildDirectory + "/" + makeFilename).Replace("'", "'\\''") + "'", null, null, null, -1, CommandFlags.None);
        }

		// Even with a build file present, a missing compile commands file forces a configure when
		// export is on, but only when no CMakeInfo is attached to the build.
		if (!reconfigure && _settings.ExportCompileCommands)
		{
			if (Services.BuildInfo?.CMakeInfo == null && !File.Exists(_engine.GetCompileCommandsPath(Services)))
				reconfigure = true;
		}

		// A reconfigure callback that returns true handles configuring itself, so the built-in
		// configure step is skipped; a null callback or false leaves reconfigure as it was.
		if (reconfigure && Services.BuildInfo?.CMakeInfo?.ReconfigureProjectCallback?.Invoke(Services) == true)
            reconfigure = false;


        if (reconfigure)
        {
            // A failed configure ends the build at once; the PerReconfigure preparation action
            // runs only after a successful configure.
            var reconfigAction = _engine.CreateCommand(Services, buildFolder, false);
            if (!Services.ExecuteCommand(reconfigAction, BuildCommandKind.Build, CommandFlags.None, false))
                return false;
            
            cmakeOpts?.RunPreparationAction(SessionState.PerReconfigure, Services, buildFolder, _settings);
        }

        // Arguments and the working directory are set on the clone returned here, not on the
        // template held in settings.
        var makeAction = _settings.MakeCommandTemplate.Clone();
        makeAction.WorkingDirectory = Services.BuildInfo?.CMakeInfo?.BuildDirectoryOverride ?? buildFolder.BuildDirectory;
        _engine.ApplyEnvironment(Services, makeAction, buildFolder);
        // Install takes precedence: when it is set, SpecificTargetName is ignored and only
        // "install" is appended.
        if (Services.BuildInfo?.CMakeInfo?.Install == true)
            makeAction.AppendArguments("install");
        else if (Services.BuildInfo?.CMakeInfo?.SpecificTargetName != null)
            makeAction.AppendArguments(Services.BuildInfo.CMakeInfo.SpecificTargetName);
        if (Services.BuildInfo?.CMakeInfo?.ExtraBuildEnvironment != null)
            makeAction.Environment = ModifiedEnvirionment.Merge(makeAction.Environment, Services.BuildInfo?.CMakeInfo?.ExtraBuildEnvironment, true);
        
        makeAction = Services.CommandTransformer.ConfigureCommandLineAction(makeAction, true);
        // Without a primary host, a command containing a space is quoted only when it names an
        // existing file, so a command with arguments in it is left as it is; any exception from
        // the check is ignored and the command is left unquoted.
        if(!Services.HasValidPrimaryHost && makeAction.Command.Contains(" "))
        {
            try
            {
                if(File.Exists(makeAction.Command))
                    makeAction.Command = PathUtils.Quote(makeAction.Command);
            }
            catch
            {
            }
        }

        // Stays null except for non-Ninja single-file builds; it is disposed by the using
        // declaration after the make step.
        IDisposable singleFileRef = null;

        if (Services.BuildInfo?.CMakeInfo?.SpecificSourceFile != null)
        {
            try
            {
                string source = Services.BuildInfo.CMakeInfo.SpecificSourceFile;
                // For Ninja the target comes from NinjaHelper; a non-default mode (preprocess or
                // assemble) runs the compiler line directly and returns true without the make step
                // or any of the post-build steps.
                if (_settings.IsNinja)
                {
                    var target = NinjaHelper.ResolveSingleFileBuildTargetName(Services.DefaultHostContext, makeAction, source, Services.BuildDirectory, new OutputLineHandler2(Services.WriteLine));
                    if (Services.BuildInfo.CMakeInfo.SingleFileBuildMode != default(SingleFileBuildMode))
                    {
                        var res = RunSingleFileBuild(makeAction, target, Services.BuildInfo.CMakeInfo.SingleFileBuildMode);
                        NotifyCreatedSingleFile(Services, Services.BuildInfo.CMakeInfo.SingleFileBuildMode, res);
                        return true;
                    }
                    // Default mode builds the resolved Ninja target through the normal make step.
                    makeAction.AppendArguments(target);
                }
                else
                {
                    // For the Makefile generator the target is the file name plus .i, .s or .o,
                    // and the scope records the produced file from the build output.
                    makeAction.AppendArguments(GetSingleFileBuildTargetName(source, Services.BuildInfo.CMakeInfo.SingleFileBuildMode));
                    singleFileRef = new SingleFileBuildScope(Services, Services.BuildInfo.CMakeInfo.SingleFileBuildMode, makeAction.WorkingDirectory);
                }
            }
            catch (Exception ex)
            {
                // Any failure while setting up the single-file build, including target resolution,
                // is reported as an error and fails the build.
                Services.WriteLine(ex.Message, OutputLineType.Error);
                return false;
            }
        }

        using var _ = singleFileRef;
        // When DisconnectRawTerminal is set, the terminal stays detached until the method returns;
        // otherwise the expression is null, which a using declaration accepts.
        using var __ = Services.BuildInfo?.CMakeInfo?.DisconnectRawTerminal == true ? HostHelpers.DefaultContext?.PlatformUI?.WithDetachedTerminal(null) : null;
        {
            var flags = CommandFlags.None;
            if (Services.BuildInfo?.CMakeInfo?.RunInSeparateWindow == true)
                flags |= CommandFlags.RunInSeparateWindow;

            // Passed to the ccache statistics, which are printed whether or not the build
            // succeeded.
            var startedAt = DateTime.Now;

            bool succeeded = Services.ExecuteCommand(makeAction, BuildCommandKind.Build, flags, true);

            if(_settings.UseCCache)
                CCacheHelper.PrintCacheStatistics(Services, startedAt, buildFolder.BuildDirectory);

            if (!succeeded)
                return false;

            // With a remote primary host the compile database is copied back to the local path,
            // and only when no CMakeInfo is attached.
            if (Services.HasValidPrimaryHost && _settings.ExportCompileCommands)
            {
                if (Services.BuildInfo?.CMakeInfo == null)
                    CopyRemoteCompilerArgumentDatabase();
            }

            if (Services.BuildInfo?.CMakeInfo?.ShowMemoryUsageOutput == true)
            {
                try
                {
                    // The stack usage database path is passed as the map file; an empty path skips
                    // the report, and a failure only warns without failing the build.
                    string mapFile = Services.StackUsageDatabasePath;
                    if (!string.IsNullOrEmpty(mapFile))
                        EmbeddedBuildInstance.ReportMemoryUtilization(Services, mapFile, null);
                }
                catch (Exception ex)
                {
                    Services.WriteLine("Could not calculate memory utilization: " + ex.Message, OutputLineType.Warning);
                }
            }

            {
                var flatten = Services.GetBackendAs<EmbeddedProjectSubsystem>();

                // Extra memories are exported only when the embedded profile lists some; a failure
                // only warns.
                if (flatten?.Profile != null && flatten.Profile.ExtraMemories.IsNullOrEmpty() == false)
                {
                    try
                    {
                        EmbeddedBuildInstance.ExportExtraMemories(Services, null, flatten.Profile);
                    }
                    catch (Exception ex)
                    {
                        Services.WriteLine("Could not export external memory contents: " + ex.Message, OutputLineType.Warning);
                    }
                }
            }

            // Deployment needs all of install mode, a non-empty deployment prefix and a valid
            // secondary host; with a primary host it throws, which is caught and fails the build.
            if (Services.BuildInfo?.CMakeInfo?.Install == true && !string.IsNullOrEmpty(_settings.OptionalDeploymentPrefix) && Services.HasValidSecondaryHost)
            {
                try
                {
                    if (Services.HasValidPrimaryHost)
                        throw new Exception("Deploying CMake outputs between different Linux machines is not supported yet.");
                    string src = Services.BuildInfo.CMakeInfo.StagingPrefix ?? "CMake did not report the staging prefix";
                    string dst = Services.BuildInfo.CMakeInfo.InstallPrefix ?? "CMake did not report the installation prefix";
                    Services.WriteLine("Uploading " + src + " to " + dst + "...", OutputLineType.Raw);
                    var props = new DeploymentPlan
                    {
                        Source = SyncDirection.Upload,
                        Target = src,
                        Destination = dst,
                        OverwriteTrigger = QuickSyncOverwriteTrigger.Always,
                    };
                    // DeployAsRoot adds PreserveOwner to the sync options.
                    if (_settings.DeployAsRoot)
                        props.Options |= OverwriteMode.PreserveOwner;
                    // Upload progress and warnings go through UploadProgressListener, labelled
                    // with the destination path.
                    Services.AlternateHostContext.SyncDirectory(props, new UploadProgressListener(Services, dst), null, null);
                }
                catch (Exception ex)
                {
                    Services.WriteLine(ex.Message, OutputLineType.Error);
                    return false;
                }
            }

            // The database is rebuilt only when fast checks are enabled and CMakeInfo is present;
            // a null IncompleteBuildRequested compares unequal to false, so it also skips the
            // rebuild.
            if (_settings.ProjectModeSettings?.EnableFastUpToDateCheck == true && Services.BuildInfo?.CMakeInfo != null && Services.BuildInfo?.CMakeInfo?.IncompleteBuildRequested == false)
            {
                try
                {
                    // The old database is deleted first, so if any source below cannot be read, no
                    // outdated database is left behind.
                    string dbFile = Path.Combine(Services.BuildDirectory, "UpToDateChecklist.db");
                    if (File.Exists(dbFile))
                        File.Delete(dbFile);
                    var builder = new FileDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Linker);
                    {
                        // The saved project file is recorded with the other inputs.
                        builder.AddFileRecord(Services.ProjectSettings2.SavedFileName, false, null);
                        bool mapReadFailed = false;
                        // On a remote host, files come from each original source directory's
                        // transfer map, and only when the local cache is used; without a sync
                        // cache or local cache, or on any map read error, nothing is saved.
                        if (Services.HasValidPrimaryHost)
                        {
                            var vfs2 = Services.SyncCache;
                            if (vfs2 != null)
                            {
                                bool usesLocalCache = (Services.ProjectSettings2.Project as LinuxProjectSubsystemSettings)?.UsesLocalCache ?? false;
                                if (usesLocalCache)
                                    foreach (var originalTreeRoot in vfs2.GetOriginalSourceDirectories())
                                    {
                                        try
                                        {
                                            foreach (var f in ITransferOptionsSource.GetIncludedFilesFromMap(originalTreeRoot))
                                                builder.AddFileRecord(f.Path, false, f.Timestamp);
                                        }
                                        catch
                                        {
                                            mapReadFailed = true;
                                        }
                                    }
                                else
                                    mapReadFailed = true;
                            }
                            else
                                mapReadFailed = true;
                        }
                        else
                        {
                            // Locally, dependencies come from Ninja's binary .ninja_deps file plus
                            // every CMake file and extra dependency, with null lists treated as
                            // empty; without .ninja_deps (e.g. a Makefile build) nothing is saved.
                            var depFile = Path.Combine(buildFolder.BuildDirectory, ".ninja_deps");
                            if (File.Exists(depFile))
                            {
                                NinjaHelper.IncorporateBinaryNinjaDependencyFileIntoDb(builder, depFile);
                                foreach (string cmakeFile in Services.BuildInfo.CMakeInfo.AllCMakeFiles.EnsureNotNull().Concat(Services.BuildInfo.CMakeInfo.ExtraDependencies.EnsureNotNull()))
                                    builder.AddFileRecord(cmakeFile, true, null);
                            }
                            else
                                mapReadFailed = true;

                            // A known linker script is recorded only when its path is set.
                            var precalculatedLinkerScript = Services.BuildInfo.KnownLinkerScript;
                            if(precalculatedLinkerScript.Path != null)
                                builder.AddFileRecord(precalculatedLinkerScript.Path, true, null);
                        }

                        if (!mapReadFailed)
                            builder.Save(dbFile, false, true);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here only warns, so the build still counts as successful.
                    Services.WriteLine("Failed to update fast up-to-date check database: " + ex.Message, OutputLineType.Warning);
                }
            }
            // Reached only when every failing step above has passed; runs the PerSuccessfulBuild
            // preparation action.
            cmakeOpts?.RunPreparationAction(SessionState.PerSuccessfulBuild, Services, buildFolder, _settings);
            return true;
        }
    }

    /// <summary>
    /// Uses only the file name: "/src/main.c" gives "main.c.i" for Preprocess, "main.c.s" for
    /// Assemble, and "main.c.o" for any other mode.
    /// </summary>
    static string GetSingleFileBuildTargetName(string localOrRemoteFileName, SingleFileBuildMode mode)
    {
        string objectName = PathHelper.GetFileName(localOrRemoteFileName);
        switch (mode)
        {
            case SingleFileBuildMode.Preprocess:
                return objectName + ".i";
            case SingleFileBuildMode.Assemble:
                return objectName + ".s";
            default:
                return objectName + ".o";
        }
    }

    /// <summary>
    /// Gets the compile command line for the Ninja target and runs it. For preprocess or assemble
    /// modes it first rewrites the line and returns the output path; in default mode it returns
    /// null. It throws when the line cannot be parsed or the command fails.
    /// </summary>
    public string RunSingleFileBuild(CommandLineAction baseCommand, string ninjaTargetName, SingleFileBuildMode mode)
    {
        string buildCommand = NinjaHelper.GetSingleFileBuildActionCommandLine(Services.DefaultHostContext, baseCommand, ninjaTargetName, new OutputLineHandler2(Services.WriteLine));
        string outputFile = null;

        if (mode != default(SingleFileBuildMode))
        {
            // dashC needs whitespace on both sides of -c and captures the letter alone; outputFlag
            // captures the -o operand as an unquoted token or a double-quoted string.
            var dashC = new Regex("[ \t]-(c)[ \t]");
            var outputFlag = new Regex(@"[ \t]-o[ \t]+([^ \t]+|""[^""]+"")");
            var dashCMatch = dashC.Match(buildCommand);
            var outputMatch = outputFlag.Match(buildCommand);

            // Both -c and -o are required to rewrite the line; without them the original output
            // could not be redirected.
            if (!dashCMatch.Success || !outputMatch.Success)
            {
                Services.WriteLine("Failed to parse single file compilation line: " + buildCommand, OutputLineType.Error);
                throw new Exception("Single-file build failed");
            }

            // Assemble swaps -c for -S, and any other non-default mode swaps it for -E; the output
            // path gets ".S" or ".E" added through AddSuffix.
            char searchedLetter = (mode == SingleFileBuildMode.Assemble) ? 'S' : 'E';
            string properOutputFile = PathHelper.AddSuffix(outputMatch.Groups[1].Value, "." + searchedLetter);
            // Both match indices come from the original line, and replacing 'c' with one letter
            // keeps the string length the same, so the -o index below is still valid whichever
            // flag comes first.
            buildCommand =
                buildCommand.Substring(0, dashCMatch.Groups[1].Index) + searchedLetter +
                buildCommand.Substring(dashCMatch.Groups[1].Index + 1);

            buildCommand =
                buildCommand.Substring(0, outputMatch.Groups[1].Index) +
                properOutputFile +
                buildCommand.Substring(outputMatch.Groups[1].Index + outputMatch.Groups[1].Length);

            // Joined with the working directory using the host's path rules, so a relative -o
            // operand resolves under the build directory.
            outputFile = Services.DefaultHostContext.Provider.CombinePath(baseCommand.WorkingDirectory, properOutputFile);
        }

        var opts = SizeFormatter.ParseCommandLine(buildCommand);
        // The rewritten line is split into command and arguments, and the working directory and
        // environment are taken from the base action.
        var fixedCommand = new CommandLineAction
        {
            Command = opts.Command,
            Arguments = opts.Arguments,
            WorkingDirectory = baseCommand.WorkingDirectory,
            Environment = baseCommand.Environment
        };
        
        if (!Services.ExecuteCommand(fixedCommand, BuildCommandKind.Build, CommandFlags.None, true))
            throw new Exception("Single-file build failed");

        return outputFile;
    }

    static void NotifyCreatedSingleFile(ProjectContext4 conext, SingleFileBuildMode mode, string outputFile)
    {
        // Preprocess is reported as "preprocessed"; every other mode is reported as "assembled".
        var action = mode == SingleFileBuildMode.Preprocess ? "preprocessed" : "assembled";

        conext.WriteLine("Successfully " + action + " the file to " + outputFile, OutputLineType.Raw);
        // A local file is opened in place; a remote file is first downloaded into the build
        // directory under its own name, and a failed download throws with the error text.
        if (conext.DefaultHostContext.IsLocal)
        {
            HostHelpers.DefaultContext.ProjectRegistry?.OpenFile(PathUtils.GetShortWindowsPath(outputFile), -1, -1, ExportFlags.Active);
        }
        else
        {
            string localOutput = Path.Combine(conext.BuildDirectory, PathHelper.GetFileName(outputFile));
            if(!conext.DefaultHostContext.TryDownload(outputFile, localOutput, out var error, null))
                throw new Exception(error);
            HostHelpers.DefaultContext.ProjectRegistry?.OpenFile(PathUtils.GetShortWindowsPath(localOutput), -1, -1, ExportFlags.Active);
        }
    }

    /// <summary>
    /// Makes path comparison ignore slash direction, a trailing slash and case: "C:\Proj\Build\"
    /// becomes "c:/proj/build".
    /// </summary>
    private string NormalizePath(string path)
    {
        return path.Replace('\\', '/').TrimEnd('/').ToLower();
    }

    /// <summary>
    /// Deletes toolchain.cmake from the build directory in both clean modes. In MakeClean mode the
    /// result is the make command's result; otherwise it returns false only when the binary
    /// directory equals the source directory.
    /// </summary>
    public bool Clean(EventWaitHandle cancelRequested)
    {
        FileHelper.DeleteFileIn(Services.BuildDirectory, "toolchain.cmake");
        if (_settings.CMakeCleanMode == CMakeCleanMode.MakeClean)
        {
            var buildFolder = _engine.CreateInvocation(Services, OptionFlags.Default);
            var cleanAction = _settings.MakeCommandTemplate.Clone();
            cleanAction.WorkingDirectory = Services.BuildInfo?.CMakeInfo?.BuildDirectoryOverride ?? buildFolder.BuildDirectory;
            _engine.ApplyEnvironment(Services, cleanAction, buildFolder);
            cleanAction.AppendArguments("clean");
            cleanAction = Services.CommandTransformer.ConfigureCommandLineAction(cleanAction, true);
            if (!Services.ExecuteCommand(cleanAction, BuildCommandKind.Build, CommandFlags.None, true))
                return false;
            return true;
        }

        // For example, ExecutablePath "/home/u/p/" and BinaryDirectory "build" give
        // "/home/u/p/build"; trailing separators are trimmed so there is no double slash.
        string binaryDir = Services.ExecutablePath.TrimEnd('/', '\\') + "/" + Services.CommandTransformer.ExpandMacros(_settings.BinaryDirectory);
        string sourceDir = Services.CommandTransformer.ExpandMacros("$(SourceDir)");
        // Deleting the binary directory would remove the sources when both resolve to the same
        // place, so clean stops here with an error.
        if (sourceDir != null && NormalizePath(sourceDir) == NormalizePath(binaryDir))
        {
            Services.WriteLine("Binary directory (" + binaryDir + ") is the same as source directory and hence cannot be removed. Please consider changing the clean mode via VisualKernel Project Properties.", OutputLineType.Error);
            return false;
        }

        Services.WriteLine("Removing " + binaryDir + "...", OutputLineType.Raw);
        if (Services.DefaultHostContext == null || Services.DefaultHostContext.IsLocal)
        {
            try
            {
                // Local deletion failures only warn, and Clean still returns true.
                binaryDir = Path.GetFullPath(binaryDir);
                FileHelper.DeleteFiles(binaryDir, null, true);
            }
            catch (Exception ex)
            {
                Services.WriteLine("Failed to delete the build directory:" + ex.Message, OutputLineType.Warning);
            }
        }
        else
        {
            // The remote path is quoted the same way as the test -f check in Build; a failed rm
            // only warns.
            if (!Services.DefaultHostContext.Succeeds("rm", "-rf '" + binaryDir.Replace("'", "'\\''") + "'", null, null, null, -1, CommandFlags.None))
                Services.WriteLine("Failed to delete the build directory: " + binaryDir, OutputLineType.Warning);
            try
            {
                // Removing the local compile database copy means
                // CopyRemoteCompilerArgumentDatabase finds no matching timestamp on the next build
                // and downloads a fresh copy; errors here are ignored.
                string db = _engine.GetCompileCommandsPath(Services);
                if (File.Exists(db))
                    File.Delete(db);
            }
            catch
            {

            }
        }

        return true;
    }

    /// <summary>
    /// Holds no resources, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }


	public bool ShouldUpdateSources => _settings.UpdateSourcesInCMakeFile;

	public IMakeFileUpdater CreateMakeFileUpdater(string makefileName)
	{
		// The updater always targets CMakeLists.txt in the project directory, with the main
		// target, modify flag and binary directory taken from settings.
		return new MakeFileUpdater(Services.ProjectDirectory + "/CMakeLists.txt", _settings.MainCMakeTarget, _modifyMakefiles, _settings.BinaryDirectory);
	}

	/// <summary>
	/// Subscribes to build output when constructed and unsubscribes in Dispose, so it must be
	/// disposed after the make step. On disposal, in a non-default mode and once a file was seen,
	/// it reports that file relative to the working directory, and it ignores any errors.
	/// </summary>
	class SingleFileBuildScope : IDisposable
	{
		ProjectContext4 Services;
		SingleFileBuildMode _mode;
		readonly string remoteWorkingDir;
		/// <summary>
		/// Overwritten by each matching output line, so the last match wins; it stays null when
		/// nothing matches.
		/// </summary>
		string createdFile;
		readonly SerializableCompiledRegex _pattern;
		public SingleFileBuildScope(ProjectContext4 ops, SingleFileBuildMode mode, string remoteWorkingDir)
		{
			Services = ops;
			_mode = mode;
			Services.OutputReceived += Ops_OutputListener;
			this.remoteWorkingDir = remoteWorkingDir;
			_pattern = RegularExpressionCollection.Instance.BuildMessages.CMake.BuildingSingleFile;
		}

		public void Dispose()
		{
			Services.OutputReceived -= Ops_OutputListener;

			if (_mode != default(SingleFileBuildMode) && createdFile != null)
			{
				try
				{
					string localFile = Services.DefaultHostContext.Provider.CombinePath(remoteWorkingDir, createdFile);

					NotifyCreatedSingleFile(Services, _mode, localFile);
				}
				catch
				{
				}
			}
		}

		private void Ops_OutputListener(string line, OutputLineType type = OutputLineType.Raw)
		{
			if (line == null)
				return;
			var m = _pattern.Match(line);
			// Group 2 of the pattern holds the produced file name.
			if (m.Success)
				createdFile = m.Groups[2].Value;
		}
	}

	/// <summary>
	/// Sends sync progress to the status bar and sync warnings to the build output.
	/// </summary>
	class UploadProgressListener : IBuildLogHost
	{
		ProjectContext4 Services;
		private readonly string _nameToReport;
		readonly IFileModeManager _fileModeManager = new TargetController.FileModeResolver();
		public UploadProgressListener(ProjectContext4 ops, string nameToReport)
		{
			Services = ops;
			_nameToReport = nameToReport;
		}
		
		
		public IFileModeManager FileModeManager => _fileModeManager;

		public void LogInternalEvent(InternalEvent evt)
		{
			Logger.LogInternalEvent(evt);
		}

		public void OnProgressUpdated(ProgressInfo info)
		{
			try
			{
				// The fraction is scaled to a 0–1000 range, e.g. 0.25 shows as 250 of 1000; status
				// bar errors are ignored so they do not stop the upload.
				HostHelpers.DefaultContext.ProjectRegistry?.SetStatusText("Uploading to " + _nameToReport + "...", (int)(info.Fraction * 1000), 1000);
			}
			catch
			{
			}
		}

		public void OnWarning(SyncError qse)
		{
			Services.WriteLine(qse.ToString(), OutputLineType.Warning);
		}
	}

	//We need to export the compiler argument database if the build was running on a remote machines (e.g. a WSL distro on Windows)
	void CopyRemoteCompilerArgumentDatabase()
    {
        // The remote path is ExecutablePath/BinaryDirectory/compile_commands.json, always joined
        // with forward slashes.
        string ninjaBinary = string.Format("{0}/{1}/{2}", Services.ExecutablePath, _settings.BinaryDirectory, "compile_commands.json");
        string visualgdbCopy = _engine.GetCompileCommandsPath(Services);
        if (DebugOutputFlags.IsVerbose)
            Services.WriteLine("Fetching " + ninjaBinary + " to " + visualgdbCopy + "...", OutputLineType.Raw);

        using var fetchDb = new TargetController(new LocalTarget());
        // RunOrDefault gives null when the remote file cannot be read; the up-to-date check is
        // then skipped and a download is always tried.
        var timestamps = FileSystemExtensions.RunOrDefault<FileSnapshot>(Services.DefaultHostContext.Provider.StatFile(ninjaBinary));
        if (timestamps != null)
        {
            var visualgdbCopyTimestamps = FileSystemExtensions.RunOrDefault<FileSnapshot>(fetchDb.Provider.StatFile(visualgdbCopy));
            // Matching modification times mean the local copy came from this same remote file, so
            // no download is needed.
            if (visualgdbCopyTimestamps?.ModifiedTime == timestamps.ModifiedTime)
            {
                if (DebugOutputFlags.IsVerbose)
                    Services.WriteLine("\t" + visualgdbCopy + " is already up-to-date. Skipping...", OutputLineType.Raw);
                return;
            }
        }

        if (!Services.DefaultHostContext.TryDownload(ninjaBinary, visualgdbCopy, out var error, null))
        {
            // A failed download only warns; the build has already succeeded.
            Services.WriteLine("Failed to fetch compiler argument database file (" + ninjaBinary + "). IntelliSense setup won't be precise.", OutputLineType.Warning);
            return;
        }
        // The local copy takes the remote modification time, so the next build can compare
        // timestamps and skip an unchanged database. This step runs only after a successful
        // download, and only when the remote snapshot could be read.
        if (timestamps != null)
            FileSystemExtensions.TryRun(fetchDb.Provider.SetFileTime(visualgdbCopy, timestamps.ModifiedTime));
    }
}
