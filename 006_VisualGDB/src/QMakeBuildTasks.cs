/*
 * Runs a qmake-based build as two commands and, when enabled, copies generated files from the
 * remote build directory back to the development host. Build runs qmake and then make in
 * $(BuildDir), stopping at the first command that fails. The optional download step finds the
 * output directory by reading the flags file next to the makefile. Clean reads the same flags file
 * to find the directory it deletes. Both methods use the settings object passed to the
 * constructor.
 */
using System;
using System.IO;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

internal class QMakeBuildTasks : BuildInstanceBase, BuildRunner, IDisposable
{
    VisualGDB.Backend.Subsystems.Build.QMake.QMakeBuildSubsystemSettings settings;
    QMakeBuildSubsystem2 utils;

    public QMakeBuildTasks(ProjectContext4 project, VisualGDB.Backend.Subsystems.Build.QMake.QMakeBuildSubsystemSettings settings, QMakeBuildSubsystem2 utils)
        : base(project)
    {
        this.settings = settings;
        this.utils = utils;
    }

    public bool Build(bool catchBuildWarnings, System.Threading.EventWaitHandle stopEvent)
    {
        // The extra arguments are appended to the object Clone returns, not to
        // settings.QMakeCommand itself.
        CommandLineAction qmakeCmd = settings.QMakeCommand?.Clone();
        if (settings.QMakeAdditionalArguments != null)
            qmakeCmd.AppendArguments(settings.QMakeAdditionalArguments);

        // Returning false here means make never runs after a failed qmake step.
        if (!Services.ExecuteCommand(qmakeCmd, BuildCommandKind.Build, CommandFlags.None, true))
            return false;

        CommandLineAction buildCmd = settings.MakeCommandTemplate.Clone();
        buildCmd.WorkingDirectory = "$(BuildDir)";

        if (!Services.ExecuteCommand(buildCmd, BuildCommandKind.Build, CommandFlags.None, true))
            return false;

        // A failure anywhere in this block is caught below and reported only as a warning, so
        // Build still returns true once make has succeeded.
        if (Services.HasValidPrimaryHost && settings.DownloadGeneratedHeaders)
            try
            {
                string MakeFile = QMakeBuildContext.GetMakefilePath(Services.ProjectDirectory, settings.MakeFilePathRelativeToSourceDir, Services.CommandTransformer);
                if (!File.Exists(MakeFile))
                    throw new Exception("Missing makefile: " + MakeFile);

                string flagsFile = QMakeBuildContext.GetFlagsFilePath(Path.GetDirectoryName(MakeFile), settings.MakeConfigurationName);
                if (!File.Exists(flagsFile))
                    throw new Exception("Missing make flags file: " + flagsFile);

                // Returns the output directory definition named in the error below, or null when
                // the flags file has none.
                string buildDir = QMakeBuildSubsystem2.ReadFlagsDefinition(flagsFile);
                if (buildDir == null)
                    throw new Exception(string.Format("Missing {0} definition in {1}", BuildEnvironmentNames.DestDirVariable, flagsFile));

                buildDir = buildDir.Trim();
                // For example, a value of "release\gen " becomes "release\gen" after trimming and
                // then "$(BuildDir)/release/gen" before the variables are expanded.
                string buildDirOnGDBServer = Services.CommandTransformer.ExpandVariables("$(BuildDir)/" + buildDir.Replace('\\', '/'));
                // A null result means no mapping covers the server path, so there is nowhere local
                // to download to.
                string buildDirOnDevelopmentHost = Services.DirectoryMapping.GDBSourcePathToLocalSourcePath(buildDirOnGDBServer, Services.CommandTransformer, true, true);
                if (buildDirOnDevelopmentHost == null)
                    throw new Exception("Failed to find a local directory " + buildDirOnGDBServer);

                Services.WriteLine("Downloading generated headers from " + buildDirOnGDBServer + "...", OutputLineType.Raw);
                Directory.CreateDirectory(buildDirOnDevelopmentHost);
                // The plan downloads from the server directory into the local one and passes the
                // mask built from *.c, *.cpp and *.h as Excludes.
                DeploymentPlan copy = new DeploymentPlan { Source = SyncDirection.Download, Destination = buildDirOnGDBServer, Target = buildDirOnDevelopmentHost, Excludes = PathMask.FromRules(new string[] { "*.c", "*.cpp", "*.h" }, false) };

                ItemLocation2 transferResult = Services.DefaultHostContext.SyncWithReport(new DeploymentPlan[] { copy }, Services.GetOutputWriter(), null, ITransferOptionsSource.TransferAction.None, null);
                // Each step is null-conditional, so nothing is reloaded when there is no registry
                // or no project for this settings file.
                HostHelpers.AppServices.ProjectRegistry?.FindProjectBySettingsFile(Services.ProjectSettings2.SavedFileName)?.Reload();
                object xp = Services.ProjectConfiguration.Project;
                // Runs only for unmounted projects whose main source transfer uses a local cache
                // and when a sync cache exists. It passes the downloaded directory to a sink for
                // that transfer's local and remote pair.
                if (xp is LinuxProjectSubsystemSettings c && c.MountInfo == null && c.MainSourceTransferCommand != null &&
                    c.MainSourceTransferCommand.UsesLocalCache && Services.SyncCache != null)
                {
                    SourceTransferAction src = Services.CommandTransformer.CreateTransferAction(c.MainSourceTransferCommand);
                    using (IFileSink sink = Services.SyncCache.CreateSink(src.LocalDirectory, src.RemoteDirectory, ITransferOptionsSource.TransferAction.None))
                    {
                        FileAttributeSetter.UpdateFrom(sink, InstallPath.FromPath(buildDirOnDevelopmentHost), false);
                    }
                }
            }
            catch (Exception ex)
            {
                Services.WriteLine("Failed to download generated header files: " + ex.Message, OutputLineType.Warning);
            }

        return true;
    }

