using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDB;
using BSPEngine.Eclipse;
using BSPEngine;
using System.Reflection;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;
using VisualGDB.Backend;
using System.Xml.Serialization;
using VisualGDB.Common_GUI;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Provides the basic info for executing the build or debug jobs.
/// </summary>
class ProjectInfo2 : IDisposable
{
    #region Settings
    /// <summary>
    /// Cached project info.
    /// </summary>
    public readonly VisualGDBProjectSettings2 ProjectSettings2;

    /// <summary>
    /// Shared project settings, if the project has a reference to them.
    /// </summary>
    public VisualGDBCommonSettings CommonSettings;

    /// <summary>
    /// Platform-dependent debug settings.
    /// </summary>
    public readonly ResolvedProjectSettings ProjectConfiguration;

    /// <summary>
    /// Platform-agnostic project info.
    /// </summary>
    public IDELevelProjectInfoForBuilding BuildInfo { get => mIDEProjectInfo; private set => mIDEProjectInfo = value; }
    #endregion

    #region Getting verified paths
    /// <summary>
    /// Platform and configuration-specific build directory.
    /// </summary>
    public readonly string BuildDirectory;

    /// <summary>
    /// The folder of the solution the project is built in; the project's own folder when no
    /// solution file is known.
    /// </summary>
    public string SolutionDirectory
    {
        get
        {
            string solution = BuildInfo?.SolutionFile;
            if (!string.IsNullOrEmpty(solution))
                return Path.GetDirectoryName(solution);
            return ProjectSettings2?.SavedFileName == null ? null : Path.GetDirectoryName(ProjectSettings2.SavedFileName);
        }
    }

    /// <summary>
    /// Cache of the synchronized files, located inside the build directory.
    /// </summary>
    public readonly ITransferOptionsSource SyncCache;
    #endregion

    public const string SettingsFileExtension = ".visualgdb";
    public const string BuildCacheFolder = ".visualgdb\\VisualGDBCache";

    /// <summary>
    /// Creates the connections to the remote hosts.
    /// </summary>
    public readonly ConnectionFactory connectionFactory;

    #region Operations
    /// <summary>
    /// Writes a message to the build output.
    /// </summary>
    /// <param name="message">Message to log</param>
    /// <param name="format">Message format</param>
    public void WriteLine(string message, OutputLineType format = OutputLineType.Raw)
    {
        WriteOutput(message, format, null);
    }
    public event OutputLineHandler2 OutputReceived;
    /// <summary>
    /// Writes a message to the build output.
    /// </summary>
    /// <param name="message">Message to log</param>
    /// <param name="format">Message format</param>
    /// <param name="descriptorAction">Descriptor action</param>
    public void WriteOutput(string message, OutputLineType format, CommandLineAction descriptorAction = null)
    {
        // Null messages reach neither subscribers nor output. Subscribers always get the line. The
        // sink, when present, replaces the logger.
        if (message == null)
            return;
        OutputReceived?.Invoke(message, format);
        if (raw != null)
            raw.WriteLine(message, format);
        else
            Logger.Instance.LogMessage(message);
    }

    public virtual void Dispose()
    {
        foreach (var target in mCachedExecutionEnvironments.Values)
            target.Dispose();
        IsDisposed = true;
    }

    public void ValidateRemoteHosts()
    {
        // ToArray takes a snapshot so that failing hosts can be removed inside the loop. Validate
        // returning false and any exception are both treated as unusable: the entry is dropped and
        // its controller disposed, so the next GetRemoteHost opens a new one. Backends that are
        // not IHostConnectionInfo are kept.
        KeyValuePair<RemoteHostSettings, TargetController>[] snapshot;
        lock (mCachedExecutionEnvironments)
            snapshot = mCachedExecutionEnvironments.ToArray();
        foreach (var entry in snapshot)
        {
            try
            {
                if ((entry.Value.Backend as IHostConnectionInfo)?.Validate() == false)
                    throw new Exception(string.Format("{0} target is not usable", entry.Key));
            }
            catch
            {
                lock (mCachedExecutionEnvironments)
                    mCachedExecutionEnvironments.Remove(entry.Key);
                entry.Value.Dispose();
            }
        }
    }

    public override string ToString()
    {
        if (IsDisposed)
            return base.ToString() + " [DISPOSED]";
        return base.ToString();
    }

