/*
 * Gives a configured project a way to reload itself on an idle UI timer, plus two helpers used
 * around builds. StartAutoReload creates a DispatcherTimer on the calling thread's dispatcher. Its
 * tick waits for the build state to be Idle, then runs the OnAutoReload hook and Reconfigure,
 * logging any failure. DependencyDatabaseManager writes a quick up-to-date checklist into the
 * build directory and later checks it against file timestamps and folder contents. FileSnapshot
 * captures a file's bytes and write time so the timestamp can be put back if a rewrite left the
 * contents unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using System.IO;
using BSPEngine;
using FenteRel;
using System.Windows.Threading;

internal abstract class AutoReloadProjectBase : ConfiguredProject
{
    DispatcherTimer autoRefreshTimer;

    public AutoReloadProjectBase(Images context, VisualGDBProjectSettings2 settings) : base(context, settings) { }

    public void StartAutoReload()
    {
        StopAutoReload();
        if (autoRefreshTimer != null) autoRefreshTimer.IsEnabled = false;

        // This DispatcherTimer constructor starts the timer at once, ticking every 500 ms at
        // ApplicationIdle priority on the current thread's dispatcher. A tick that finds the build
        // idle disables it, so each StartAutoReload call leads to at most one reload.
        autoRefreshTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.ApplicationIdle, AutoReloadTimer_Tick,
            Dispatcher.CurrentDispatcher);
    }
    /// <summary>Stops a pending automatic reload (the timer is disabled and dropped).</summary>
    public void StopAutoReload()
    {
        var timer = autoRefreshTimer;
        autoRefreshTimer = null;
        if (timer != null)
            timer.IsEnabled = false;
    }

    /// <summary>
    /// Runs before Reconfigure on each auto-reload. If it throws, Reconfigure is skipped and the
    /// exception is logged.
    /// </summary>
    protected virtual void OnAutoReload()
    {
    }
    private void AutoReloadTimer_Tick(object sender, EventArgs e)
    {
        // While a build is running, the timer stays enabled, so the reload is retried on the next
        // tick 500 ms later.
        if (Status.State != BuildState.Idle) return;

        // The timer is disabled before reloading, so a slow or failing reload is not repeated on
        // later ticks.
        if (autoRefreshTimer != null) autoRefreshTimer.IsEnabled = false;

        try
        {
            OnAutoReload();
            Reconfigure(false, null);
        }
        catch (Exception ex)
        {
            Logger.Logger4.LogException(ex, "failed to auto-reload the project");
        }
    }

    /// <summary>
    /// Performs a safe search of files without generating an exception if the directory is missing
    /// </summary>
    public static string[] SafeGetFiles(string folder, string searchPattern, System.IO.SearchOption options)
    {
        try
        {
            // A null or missing folder gives an empty array, and so do exceptions thrown during
            // enumeration.
            if (folder != null && Directory.Exists(folder)) return Directory.GetFiles(folder, searchPattern, options);
        }
        catch
        {
        }

        return new string[0];
    }

    public static readonly VisualGDB.Backend.NewToolchainEngine.BuildTarget DefaultToolchain = new VisualGDB.Backend.NewToolchainEngine.BuildTarget(ToolchainType.Embedded, "arm-none-eabi", null);

    public class DependencyDatabaseManager
    {
        private const string ChecklistFileName = "UpToDateChecklist.db";
        protected readonly ProjectContext4 Environment;

        public DependencyDatabaseManager(ProjectContext4 environment)
        {
            Environment = environment;
        }

        /// <summary>
        /// Stores data for quick up-to-date check in a data file
        /// </summary>
        /// <param name="classifier">Determines which files are buildable sources</param>
        /// <param name="rootFolder">Root project folder which contains linker scripts, additional include folders, etc.</param>
        /// <param name="sourceFiles">Additional source files to include</param>
        public void BuildDatabase(ConfiguredProject.IFileClassifier classifier, string rootFolder, params string[] sourceFiles)
        {
            try
            {
                ProjectContext4 environment = Environment;
                FileDependencyDatabase fddb = new FileDependencyDatabase(FastDependencyDatabase.DependencyRecordSource.Linker);

                // The saved project settings file is recorded so that editing the settings also
                // makes the checklist outdated.
                fddb.AddFileRecord(environment.ProjectSettings2.SavedFileName, false, null);

                HashSet<string> buildlessDirectories, buildlessSourceFolders;
                DependencyFileLoader.LoadDependencyFiles(fddb, rootFolder, environment, out buildlessDirectories, out buildlessSourceFolders, false);

                // Each file in the buildless directories is added unless buildlessSourceFolders
                // contains its path or the classifier skips it.
                foreach (var s in buildlessDirectories)
                    foreach (var f in Directory.GetFiles(s))
                        if (!buildlessSourceFolders.Contains(f) && classifier.Classify(f) != FileKind.Skipped)
                            fddb.AddFileRecord(f, false, null);

                foreach (var s in sourceFiles) fddb.AddFileRecord(s, false, null);

                // Written to BuildDirectory\UpToDateChecklist.db, the same path that IsUpToDate
                // and DeleteChecklist use.
                fddb.Save(Path.Combine(environment.BuildDirectory, ChecklistFileName), false, true);
            }
            catch (Exception ex)
            {
                Logger.Logger4.LogException(ex, "Failed to build a quick dependency database from " + rootFolder);
                // Removing the old checklist keeps a stale database from letting IsUpToDate report
                // true after a failed rebuild.
                DeleteChecklist();
            }
        }
        /// <summary>
        /// Checks whether the quick up-to-date check database is still valid
        /// </summary>
        public bool IsUpToDate()
        {
            string folder = Environment.BuildDirectory, dbPath = Path.Combine(folder, ChecklistFileName);
            if (!File.Exists(dbPath)) return false;

            FastDependencyDatabase fddb = new FastDependencyDatabase(dbPath);
            if (!fddb.IsValid) return false;

            HashSet<string> folders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase),
                allFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

            int totalRecords = 0;
            foreach (var kv in fddb.AllData)
            {
                // Any difference in write time, earlier or later, makes the project outdated.
                if (File.GetLastWriteTime(kv.Key) != kv.Value) { Logger.Logger4.LogMessage("External project is outdated due to " + kv.Key); return false; }

                folders.Add(Path.GetDirectoryName(kv.Key));
                allFiles.Add(kv.Key);
                totalRecords++;
            }

            // A checklist with fewer than 500 records is treated as incomplete. For example, 499
            // records returns false even when every timestamp matches.
            if (totalRecords < 500) //Something is certainly wrong here
            {
                Logger.Logger4.LogMessage("External project has too little dependency records: " + totalRecords);
                return false;
            }

            // Each folder that holds a recorded file is rescanned. A source file there that is not
            // in the checklist, compared case-insensitively, means the project is outdated, as
            // does a folder that no longer exists.
            foreach (var s in folders)
            {
                if (!Directory.Exists(s)) return false;
                foreach (string file in Directory.GetFiles(s))
                    if (ProjectBase.IsSourceFile(file) && !allFiles.Contains(file)) { Logger.Logger4.LogMessage("External project is outdated due to a new source file:" + file); return false; }
            }

            return true;
        }
        public void DeleteChecklist()
        {
            try { string path = Path.Combine(Environment.BuildDirectory, ChecklistFileName); if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }

    public struct FileSnapshot
    {
        public readonly string Path;
        public readonly byte[] Contents;
        public readonly DateTime LastWriteTime;
        /// <summary>
        /// A missing or unreadable file leaves Contents null and LastWriteTime at
        /// DateTime.MinValue.
        /// </summary>
        public FileSnapshot(string file)
        {
            Path = file;
            try
            {
                if (System.IO.File.Exists(file))
                {
                    Contents = System.IO.File.ReadAllBytes(file);
                    LastWriteTime = System.IO.File.GetLastWriteTime(file);
                }
                else { Contents = null; LastWriteTime = DateTime.MinValue; }
            }
            catch { Contents = null; LastWriteTime = DateTime.MinValue; }
        }
        public override string ToString()
        {
            return Path;
        }
        /// <summary>
        /// Puts back the captured write time only if the file's current bytes equal the snapshot,
        /// so timestamp-based checks see no change. It does nothing if the snapshot had no
        /// contents, and it ignores errors.
        /// </summary>
        public void RestoreTimestampIfUnchanged()
        {
            try
            {
                if (Contents != null && System.IO.File.Exists(Path) && CollectionUtilities.BytesEqual(Contents, System.IO.File.ReadAllBytes(Path)))
                    System.IO.File.SetLastWriteTime(Path, LastWriteTime);
            }
            catch { }
        }
    }
}