    public bool Clean(System.Threading.EventWaitHandle stopEvent)
    {
        CommandLineAction cmd;
        // With a valid primary host, rm -rf removes the directory; otherwise cmd's rmdir does.
        if (Services.HasValidPrimaryHost)
            cmd = new CommandLineAction {Command = "rm", Arguments = "-rf", WorkingDirectory = "$(BuildDir)"};
        else
            cmd = new CommandLineAction { Command = "cmd", Arguments = "/c rmdir /s /q", WorkingDirectory = "$(BuildDir)" };

        string MakeFile = QMakeBuildContext.GetMakefilePath(Services.ProjectDirectory, settings.MakeFilePathRelativeToSourceDir, Services.CommandTransformer);
        string flagsFile = QMakeBuildContext.GetFlagsFilePath(Path.GetDirectoryName(MakeFile), settings.MakeConfigurationName);
        string buildDir = QMakeBuildSubsystem2.ReadFlagsDefinition(flagsFile);

        // When the output directory definition is missing or empty, nothing is deleted and Clean
        // reports failure.
        if (string.IsNullOrEmpty(buildDir))
            return false;

        // Names containing a double quote, backtick or dollar sign are refused, because any of
        // them could close the quotes added below or trigger shell substitution.
        if (buildDir.IndexOfAny(new[] { '"', '`', '$' }) >= 0)
            return false;

        // For example, a definition of release produces rm -rf "release", run inside $(BuildDir).
        cmd.AppendArguments("\"" + buildDir + "\"");
        return Services.ExecuteCommand(cmd, BuildCommandKind.Build, CommandFlags.None, true);
    }

    public void Dispose()
    {}

    public bool ShouldUpdateSources
    {
        get
        {
            return settings.UpdateSourcesInQmakeFile;
        }
    }

    public IMakeFileUpdater CreateMakeFileUpdater(string makeFilePath)
    {
        // The updater receives the configured folder for generated files along with the makefile
        // path.
        return new QtProjectMakeFile.QtMakeFileUpdater(makeFilePath, settings.GeneratedFilesFolder);
    }
}