    public string ProjectFolder
    {
        get
        {
            // Null when the settings have not been saved to a file.
            if (ProjectSettings2 == null || string.IsNullOrEmpty(ProjectSettings2.SavedFileName))
                return null;
            return System.IO.Path.GetDirectoryName(ProjectSettings2.SavedFileName);
        }
    }
    #endregion
    #region Helper functions
    /// <summary>
    /// Locates the agent executable next to this assembly.
    /// </summary>
    /// <param name="throwIfMissing">Show a warning if the executable is missing.</param>
    /// <returns>Full path to vgagent.exe or null</returns>
    public static string FindAgentExecutable(bool throwIfMissing)
    {
        var fn = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "vgagent.exe");
        if(!File.Exists(fn))
        {
            // The flag only controls whether a warning is shown. Null is returned either way.
            if(throwIfMissing)
                MessageDialogs.ShowWarning("Cannot find vgagent.exe. VisualKernel won't be able to send CTRL-C events to the GDBSERVER application.");
            return null;
        }
        return fn;
    }

    Dictionary<RemoteHostSettings, TargetController> mCachedExecutionEnvironments = new Dictionary<RemoteHostSettings, TargetController>();

    /// <summary>
    /// Gets or creates the target controller for the specified host.
    /// </summary>
    /// <param name="host"></param>
    /// <returns></returns>
    public TargetController GetRemoteHost(RemoteHostSettings host, bool forceCreation = false)
    {
        // Invalid settings return null. With forceCreation they return a new local-target
        // controller that is not cached, so every such call creates another one and this class
        // never disposes it.
        if (!RemoteHostSettings.IsValid(host))
        {
            if (forceCreation)
                return new TargetController(new LocalTarget());
            else
                return null;
        }
        // Lookup and creation share the lock, so concurrent callers for the same host get one
        // controller.
        lock (mCachedExecutionEnvironments)
        {
            if (!mCachedExecutionEnvironments.TryGetValue(host, out var result))
            {
                // Without connection reuse the target is opened with AccessFlags8.Read instead of
                // None.
                mCachedExecutionEnvironments[host] = connectionFactory.OpenTarget(host, reuseConnections ? AccessFlags8.None : AccessFlags8.Read, null);
                return mCachedExecutionEnvironments[host];
            }
            return result;
        }
    }
    #endregion
    protected readonly bool reuseConnections;
    IDELevelProjectInfoForBuilding mIDEProjectInfo;
    /// <summary>
    /// Build output sink, if any.
    /// </summary>
    IBuildOutputSink raw;
    public IBuildOutputSink GetOutputWriter()
    {
        return raw;
    }

    /// <summary>
    /// Computes the build directory of the project and optionally creates it.
    /// </summary>
    /// <param name="settings">Project settings</param>
    public static string GetBuildDirectory(VisualGDBProjectSettings2 settings, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding importInfo, bool createIntermediateDirectory)
    {
        string suffix = importInfo?.BuildContextDirectorySuffix;
        // A null suffix adds nothing. Settings saved as C:\p\app.vgdbsettings, with no
        // BuildContextDirectory and suffix "-Debug", give
        // C:\p\.visualgdb\VisualGDBCache\app-Debug.
        string tgt = Path.Combine(Path.GetDirectoryName(settings.SavedFileName), (settings.BuildContextDirectory ?? BuildCacheFolder) + "\\" + Path.GetFileNameWithoutExtension(settings.SavedFileName) + suffix);
        if(createIntermediateDirectory && !Directory.Exists(tgt))
            Directory.CreateDirectory(tgt);
        return tgt;
    }

    public ProjectInfo2(VisualGDBProjectSettings2 sett, ConnectionFactory fac,
        IBuildOutputSink rawWindow, IDELevelProjectInfoForBuilding importInfo, bool reuse, AlternateDebuggerSetup alternateDebugger)
    {
        BuildInfo = importInfo;
        ProjectSettings2 = sett;
        connectionFactory = fac;
        reuseConnections = reuse;
        ProjectConfiguration = ResolvedProjectSettings.Create(sett, importInfo != null ? importInfo.ConfigurationNameOverride : null, importInfo != null ? importInfo.ExplicitPlatformName : null, alternateDebugger);
        // Throws before any build directory is created or common settings are loaded.
        if(!ProjectConfiguration.HasAllSettings)
            throw new Exception("VisualKernel settings file is incomplete");
        // Settings never saved to a file have no folder, so BuildDirectory and SyncCache stay
        // null.
        if (sett.SavedFileName != null)
        {
            BuildDirectory = GetBuildDirectory(sett, importInfo, true);

            SyncCache = new ITransferOptionsSource(System.IO.Path.Combine(BuildDirectory, "DravidorSyncCache"));
        }
        // Inline common settings take priority over the referenced file, whose path is relative to
        // the settings file's folder. With neither, CommonSettings stays null.
        if (sett.CommonSettings != null)
            CommonSettings = sett.CommonSettings;
        else if(!string.IsNullOrEmpty(sett.CommonSettingsFile) && !string.IsNullOrEmpty(sett.SavedFileName))
            CommonSettings = BSPEngine.XmlTools.LoadObject<VisualGDBCommonSettings>(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(sett.SavedFileName), sett.CommonSettingsFile));
        raw = rawWindow;
    }

    public void UpdateIDEProjectInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding ideProjectInfoForBuilding)
    {
        // A null argument keeps the current info.
        if (ideProjectInfoForBuilding != null)
            this.BuildInfo = ideProjectInfoForBuilding;
    }

    /// <summary>
    /// Writes a raw message to the build output.
    /// </summary>
    protected void WriteRaw(string message)
    {
        WriteLine(message, OutputLineType.Raw);
    }

    public bool IsDisposed { get; private set; }
}
