/*
 * Runs an external configuration step for a project and turns its results into the project tree,
 * the status display and IntelliSense data. Reconfigure cancels any running ConfigurationProcess
 * and, through ConfigureContext, reaches StartConfiguration. StartConfiguration opens a build log,
 * creates the active context and build directory, and starts the process that the subclass builds
 * in StartConfigureProcess. ProcessCompletionContext moves that process's events onto the UI
 * thread, drops those from a process that is no longer current, and passes the rest to
 * UpdateState, which rebuilds or reloads the root node, sets Status and hands a CodeModelBuilder
 * to IntelliSense. The configurationProcess field marks the current run and is checked by
 * IsConfiguring, UpdateStatus and ProcessCompletion.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using Microsoft.Win32;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using GalleRio;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded;

internal abstract partial class ConfiguredProject : ProjectBase, IVirtualProjectBuild, IAsyncLifecycle, IDisposable, IDeviceSession, IBuildSession, ITargetAdapter<BuildTargetNode>, IActionHandler
{
	public readonly Images ProjectServices;

	/// <summary>
	/// Set from base.ProjectLocation in the constructor and returned by the ProjectLocation
	/// override.
	/// </summary>
	private readonly FilePath paths;

	/// <summary>
	/// Changed by SetActiveConfiguration; used as the configuration for builds, configure runs and
	/// the fallback in debug and property-editing info.
	/// </summary>
	private IFileSource activeConfiguration;

	private Type outputType;

	/// <summary>
	/// Exception passed to the latest UpdateState call; null after a call without an error.
	/// </summary>
	private Exception lastError;

	private readonly IScopedLog log;

	/// <summary>
	/// Last non-null set of target groups; UpdateState keeps it when called with null data, so
	/// ReloadTree and ForceReload rebuild from it.
	/// </summary>
	protected TargetGroup[] sourceItems;

	/// <summary>
	/// Reentrancy guard: a RefreshProject call made while the FileLoader filter is running returns
	/// at once.
	/// </summary>
	private bool isRefreshing;

	/// <summary>
	/// Log sink of the current configure run; replaced in StartConfiguration and disposed by
	/// ProcessCompletion after the final event.
	/// </summary>
	private ICommandOutput commandOutput;

	/// <summary>
	/// Current configure run, or null when idle; events whose sender is not this object are not
	/// applied.
	/// </summary>
	private ConfigurationProcess configurationProcess;

	/// <summary>
	/// Backing delegate for ConfigurationChanged, invoked after a run's final event.
	/// </summary>
	private EventHandler configurationChanged;

	private FolderNodeBase handler;

	/// <summary>
	/// Created on first request while configuring and reused afterwards.
	/// </summary>
	private HeaderDiscoveryTip headerDiscoveryTip;

	public abstract AdvancedProjectModeSettingsBase ProjectModeSettings { get; }

	public override FilePath ProjectLocation => paths;

	public override IFileSource SelectedConfiguration => activeConfiguration;

	public virtual IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] missing, bool inBuild)
	{
		// The arguments are ignored; a tip is returned only while a configuration run is active.
		if (IsConfiguring)
		{
			return headerDiscoveryTip ?? (headerDiscoveryTip = new HeaderDiscoveryTip(this));
		}
		return null;
	}

	public ConfiguredProject(Images services, VisualGDBProjectSettings2 settings)
		: base(settings)
	{
		ProjectServices = services;
		paths = base.ProjectLocation;
		// The log may be null when no ProjectRegistry is available, so every use of it below is
		// null-conditional.
		log = HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, true);
		// Shows a loading status until the first UpdateState call replaces it.
		Status = new StatusUpdate("Loading Project...");
	}

	public override ProjectContext3 CreateProjectInfo()
	{
		return new ProjectContext3(ProjectSettings2, null, GetProjectInfoForPropertyEditing(), false, null, DeploymentStage.c, null);
	}

	protected abstract bool IsRelevantChange(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file);

	protected abstract ConfigurationProcess StartConfigureProcess(IFileSource configuration, ICommandOutput output, ConfigureOptions options);

	public virtual bool? CanHandleItem(RegisterId id, BuildTargetNode file, string operation)
	{
		return false;
	}

	public override string[] GetExtraArguments(string sourceFile)
	{
		return null;
	}

	public override SccInformation SourceControlInfo
	{
		get
		{
			// Null when the project settings are not ExternalEmbeddedProjectSubsystemSettings.
			return (ProjectSettings2.Project as ExternalEmbeddedProjectSubsystemSettings)?.SourceControl;
		}
		set
		{
			if (ProjectSettings2.Project is ExternalEmbeddedProjectSubsystemSettings externalEmbeddedProjectSubsystemSettings)
			{
				externalEmbeddedProjectSubsystemSettings.SourceControl = value;
			}
			// A configuration file update is requested even when the settings type could not store
			// the value.
			RequestConfigurationFileUpdate();
		}
	}

	public override void Dispose()
	{
		// The running configure process is disposed before the base cleanup.
		configurationProcess?.Dispose();
		base.Dispose();
	}

	public Guid ProjectGuid => ProjectModeSettings.ProjectGUID;

	/// <summary>
	/// A new two-element array is built on each access.
	/// </summary>
	public Type[] SupportedItemTypes => new Type[2]
	{
		typeof(RegisterId),
		typeof(CommandId)
	};

	public ImageList ProjectIcons => ProjectServices.IconList;

	public override void SetActiveConfiguration(IFileSource configuration)
	{
		// Reference comparison: setting the same configuration again does not start a new
		// configure run.
		if (activeConfiguration == configuration)
		{
			return;
		}
		activeConfiguration = configuration;
		Reconfigure();
	}

	public virtual Type OutputType
	{
		get
		{
			return outputType;
		}
		protected set
		{
			outputType = value;
		}
	}

	public virtual bool CompleteBuild(bool killPathProcessesForMissingTools, IFileSource configuration)
	{
		return false;
	}

	public void ReloadTree()
	{
		try
		{
			// Null data reuses the cached sourceItems; no error and not in progress leads to a
			// Ready status.
			UpdateState(null, null, false);
		}
		catch (Exception e)
		{
			MessageDialogs.HandleException(e);
		}
	}

	public virtual ConfigureResult GetConfigureResult()
	{
		return ConfigureResult.a;
	}

	protected virtual void PostProcessSource(CflagsParser.CflagsParseResult result)
	{
	}

	public void RefreshProject(bool deleteStats)
	{
		if (isRefreshing)
		{
			return;
		}
		try
		{
			isRefreshing = true;
			// Each node is tested with IsRelevantChange on its FileNode item; nodes that are not
			// FileNode pass null.
			FileLoader?.Filter((IProjectNode2 x) => IsRelevantChange((x as FileNode)?.Item));
		}
		finally
		{
			isRefreshing = false;
		}
		// Handler must be set here or this throws; ProcessCompletion later calls CompleteRefresh
		// on it.
		Handler.BeginRefresh();
		if (deleteStats && this.ActiveContext != null)
		{
			try
			{
				// For a build directory "C:\b" this deletes "C:\b\BuildFileStats.txt"; a failed
				// delete is reported and reconfiguration still runs.
				string path = this.ActiveContext.BuildDirectory + "\\BuildFileStats.txt";
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch (Exception e)
			{
				MessageDialogs.HandleException(e);
			}
		}
		Reconfigure();
	}

	public override void RefreshIfNotReady()
	{
		// No new run is started while the status is already Loading.
		if (Status.State != BuildState.Loading)
		{
			Reconfigure();
		}
	}

	public override void OnSourceChanged()
	{
		base.OnSourceChanged();
		RefreshProject(false);
	}

	public virtual void OnNodeChanged(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, string fileName)
	{
		if (IsRelevantChange(file))
		{
			RefreshProject(false);
		}
	}

	public override void ForceReload()
	{
		try
		{
			// Unlike ReloadTree, any exception from the rebuild is swallowed without a dialog.
			HasUnsavedChanges = true;
			UpdateState(null, null, false);
		}
		catch
		{
		}
	}

	protected virtual string DefaultStatusText => "Querying code model...";

	protected virtual ITopSourceBarModel CreateSourceBarModel(TargetGroup[] data)
	{
		return null;
	}

	/// <summary>
	/// Posted to the UI thread; the message is applied only if this process is still the current
	/// one and the state is still Loading, so late messages from a cancelled or finished run are
	/// dropped.
	/// </summary>
	internal void UpdateStatus(ConfigurationProcess process, BasicStatusMessage msg)
	{
		HostHelpers.TryBeginInvoke(delegate
		{
			StatusUpdate status = Status;
			if (configurationProcess == process && status.State == BuildState.Loading)
			{
				status.Message = msg;
				Status = status;
			}
		}, false);
	}

	protected virtual void OnBuildError(Exception e)
	{
	}

	/// <summary>
	/// Central state update: attaches file data to the groups, sets Status, rebuilds the tree and
	/// refreshes IntelliSense, or falls back to a placeholder root when there is nothing to show.
	/// </summary>
	private void UpdateState(TargetGroup[] data, Exception e, bool inProgress)
	{
		sourceItems = data ?? sourceItems;
		lastError = e;
		TargetGroup[] array;
		try
		{
			// A failure while attaching file data counts as no data and leads to the placeholder
			// root below.
			array = Handler.AttachFileData(sourceItems);
		}
		catch
		{
			array = null;
		}
		if (e != null)
		{
			log?.Write(e.ToString());
		}
		// Runs even when array is null, so the source bar model is rebuilt from whatever
		// CreateSourceBarModel returns for null.
		TopSourceBarModel = CreateSourceBarModel(array);
		if (e != null)
		{
			Status = StatusUpdate.FromState(BuildState.Failed);
		}
		else
		{
			// In progress gives Loading with DefaultStatusText and a progress of -1.0; otherwise
			// Ready.
			Status = (inProgress ? new StatusUpdate(BuildState.Loading, new BasicStatusMessage(DefaultStatusText, -1.0)) : new StatusUpdate(BuildState.Ready, true));
		}
		if (array != null)
		{
			try
			{
				BuildTargetNode target = BuildProjectConfig(array);
				// The existing root is reloaded in place when LoadFromItem succeeds; otherwise a
				// new model node replaces it.
				if (!((RootNode as ProjectItemNode2)?.LoadFromItem(target) ?? false))
				{
					RootNode = CreateModelNode(target);
				}
				ProjectItemNode2 node = RootNode as ProjectItemNode2;
				bool flag = e != null;
				// HasError is written only when it differs from whether an error was passed in.
				if (node.HasError != flag)
				{
					node.HasError = flag;
				}
				if (flag)
				{
					log?.Flush();
				}
				// Returning here keeps the real tree; only the no-data and exception paths reach
				// the placeholder below.
				IntelliSense.Update(new CodeModelBuilder(this, array), inProgress);
				return;
			}
			catch (Exception e3)
			{
				if (e == null)
				{
					e = e3;
				}
			}
		}
		// Without usable groups the root becomes a ProjectTreeRoot that shows the current
		// Status.State.
		if (!(RootNode is ProjectTreeRoot))
		{
			RootNode = new ProjectTreeRoot(this);
		}
		(RootNode as ProjectTreeRoot)?.SetMode(Status.State);
	}

	protected virtual ProjectItemNode2 CreateModelNode(BuildTargetNode target)
	{
		return new ProjectItemNode2(this, target, true, false);
	}

	public void Begin()
	{
		if (configurationProcess != null)
		{
			// The handler is unhooked before disposing, so the dropped process's events no longer
			// reach this project.
			configurationProcess.r -= OnConfigurationProcessEvent;
		}
		configurationProcess?.Dispose();
		configurationProcess = null;
		// Passing an OperationCanceledException sets a Failed status and marks the tree with an
		// error.
		UpdateState(null, new OperationCanceledException(), false);
	}

	void IActionHandler.Finish()
	{
		Reconfigure(true);
	}

	public void Reconfigure(bool killPathProcesses = false, ConfigureOptions options = null)
	{
		ConfigureContext context = new ConfigureContext();
		context.project = this;
		context.options = options;
		context.flags = AccessFlags2.None;
		// With killPathProcesses the log is flushed and the flags stay None; otherwise the Write
		// flag is requested for the build log.
		if (killPathProcesses)
		{
			log?.Flush();
		}
		else
		{
			context.flags |= AccessFlags2.Write;
		}
		try
		{
			// Disposal errors of the old context are ignored so that a new run can still be set
			// up.
			this.ActiveContext?.Dispose();
		}
		catch
		{
		}
		this.ActiveContext = null;
		// The exchange takes the running process and clears the field in one step, so only one
		// caller gets to cancel it.
		ConfigurationProcess previous = Interlocked.Exchange(ref configurationProcess, null);
		if (previous != null)
		{
			log?.Write("Cancelling previous configuration process...");
			previous.r -= OnConfigurationProcessEvent;
			// The new run is not started here; it is left to RunOnUiThread, which is handed to
			// Cancel and posts StartConfiguration to the UI thread.
			previous.Cancel(context.RunOnUiThread);
		}
		else
		{
			// With nothing running, the new run starts at once on the calling thread.
			context.ConfigureInternal();
		}
	}

	/// <summary>
	/// Order matters: the old log is disposed, a new one is resolved, the context and build
	/// directory are created, a Loading state is shown, and only then is the process started.
	/// </summary>
	private void StartConfiguration(ConfigureOptions options, AccessFlags2 flags = AccessFlags2.None)
	{
		try
		{
			commandOutput?.Dispose();
			BuildLogRequest request = new BuildLogRequest(AdvancedBuildLogSinkRequestType.Configure, ProjectSettings2, ProjectFilePath);
			request.Flags |= flags;
			commandOutput = HostHelpers.AppServices.ProjectRegistry.Resolve(request);
			ActiveContext = new ProjectContext4(ProjectSettings2, HostHelpers.AppServices.HostConnectionFactory, commandOutput?.Context, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, GetBuildInfo(activeConfiguration, null), null);
			AttachBuildLog(ActiveContext, commandOutput);
			Directory.CreateDirectory(ActiveContext.BuildDirectory);
			UpdateState(null, null, true);
			configurationProcess = StartConfigureProcess(activeConfiguration, commandOutput, options);
			// Subscribing before Start means events raised during start-up still reach the
			// handler.
			configurationProcess.r += OnConfigurationProcessEvent;
			configurationProcess.Start();
		}
		catch (Exception e)
		{
			// Any failure during setup becomes a Failed status through UpdateState.
			UpdateState(null, e, false);
		}
	}

	public abstract string GetTargetName(BuildTargetNode target, string path, bool flag);

	/// <summary>
	/// Add and remove use a compare-exchange loop, retrying until the delegate is swapped without a
	/// concurrent change.
	/// </summary>
	public event EventHandler ConfigurationChanged
	{
		add
		{
			EventHandler eventHandler = configurationChanged;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref configurationChanged, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
		remove
		{
			EventHandler eventHandler = configurationChanged;
			EventHandler eventHandler2;
			do
			{
				eventHandler2 = eventHandler;
				EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
				eventHandler = Interlocked.CompareExchange(ref configurationChanged, value2, eventHandler2);
			}
			while ((object)eventHandler != eventHandler2);
		}
	}

	/// <summary>
	/// May run on any thread; the event data is captured and ProcessCompletion is posted to the UI
	/// thread.
	/// </summary>
	private void OnConfigurationProcessEvent(object sender, ConfigurationProcess.ConfigureProcessEventArgs args)
	{
		ProcessCompletionContext context = new ProcessCompletionContext();
		context.sender = sender;
		context.project = this;
		context.eventArgs = args;
		HostHelpers.TryBeginInvoke(context.ProcessCompletion, false);
	}

	protected bool IsConfiguring => configurationProcess != null;

	/// <summary>
	/// Maps each request type to its tree node class in the order checked; an unrecognised request
	/// yields null.
	/// </summary>
	public virtual IProjectNode2 CreateTreeNode(BuildRequest3 request, ExpandOptions options)
	{
		if (request is BuildTargetNode target)
		{
			return new ProjectItemNode2(this, target, false, false);
		}
		if (request is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file)
		{
			return new FileNode(this, file, options);
		}
		if (request is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode filter)
		{
			return new FilterFolderNode(this, filter, options);
		}
		if (request is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode folder)
		{
			return new NormalFolderNode(this, folder, options);
		}
		if (request is PendingItem pending)
		{
			return new LoadingComponentNode(this, pending);
		}
		if (request is VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<ConfiguredProject, Images.ImageIndex, BuildTargetNode> backend)
		{
			return new FilterFolderBackend(this, backend, options);
		}
		if (request is SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.VirtualNode virtualNode)
		{
			return new ProjectItemNode4<ConfiguredProject, Images.ImageIndex, BuildTargetNode>(this, options, virtualNode, Images.ImageIndex.Folder_Normal_Open, Images.ImageIndex.Folder_Normal_Closed);
		}
		return null;
	}

	protected virtual void FillBuildInfo(IFileSource config, IDELevelProjectInfoForBuilding info)
	{
		// A null configuration leaves both names null.
		info.ConfigurationNameOverride = config?.Title;
		info.ExplicitPlatformName = config?.Description;
		try
		{
			// Errors while reading SolutionFile are ignored and leave the field unset.
			info.SolutionFile = SolutionFile;
		}
		catch
		{
		}
		string text = (RootNode as ProjectItemNode2)?.Item?.Title;
		if (text != null && ActiveContext != null)
		{
			// Set only when the root item has a title and a context exists; backslashes become
			// slashes, so "out\app.elf" becomes "out/app.elf".
			info.TargetPath = GetFilePath(text).DisplayPath.Replace('\\', '/');
		}
	}

	protected override IDELevelProjectInfoForBuilding GetBuildInfo(IFileSource conf, BuildEventArgs p)
	{
		IDELevelProjectInfoForBuilding iDELevelProjectInfoForBuilding = new IDELevelProjectInfoForBuilding();
		FillBuildInfo(conf, iDELevelProjectInfoForBuilding);
		return iDELevelProjectInfoForBuilding;
	}

	public virtual IDELevelProjectInfoForDebugging GetDebugInfo(IFileSource sconf)
	{
		IDELevelProjectInfoForDebugging iDELevelProjectInfoForDebugging = new IDELevelProjectInfoForDebugging();
		// A null argument falls back to the active configuration.
		FillBuildInfo(sconf ?? activeConfiguration, iDELevelProjectInfoForDebugging);
		return iDELevelProjectInfoForDebugging;
	}

	public sealed override IDELevelProjectInfoForDebugging GetProjectInfoForDebuggingForIDEBackend()
	{
		return GetDebugInfo(null);
	}

	public override IDELevelProjectInfoForPropertyEditing GetProjectInfoForPropertyEditing(IFileSource sconf = null)
	{
		IDELevelProjectInfoForPropertyEditing iDELevelProjectInfoForPropertyEditing = new IDELevelProjectInfoForPropertyEditing();
		// Falls back from the argument to the active configuration, then to the first listed
		// configuration, then to null.
		FillBuildInfo(sconf ?? activeConfiguration ?? Configurations?.Items?.FirstOrDefault(), iDELevelProjectInfoForPropertyEditing);
		return iDELevelProjectInfoForPropertyEditing;
	}

	public bool CanOpen(IFileSource sconf)
	{
		return true;
	}

	protected abstract BuildTargetNode BuildProjectConfig(TargetGroup[] data);

	internal void StartDebugSession(IFileSource sconf, bool resume, bool attach, string filePath = null, int debuggerSetupIndex = -1)
	{
		GDBSessionLaunchOptions gDBSessionLaunchOptions = new GDBSessionLaunchOptions
		{
			MainSettingsFile = new ProjectSettingsFileInfo(ProjectSettings2.SavedFileName),
			ProjectInfo = GetDebugInfo(sconf),
			DebuggerSetupIndex = debuggerSetupIndex
		};
		if (filePath != null && gDBSessionLaunchOptions.ProjectInfo != null)
		{
			// An explicit file path replaces the target path computed from the configuration.
			gDBSessionLaunchOptions.ProjectInfo.TargetPath = filePath;
		}
		HostHelpers.AppServices.ProjectRegistry.StartGdbSession(gDBSessionLaunchOptions, attach);
	}

	public void SetOpened(IFileSource conf, bool resume)
	{
		StartDebugSession(conf, resume, false);
	}

	public void Send(string filename)
	{
	}

	public IDynamicMenuItem[] GetDebuggerSetupItems()
	{
		if (ProjectSettings2.DebuggerSetups.IsNullOrEmpty())
		{
			// Null, not an empty array, when no debugger setups exist.
			return null;
		}
		List<IDynamicMenuItem> list = new List<IDynamicMenuItem>();
		for (int i = 0; i < ProjectSettings2.DebuggerSetups.Length; i++)
		{
			// The position i is kept so that the menu item can start a session with that setup
			// index.
			list.Add(new DebuggerSetupCommand(this, ProjectSettings2.DebuggerSetups[i], i));
		}
		return list.ToArray();
	}

	public void Configure(string filepath, bool lc)
	{
		ConfigureInternal(filepath, lc);
	}

	public FolderNodeBase Handler
	{
		get
		{
			return handler;
		}
		protected set
		{
			handler = value;
		}
	}

	/// <summary>
	/// Throws when the subclass never set Handler.
	/// </summary>
	ITargetWriter<BuildTargetNode> ITargetAdapter<BuildTargetNode>.Handler => Handler ?? throw new Exception("Edit manager not set by project object implementation");

	private sealed class ProcessCompletionContext
	{
		public object sender;

		public ConfiguredProject project;

		public ConfigurationProcess.ConfigureProcessEventArgs eventArgs;

		/// <summary>
		/// Applies one process event on the UI thread: updates refresh and state, raises
		/// ConfigurationChanged on the final event, opens any requested file, then releases the log
		/// and reports errors.
		/// </summary>
		internal void ProcessCompletion()
		{
			Exception ex = null;
			try
			{
				// Events from a process that is no longer current are not applied to the tree or
				// status.
				if (sender != project.configurationProcess)
				{
					return;
				}
				if (eventArgs.IsFinal)
				{
					// Cleared before UpdateState, so IsConfiguring is already false while the
					// final state is built and listeners run.
					project.configurationProcess = null;
				}
				project.Handler.CompleteRefresh(eventArgs.IsFinal);
				// Events that are not final keep the status in Loading.
				project.UpdateState(eventArgs.Groups, eventArgs.Error, !eventArgs.IsFinal);
				if (eventArgs.IsFinal)
				{
					project.configurationChanged?.Invoke(project, EventArgs.Empty);
					// The run's error is reported through OnBuildError only after cleanup.
					ex = eventArgs.Error;
				}
				if (eventArgs.FileToShow != null)
				{
					// Failures while opening or selecting the requested file are ignored.
					try
					{
						FilePath n = project.GetFilePath(eventArgs.FileToShow.FullPath);
						SourcedPath item = n.ToLocation();
						project.FileLoader?.Select(item, false);
						project.OpenFile(item, false);
					}
					catch
					{
					}
				}
			}
			catch (Exception ex2)
			{
				ex = ex2;
				// An exception while applying the event sets a Failed state and is reported like a
				// run error.
				project.UpdateState(null, ex2, false);
			}
			finally
			{
				if (eventArgs.IsFinal)
				{
					// The log content is cleared only after a successful run, so a failed run
					// keeps its output before the sink is disposed.
					if (eventArgs.Error == null)
					{
						project.commandOutput?.Clear();
					}
					project.commandOutput?.Dispose();
					project.commandOutput = null;
				}
			}
			if (ex != null)
			{
				project.OnBuildError(ex);
			}
		}
	}

	public interface IFileClassifier
	{
		FileKind Classify(string path);
	}

	/// <summary>
	/// Collects file paths, file timestamps and keyed text entries, then writes a sorted report.
	/// </summary>
	public class ProjectReportWriter
	{
		private IFileClassifier classifier;

		private List<string> lines = new List<string>();

		/// <summary>
		/// Keys are folder paths compared without case; the value says whether subfolders are
		/// searched.
		/// </summary>
		private Dictionary<string, bool> searchFolders = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// Keys are case-sensitive; a repeated key replaces the earlier value.
		/// </summary>
		private Dictionary<string, string> entries = new Dictionary<string, string>();

		public ProjectReportWriter(IFileClassifier fileClassifier)
		{
			classifier = fileClassifier;
		}

		public void AddEntry(string key, string value)
		{
			// Null values are stored as "(null)" so that each entry has text to write.
			entries[key] = value ?? "(null)";
		}

		public void AddSerializedEntry(string key, object value)
		{
			entries[key] = XmlTools.SaveObjectToString(value);
		}

		/// <summary>
		/// Scans each existing search folder, lets the classifier keep a path, add its timestamp or
		/// skip it, then writes the sorted lines followed by entries ordered by key as "--- key
		/// ---", the value and a blank line.
		/// </summary>
		internal void WriteReport(string path)
		{
			foreach (KeyValuePair<string, bool> item in searchFolders)
			{
				if (Directory.Exists(item.Key))
				{
					string[] files = Directory.GetFiles(item.Key, "*", item.Value ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
					foreach (string path2 in files)
					{
						switch (classifier.Classify(path2))
						{
						case FileKind.IncludedFile:
							lines.Add(path2);
							break;
						case FileKind.TimestampedFile:
							AddFileTimestamp(path2);
							break;
						}
					}
				}
			}
			lines.Sort();
			using (StreamWriter streamWriter = new StreamWriter(path))
			{
				foreach (string item2 in lines)
				{
					streamWriter.WriteLine(item2);
				}
				foreach (KeyValuePair<string, string> item3 in from kv in entries
					orderby kv.Key
					select kv)
				{
					streamWriter.WriteLine("--- " + item3.Key + " ---");
					streamWriter.WriteLine(item3.Value);
					streamWriter.WriteLine("");
				}
			}
		}

		public void AddFileTimestamp(string file)
		{
			// Writes "path: filetime", with the last write time converted to a Windows file time
			// number.
			lines.Add($"{file}: {File.GetLastWriteTime(file).ToFileTime()}");
		}

		internal void AddSearchFolder(string path, bool sub = false)
		{
			// Adding the same folder again only replaces its subfolder flag.
			searchFolders[path] = sub;
		}

		public void AddIfExists(string file)
		{
			if (File.Exists(file))
			{
				AddFileTimestamp(file);
			}
		}
	}

	/// <summary>
	/// Carries the arguments of one Reconfigure call so that the configure run can start later
	/// through a callback.
	/// </summary>
	private sealed class ConfigureContext
	{
		public ConfiguredProject project;

		public ConfigureOptions options;

		public AccessFlags2 flags;

		public Action cachedAction;

		internal void RunOnUiThread()
		{
			// The delegate is created once and reused on later calls.
			HostHelpers.TryBeginInvoke(cachedAction ?? (cachedAction = ConfigureInternal), false);
		}

		internal void ConfigureInternal()
		{
			project.StartConfiguration(options, flags);
		}
	}

	private class CodeModelBuilder : CodeModelBuilderBase
	{
		private ConfiguredProject project;

		private TargetGroup[] groups;

		public CodeModelBuilder(ConfiguredProject owner, TargetGroup[] targetGroups)
		{
			project = owner;
			groups = targetGroups;
		}

		/// <summary>
		/// Marks each input path of every command and node rule, skipping null rules and paths
		/// ending in ".S"; a path maps to true only when flags maps its extension to true.
		/// </summary>
		public void CollectSourceFiles(SourceFileCollection files, Dictionary<string, bool> flags)
		{
			TargetGroup[] array = groups;
			foreach (TargetGroup obj in array)
			{
				BuildGraph graph = obj.BuildGraph;
				foreach (BuildGraph.BuildCommand item in graph.Commands.Concat(graph.Nodes.SelectMany((KeyValuePair<ChildItemNode, BuildGraph.BuildNode> node) => node.Value.Inputs).Select((BuildGraph.BuildInput input) => input.Rule)))
				{
					if (item == null)
					{
						continue;
					}
					string text = obj.ResolveProperty(item.Input, false, project);
					if (!text.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
					{
						bool value = false;
						if ((flags?.TryGetValue(PathHelper.GetExtension(text), out value) ?? false) && value)
						{
							files[text] = true;
						}
						else
						{
							files[text] = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds compiler flags for every input of every group, using a fresh compile context per
		/// group, then post-processes the parse results collected in that context.
		/// </summary>
		public CodeModelBuildResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> flags, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile)
		{
			CodeModelBuildResult result = new CodeModelBuildResult
			{
				b = new List<ProjectCompilerFlags>(),
				f = new Dictionary<string, ProjectCompilerFlags>(),
				d = true,
				e = ExistingFileReattachingMode.Always
			};
			// Task scanning is switched off on the given profile.
			profile.SuppressTaskScanning = true;
			progress?.UpdateProgress("Building code model...", -1.0);
			TargetGroup[] array = groups;
			foreach (TargetGroup group in array)
			{
				using (CflagsParser.CompileContext context = new CflagsParser.CompileContext())
				{
					BuildGraph graph = group.BuildGraph;
					// When several groups have a ManagedTool, the last one is kept in the result.
					if (group.ManagedTool != null)
					{
						result.a = group.ManagedTool;
					}
					// A node with no inputs for BuildPhase.None contributes an empty list instead
					// of null.
					foreach (BuildGraph.BuildCommand item in graph.Commands.Concat(graph.Nodes.SelectMany((KeyValuePair<ChildItemNode, BuildGraph.BuildNode> node) => node.Value.GetInputs(BuildGraph.BuildPhase.None) ?? new BuildGraph.BuildInput[0]).Select((BuildGraph.BuildInput input) => input.Rule)))
					{
						if (item == null)
						{
							continue;
						}
						string text = group.ResolveProperty(item.Input, false, project);
						if (files != null)
						{
							bool value = false;
							// Unlike CollectSourceFiles, this marks ".S" paths as well, using the
							// same extension rule.
							files[text] = ((flags?.TryGetValue(PathHelper.GetExtension(text), out value) ?? false) & value);
						}
						if (!text.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
						{
							ProjectCompilerFlags compilerFlags;
							// With arguments the flags are parsed and "a.c" or "a.C" is treated as
							// C while "a.cpp" is treated as C++; without arguments an enabled
							// empty flag set is used.
							if (item.HasArguments)
							{
								compilerFlags = new ProjectCompilerFlags(filters)
								{
									IsCxx = !text.EndsWith(".c", StringComparison.InvariantCultureIgnoreCase)
								};
								compilerFlags.a(item.ArgumentSets, context, true);
							}
							else
							{
								compilerFlags = new ProjectCompilerFlags(null)
								{
									IsEnabled = true
								};
							}
							result.b.Add(compilerFlags);
							result.f[text] = compilerFlags;
						}
					}
					// Each parse result goes to PostProcessSource, then its relative entry paths
					// are combined with the group's Toolchain and written back into the list.
					foreach (CflagsParser.CflagsParseResult parsed in context.d)
					{
						project.PostProcessSource(parsed);
						for (int j = 0; j < parsed.j.Count; j++)
						{
							if (PathHelper.IsRelative(parsed.j[j].f))
							{
								CflagsParser.CflagsEntry entry = parsed.j[j];
								entry.f = group.Toolchain.Combine(entry.f);
								parsed.j[j] = entry;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// True when the path starts with any label of any group, ignoring case; a null path gives
		/// false.
		/// </summary>
		public bool IsInSourceFolder(string path)
		{
			if (path != null)
			{
				TargetGroup[] array = groups.EnsureNotNull();
				foreach (TargetGroup group in array)
				{
					foreach (string item in group.Labels.EnsureNotNull())
					{
						if (path.StartsWith(item, StringComparison.InvariantCultureIgnoreCase))
						{
							return true;
						}
					}
				}
			}
			return false;
		}
	}

	private class DebuggerSetupCommand : IDynamicMenuItem
	{
		private ConfiguredProject project;

		private AlternateDebuggerSetup setup;

		private int index;

		public DebuggerSetupCommand(ConfiguredProject owner, AlternateDebuggerSetup debuggerSetup, int setupIndex)
		{
			project = owner;
			setup = debuggerSetup;
			index = setupIndex;
		}

		public void Start()
		{
			// Starts with the active configuration and the setup index stored for this menu item.
			project.StartDebugSession(project.activeConfiguration, false, false, null, index);
		}

		public override string ToString()
		{
			// Without a command name the text falls back to, for example, "Start debugging using
			// setup #2".
			return setup.CommandName ?? "Start debugging using setup #" + index;
		}
	}

	private class HeaderDiscoveryTip : IHighLevelHeaderDiscoveryTip
	{
		private ConfiguredProject project;

		private EventHandler highLevelFixAttempted;

		/// <summary>
		/// Built from the project file name without its extension.
		/// </summary>
		public string Text => "Updating IntelliSense for " + PathHelper.GetFileNameWithoutExtension(project.ProjectFilePath) + "...";

		public string ButtonText => null;

		public event EventHandler HighLevelFixAttempted
		{
			add
			{
				EventHandler eventHandler = highLevelFixAttempted;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)Delegate.Combine(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange(ref highLevelFixAttempted, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
			remove
			{
				EventHandler eventHandler = highLevelFixAttempted;
				EventHandler eventHandler2;
				do
				{
					eventHandler2 = eventHandler;
					EventHandler value2 = (EventHandler)Delegate.Remove(eventHandler2, value);
					eventHandler = Interlocked.CompareExchange(ref highLevelFixAttempted, value2, eventHandler2);
				}
				while ((object)eventHandler != eventHandler2);
			}
		}

		public HeaderDiscoveryTip(ConfiguredProject proj)
		{
			project = proj;
		}

		public void Execute()
		{
		}
	}

	/// <summary>
	/// WriteReport ignores Skipped paths, lists IncludedFile paths and adds a timestamp line for
	/// TimestampedFile paths.
	/// </summary>
	public enum FileKind
	{
		Skipped,
		IncludedFile,
		TimestampedFile
	}
}
