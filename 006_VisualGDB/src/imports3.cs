/*
 * Runs a Linux kernel project inside the IDE's project model: it loads the project, configures it
 * and builds the data that IntelliSense uses. The constructor makes sure a project GUID is saved.
 * OnLoaded then calls ResetConfiguration, which either starts a new KernelBuildCodeModel or
 * detaches the one still running and queues a restart for when it finishes. Loader events come
 * back through HostHelpers.TryBeginInvoke into UpdateState, which stores the newest code model,
 * sets Status and switches the root node between a BuildModeNode placeholder and a
 * KernelTargetNode. ActiveContext, codeModelLoader, restartPending and buildLog are shared by
 * these steps, and StartConfiguration rebuilds all of them together. The nested
 * IntelliSenseSourceSet turns the code model's command graph into compiler flags for each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using MeldeTia.Tools;
using VisualGDB.Linux_Packages;

partial class KernelProject:ProjectBase,IVirtualProjectBuild,IAsyncLifecycle,IDisposable,IDeviceSession,IBuildSession,ITargetAdapter<ItemNode>
{
	public Guid ProjectGuid
		=>kernelSettings.ProjectModeSettings.ProjectGUID;
	public Type[ ]SupportedModelTypes
		=>new Type[ ]{typeof(CommandId2)};
	public System.Windows.Forms.ImageList ProjectImageList
		=>imageList.IconList;
	public override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetProjectInfoForDebuggingForIDEBackend()
		=>new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging
		{
		};
	public override FilePath ProjectLocation
	{
		get
		{
			// Without an active context this returns the default FilePath. Otherwise the backend's
			// remote project path is passed through the context's command transformer first.
			var g=ActiveContext;
			if(g==null)
				return default;
			return GetFilePath(g.CommandTransformer.Transform(g.GetBackendAs<IRemoteSession>().ProjectPath));
		}
	}
	internal static IAsyncLifecycle Create(ProjectImageList b,string a)
	{
		// A path ending in .vkrnlrelease yields a KernelProjectFactory instead of a loaded
		// project. Any other path is parsed as a project settings file.
		if(a.EndsWith(".vkrnlrelease"))
			return new KernelProjectFactory(b,a);
		var c=SettingsSerializers.LoadProjectSettings(new VisualGDB.ProjectSettingsFileInfo(a));
		return new KernelProject(b,c);
	}
	public event EventHandler<BuildEventArgs>Progress;
	public void ReconfigureSafely()
	{
		try
		{
			// Passing a null model keeps the current projectInfo, and passing a null error clears
			// lastError. Failures are shown in a dialog instead of being thrown to the caller.
			UpdateState(null,null);
		}catch(Exception ex)
		{
			MessageDialogs.HandleException(ex);
		}
	}
	public LinuxKernelProjectModeSettings ModeSettings
		=>kernelSettings.ProjectModeSettings;
	public VisualGDBProjectSettings2 SettingsFile
		=>ProjectSettings2;
	public override IFileSource SelectedConfiguration
		=>selectedConfiguration;
	public Type ContextType
		=>imageList.ImageTypes.ImageType;
	public KernelProject(ProjectImageList a,VisualGDBProjectSettings2 b)
		:base(b)
	{
		imageList=a;
		isInitialized=true;
		fileHandler=new KernelModuleFileHandler(this);
		kernelSettings=ProjectSettings2.Project as LinuxKernelProjectSubsystemSettings;
		// The constructor refuses settings whose Project entry is not kernel-mode settings, so
		// kernelSettings is never null afterwards.
		if(kernelSettings==null)
			throw new Exception(ProjectSettings2.SavedFileName+" is not a Linux Kernel-mode project");
		eventLog=HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.KernelEventsPane,true);
		RootNode=new BuildModeNode(this);
		// If the mode settings are missing or still hold the default Guid, a new GUID is created
		// and the file is saved at once, so ProjectGuid stays the same across loads. A failed save
		// escapes the constructor.
		if((kernelSettings.ProjectModeSettings?.ProjectGUID??new Guid())==new Guid())
		{
			if(kernelSettings.ProjectModeSettings==null)
				kernelSettings.ProjectModeSettings=new LinuxKernelProjectModeSettings();
			kernelSettings.ProjectModeSettings.ProjectGUID=Guid.NewGuid();
			ProjectSettings2.SaveOrThrow();
		}
		// No model exists yet, so this sets the Loading state and a BuildModeNode root. The Status
		// set below then replaces that state with a loading message.
		UpdateState(null,null);
		Configurations=ProjectBase.CreateConfigurationList(new DefaultConfiguration[ ]{new DefaultConfiguration()});
		Status=new StatusUpdate("Loading Kernel Project...");
	}
	public static void DownloadKernel(ProjectContext4 b,bool a)
	{
		try
		{
			if(b==null)
				throw new Exception("Missing project context");
			var c=b.GetBackendAs<LinuxKernelProjectSubsystem>();
			// True downloads the kernel tree from the remote project path into the local project
			// directory, using an exclusion mask built from the *.o and *.cmd patterns. False
			// downloads only the vmlinux image. A null context throws inside the try, so it is
			// reported like any other failure.
			if(a)
			{
				b.DefaultHostContext.RunSync(new DeploymentPlan[ ]{new DeploymentPlan
				{
					Source=SyncDirection.Download,
					Target=b.ProjectDirectory,
					Destination=c.ProjectPath,
					Excludes=PathMask.ExcludeAllExcept(new[ ]{"*.o","*.cmd"},false),
					OverwriteTrigger=ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always
				}},null,"Downloading Kernel files...",null,false);
				MessageDialogs.ShowInfo("The kernel tree has been downloaded successfully");
			}else
			{
				// The image is saved in the local source directory (ProjectName), while the remote
				// path uses forward slashes.
				string a0=c.ProjectName+@"\vmlinux",a1=c.ProjectPath+"/vmlinux";
				// The download runs as a host task, and its progress goes to the task's progress
				// reporter. The error text from TryDownload becomes the exception message.
				HostHelpers.AppServices.ExecuteSafe<int>(new IOperationCallback<int>(a2=>
				{
					string a3;
					if(!b.DefaultHostContext.TryDownload(a1,a0,out a3,new VisualGDBExtensibility.SimpleProgressHandler((a5,a6)=>a2.ReportTaskProgress(a5,a6,null))))
						throw new Exception(a3);
					return 0;
				}),"Downloading Linux kernel",0,new[ ]{"Downloading Linux kernel..."});
				MessageDialogs.ShowInfo("The kernel image has been downloaded successfully.");
			}
		}catch(Exception a4)
		{
			MessageDialogs.ReportUnhandled(a4,true);
		}
	}
	public void ApplyKernelVersion(VisualGDB.LinuxKernel.KernelVersion a)
		=>KernelProjectFactory.ApplyVersion(a,RemoteHost,IsBuildEnabled,ModuleBuildDirectory);
	/// <summary>
	/// The state is chosen in order: Failed on error, otherwise Loading for a null model, otherwise
	/// Configured. Whenever some projectInfo exists, even from an earlier run, Status is then
	/// replaced by Ready. A later failure therefore shows up only as HasError on the target node.
	/// </summary>
	void UpdateState(ItemNode.CodeModelHolder a,Exception b,bool c=false)
	{
		projectInfo=a??projectInfo;
		lastError=b;
		projectInfo=fileHandler.ApplyPendingChanges(projectInfo);
		if(b!=null)
			eventLog?.Write(b.ToString());
		if(b!=null)
			Status=StatusUpdate.FromState(BuildState.Failed);
		else
			Status=StatusUpdate.FromState(a==null?BuildState.Loading:BuildState.Configured);
		if(projectInfo!=null)
		{
			Status=new StatusUpdate(BuildState.Ready,c);
			// The target node is rebuilt only when the current root does not match projectInfo.
			// Otherwise the existing tree is kept and only its error flag changes.
			if((RootNode as KernelTargetNode)?.MatchesSource(projectInfo)!=true)
				RootNode=new KernelTargetNode(this,projectInfo,true);
			KernelTargetNode b0=RootNode as KernelTargetNode;
			var a0=b!=null;
			if(b0.HasError!=a0)
				b0.HasError=a0;
			if(a0)
				eventLog?.Flush();
			IntelliSense.Update(new IntelliSenseSourceSet(this,projectInfo),Status.State==BuildState.Refreshing);
		}else
		{
			// With no model yet, a BuildModeNode placeholder shows the current state.
			if(!(RootNode is BuildModeNode))
				RootNode=new BuildModeNode(this);
			(RootNode as BuildModeNode)?.SetMode(Status.State);
		}
	}
	public void SendCommand(string a)
		=>HostHelpers.AppServices.ProjectRegistry.ShowRemoteHostTool(RemoteHost,new RemoteCommands.RawCommand(a),null);
	/// <summary>
	/// GetBuildInfo reads Request back from these args. A build started with any other
	/// BuildEventArgs gets a null InstallMode.
	/// </summary>
	public void NotifyBuildRequested(KernelProject.KernelInstallMode a)
		=>Progress?.Invoke(this,new KernelProject.BuildRequestArgs{BuildType=VisualGDB.ProjectEngine.VirtualProjectBuildType.Build,Request=a});
	protected override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding GetBuildInfo(IFileSource b,BuildEventArgs a)
		=>new KernelProject.BuildProjectInfo
		{
			InstallMode=(a as KernelProject.BuildRequestArgs)?.Request
		};
	public override void Dispose()
	{
		codeModelLoader?.Dispose();
		base.Dispose();
	}
	public bool CompleteBuild(bool a,IFileSource b)
	{
		return false;
	}
	public void CheckMakefile(string a)
	{
		try
		{
			string b=PathHelper.Combine(a,"Makefile");
			FilePath f=GetFilePath(b);
			SourcedPath c=f.ToLocation();
			// Local paths are checked on disk and remote paths through RemoteFileSystem. A null
			// RemoteFileSystem makes the ?? yield true, so the Makefile counts as missing.
			if(c.Origin==PathKind.Local?!File.Exists(c.Path):!RemoteFileSystem?.FileExists(c.Path)??true)
				throw new Exception(b+" does not exist or is not available on this machine.");
			OpenFile(c,false);
		}catch(Exception t)
		{
			MessageDialogs.HandleException(t);
		}
	}
	public bool HasEntry(SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>.FileNode a)
		=>a.Category!=null;
	public static bool IsMakefileNode(SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>.FileNode a)
		=>PathHelper.GetFileName(a?.FullPath)=="Makefile";
	public void UploadFile(SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>.FileNode a)
	{
		string b=a.FullPath;
		try
		{
			// An upload happens only when no RemoteFileSystem is attached. Upload errors are
			// shown, but the refresh below still runs.
			if(RemoteFileSystem==null)
			{
				var c=GetFilePath(b).DisplayPath;
				eventLog?.Write("Uploading "+c+" to "+b+"...");
				if(!ActiveContext.DefaultHostContext.UploadPair(b,c,null))
					throw new Exception("Failed to upload "+c+" to "+b);
			}
		}catch(Exception t)
		{
			MessageDialogs.HandleException(t);
		}
		// The flag guards only the Filter call against re-entry, because it is reset in finally
		// before BeginRefresh and ResetConfiguration run.
		if(!refreshingFilters)
		{
			try
			{
				refreshingFilters=true;
				FileLoader?.Filter(new Func<IProjectNode2,bool>(t=>IsMakefileNode((t as LeafHandler)?.Item)));
			}finally
			{
				refreshingFilters=false;
			}
			fileHandler.BeginRefresh();
			ResetConfiguration();
		}
	}
	public void SelectConfiguration(IFileSource a)
	{
		// Selecting the same configuration object again returns early, so no reconfiguration
		// restarts.
		if(selectedConfiguration==a)
			return;
		selectedConfiguration=a;
		ResetConfiguration();
	}
	public override RawGCCSpecs DetectCompilerSpecs(ProjectContext3 a,ToolchainContext b,bool c)
	{
		// The prefix may be null, and then the compiler name becomes plain "gcc". A prefix of
		// "arm-linux-gnueabihf-" gives "arm-linux-gnueabihf-gcc".
		var ae=(a.Subsystem as ILinuxKernelProject)?.CrossCompilationSettings?.Prefix;
		b.ManagedToolchain=new VisualGDB.Backend.NewToolchainEngine.ManagedToolchain(new VisualGDB.Backend.NewToolchainEngine.CustomToolchain
		{
			Toolchain=new VisualGDB.Wizard.Toolchains.ToolchainDefinition(true)
			{
				GCC=ae+"gcc"
			}
		},new BSPEngine.ToolchainSource.Other(null),HostFormatter.GetIdentity(b.LeftPackages?.RemoteSettings));
		return LinuxProjectSubsystem.ValidateCompilerFlags(b).Specs;
	}
	void OnCodeModelLoaded(object a,KernelBuildCodeModel.CodeModelLoadedEventArgs b)
		=>HostHelpers.TryBeginInvoke(new Action(()=>
		{
			try
			{
				// Events from a loader that is no longer current are ignored. This covers loaders
				// replaced by ResetConfiguration or dropped by CancelConfiguration.
				if(a!=codeModelLoader)
					return;
				// Clearing the loader on the final event makes IsConfiguring false. The build log
				// is cleared only after a successful final load, and it is disposed after every
				// final event.
				if(b.IsFinal)
					codeModelLoader=null;
				fileHandler.ResetPendingState();
				UpdateState(b.Model,b.Error,b.IsFinal);
			}catch(Exception ex)
			{
				// An exception from UpdateState is fed back into UpdateState as an error, so the
				// node tree shows the failure.
				UpdateState(null,ex);
			}finally
			{
				if(b.IsFinal)
				{
					if(b.Error==null)
						buildLog?.Clear();
					buildLog?.Dispose();
					buildLog=null;
				}
			}
		}),false);
	public override void OnLoaded()
	{
		base.OnLoaded();
		ResetConfiguration();
	}
	public void CancelConfiguration()
	{
		// The handler is unsubscribed before disposal so no further events reach UpdateState. The
		// OperationCanceledException then puts the project into the Failed state.
		if(codeModelLoader!=null)
			codeModelLoader.CodeModelLoaded-=OnCodeModelLoaded;
		codeModelLoader?.Dispose();
		codeModelLoader=null;
		UpdateState(null,new OperationCanceledException());
	}
	public bool IsConfiguring
		=>codeModelLoader!=null;
	public bool IsBuildEnabled
		=>ActiveContext?.GetBackendAs<LinuxKernelProjectSubsystem>()?.HasBuildHost==true;
	public ZalmeZa.Commands.RemoteHostSettings RemoteHost
		=>ActiveContext?.DefaultRemoteHost;
	public string ModuleBuildDirectory
		=>ActiveContext?.GetBuildSubsystemAs<CustomKernelBuilder>(false)?.BuildSourceDirectory??throw new Exception("Could not determine module build directory");
	public override VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControlInfo
	{
		get
		{
			return sourceControlInfo;
		}
		set
		{
			sourceControlInfo=value;
		}
	}
	ITargetWriter<ItemNode> ITargetAdapter<ItemNode>.Handler
		=>fileHandler;
	public void ResetConfiguration()
	{
		try
		{
			// Errors from disposing the old context are ignored so that the reset always goes on.
			ActiveContext?.Dispose();
		}catch
		{
		}
		ActiveContext=null;
		// The exchange takes the running loader and leaves null in its place. For example, a first
		// call with nothing running starts a configuration. A call while loading detaches the
		// loader, sets restartPending and defers the start to its completion callback. Further
		// calls while a restart is pending only dispose the context.
		var a=Interlocked.Exchange(ref this.codeModelLoader,null);
		if(a!=null)
		{
			eventLog?.Write("Cancelling previous configuration process...");
			a.CodeModelLoaded-=OnCodeModelLoaded;
			restartPending=true;
			a.SetCompletionCallback(RestartConfiguration);
		}else if(!restartPending)
			StartConfiguration();
	}
	void StartConfiguration()
	{
		try
		{
			// The order matters. The log comes first because the context takes the log's Context.
			// The local directory exists before the loader runs, UpdateState shows Loading, and
			// the handler is attached before Start so no event is missed.
			buildLog?.Dispose();
			buildLog=HostHelpers.AppServices.ProjectRegistry.Resolve(new BuildLogRequest(VisualGDB.AdvancedBuildLogSinkRequestType.Configure,ProjectSettings2,ProjectFilePath));
			ActiveContext=new ProjectContext4(ProjectSettings2,HostHelpers.AppServices.HostConnectionFactory,buildLog?.Context,ProjectContext4.ConstructionFlags.None,DeploymentStage.Configuration,null,null);
			AttachBuildLog(ActiveContext,buildLog);
			Directory.CreateDirectory(ActiveContext.ProjectDirectory);
			UpdateState(null,null);
			codeModelLoader=new KernelBuildCodeModel(ActiveContext,RemoteFileSystem,buildLog,imageList.Cache,Path.GetFileNameWithoutExtension(ProjectFilePath));
			codeModelLoader.CodeModelLoaded+=OnCodeModelLoaded;
			codeModelLoader.Start();
		}catch(Exception a)
		{
			UpdateState(null,a);
		}
	}
	public bool CanOpen(IFileSource a)
		=>true;
	internal void LaunchGdbSession(IFileSource b,bool a,bool c)
	{
		var a0=new GDBSessionLaunchOptions{MainSettingsFile=new VisualGDB.ProjectSettingsFileInfo(ProjectSettings2.SavedFileName)};
		// The GDB session is started from the saved settings file. Only the last flag is passed
		// on.
		HostHelpers.AppServices.ProjectRegistry.StartGdbSession(a0,c);
	}
	public void SetOpened(IFileSource b,bool a)
		=>LaunchGdbSession(b,a,false);
	public override ProjectContext3 CreateProjectInfo()
		=>new ProjectContext3(ProjectSettings2,null,null,false,null,DeploymentStage.Configuration,null);
	public void Send(string a)
	{
	}
	public void Configure(string a,bool b)
		=>ConfigureInternal(a,b);
	public override string[]GetExtraArguments(string a)
		=>new string[0];
	public string GetTargetName(ItemNode b,string c,bool a)
	{
		// A title that is empty or relative is resolved against ProjectLocation, and a non-empty c
		// is then joined under it.
		string a0=PathHelper.Normalize(b.Title);
		if(string.IsNullOrEmpty(a0)||PathHelper.IsRelative(a0))
			a0=PathHelper.Combine(ProjectLocation.Path,a0);
		if(string.IsNullOrEmpty(c))
			return a0;
		return PathHelper.Combine(a0,c);
	}
	public FileOperation Rename(SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>.FileNode b,string a)
	{
		// Only nodes whose Category is an ItemNode can be renamed. Delete uses the same call with
		// a null new name.
		ItemNode a0=b.Category as ItemNode;
		if(a0!=null)
			return fileHandler.ChangeObjectFile(a0,b,a);
		throw new NotSupportedException("Don't know how to rename a source file from "+b.Category);
	}
	public bool FileExists(FilePath a)
	{
		// A path that is not local is still checked on the local disk when no RemoteFileSystem is
		// attached.
		if(a.Kind==PathKind.Local||RemoteFileSystem==null)
			return File.Exists(a.DisplayPath);
		return RemoteFileSystem.FileExists(a.DisplayPath);
	}
	public FileOperation Delete(SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>.FileNode a)
	{
		FileOperation f;
		ItemNode a0=a.Category as ItemNode;
		if(a0!=null)
			f=fileHandler.ChangeObjectFile(a0,a,null);
		else
			throw new NotSupportedException("Don't know how to delete a source file from "+a.Category);
		return f;
	}
	public void ConfigureKernel()
	{
		var a=HostHelpers.AppServices.AppSettings.Kernel.DefaultConfigMode;
		// In Ask mode a dialog picks the tool. Cancel throws OperationCanceledException, and the
		// checkbox saves the choice as the new default.
		if(a==VisualGDB.VisualGDBSettings.ConfigMode.Ask)
		{
			var a1=new VisualGDB.GUI.WPF.AdvancedMessageBox("Please select the tool to use for configuring the Linux Kernel.",KernelTitle,VisualGDB.GUI.WPF.AdvancedMessageBox.MessageBoxImageType.Question,"Remember the choice and don't ask again",new VisualGDB.GUI.WPF.AdvancedMessageBox.ButtonDescription{Name="Launch graphical configurator (xconfig)",Result=VisualGDB.VisualGDBSettings.ConfigMode.XConfig},new VisualGDB.GUI.WPF.AdvancedMessageBox.ButtonDescription{Name="Launch console configurator (menuconfig)",Result=VisualGDB.VisualGDBSettings.ConfigMode.Menuconfig},new VisualGDB.GUI.WPF.AdvancedMessageBox.ButtonDescription{Name="Cancel",IsCancel=true});
			HostHelpers.ShowWindowDialog(a1);
			if(a1.PressedButtonResult is VisualGDB.VisualGDBSettings.ConfigMode)
			{
				var b=(VisualGDB.VisualGDBSettings.ConfigMode)a1.PressedButtonResult;
				a=b;
				if(a1.CheckBoxIsChecked)
				{
					HostHelpers.AppServices.AppSettings.Kernel.DefaultConfigMode=b;
					HostHelpers.AppServices.AppSettings.Save();
				}
			}else
				throw new OperationCanceledException();
		}
		var v=ActiveContext?.GetBuildSubsystemAs<CustomKernelBuilder>(false)?.Settings?.CrossCompilationSettings?.Architecture;
		// ARCH is added only when an architecture is set. For "arm" the command becomes "cd
		// '<path>' && make menuconfig ARCH='arm'".
		if(!string.IsNullOrEmpty(v))
			v=" ARCH="+QuoteShellArgument(v);
		string b1;
		// Every mode other than Menuconfig, including XConfig, launches xconfig. The matching
		// packages (ncurses or Qt development) are installed before the tool opens.
		if(a==VisualGDB.VisualGDBSettings.ConfigMode.Menuconfig)
		{
			b1="cd "+QuoteShellArgument(ProjectLocation.Path)+" && make menuconfig"+v;
			PackageInstaller.InstallPackages(RemoteHost,new[ ]{LinuxPackages.BuildEssential,LinuxPackages.Ncurses});
		}else
		{
			b1="cd "+QuoteShellArgument(ProjectLocation.Path)+" && make xconfig"+v;
			PackageInstaller.InstallPackages(RemoteHost,new[ ]{LinuxPackages.BuildEssential,LinuxPackages.QtDevelopment});
		}
		HostHelpers.AppServices.ProjectRegistry.ShowRemoteHostTool(RemoteHost,new RemoteCommands.ShellCommand(b1),null);
	}
	/// <summary>
	/// The value is wrapped in single quotes, and each embedded quote becomes '\''. So it's becomes
	/// 'it'\''s', and null becomes ''.
	/// </summary>
	static string QuoteShellArgument(string a)
		=>"'"+(a??"").Replace("'","'\\''")+"'";
	public void DownloadKernelImage()
		=>DownloadKernel(ActiveContext,false);
	public void DownloadKernelTree()
		=>DownloadKernel(ActiveContext,true);
	public override void OnUnloaded()
	{
	}
	bool restartPending;
	/// <summary>
	/// This is called by the old loader when it completes, and it moves the restart onto the UI
	/// thread before clearing the pending flag.
	/// </summary>
	void RestartConfiguration()
		=>HostHelpers.TryBeginInvoke(new Action(()=>
		{
			restartPending=false;
			StartConfiguration();
		}),false);
	/// <summary>
	/// This is the single configuration in the list. IsEnabled is left null.
	/// </summary>
	public class DefaultConfiguration:IFileSource
	{
		readonly string title;
		readonly string description;
		readonly bool?isEnabled;
		public string Title
			=>title;
		public string Description
			=>description;
		public bool?IsEnabled
			=>isEnabled;
		public DefaultConfiguration()
		{
			title="Default";
			description=KernelTitle;
		}
	}
	/// <summary>
	/// Adapts one code-model holder for IntelliSense. A holder without a Graph is dropped, so the
	/// builders then produce nothing.
	/// </summary>
	class IntelliSenseSourceSet:CodeModelBuilderBase
	{
		readonly List<ItemNode.CodeModelHolder> holders;
		readonly ProjectContext4 context;
		readonly KernelProject owner;
		readonly BuildHelpers.CacheEntry hostCache;
		public IntelliSenseSourceSet(KernelProject b,ItemNode.CodeModelHolder a)
		{
			this.holders=new List<ItemNode.CodeModelHolder>();
			context=b.ActiveContext;
			owner=b;
			if((a?.Graph)!=null)
				holders.Add(a);
			// The host cache lets IsSourceIncluded ask whether a path belongs to the toolchain.
			this.hostCache=BuildHelpers.Open(context?.DefaultRemoteHost,true);
		}
		public void CollectSourceFiles(SourceFileCollection b,Dictionary<string,bool>a)
		{
			bool a6=false;
			foreach(var a0 in holders)
			{
				var a1=a0.Graph;
				// Sources come from the graph's own commands plus the rules of every node input.
				// Null rules are skipped.
				foreach(var a2 in from n in a1.Commands.Concat(a1.Nodes.SelectMany(f=>f.Value.Inputs).Select(f=>f.Rule))
				where n!=null
				select n)
				{
					var a3=a0.ResolvePath(a2.Input.FullPath,false,owner);
					if(a3.EndsWith(".S",StringComparison.InvariantCultureIgnoreCase))
						continue;
					// A file's flag is true only if its canonical path is found in a with the
					// value true. TryGetValue sets a6 to false on a miss, so the & yields false.
					b[a3]=(a!=null&&a.TryGetValue(PathHelper.GetCanonicalPath(a3),out a6))&a6;
				}
			}
		}
		public bool IsSourceIncluded(string a)
			=>context?.IsToolchainPath(a,hostCache)??false;
		public CodeModelBuildResult BuildCodeModel(CFLAGSFilters d,SourceFileCollection a,Dictionary<string,bool>e,IntelliSenseSetupProgressObject b,JalsaVioProfile c)
		{
			var a0=new CodeModelBuildResult();
			a0.Files=new List<ProjectCompilerFlags>();
			a0.FilesByPath=new Dictionary<string,ProjectCompilerFlags>();
			a0.IsComplete=true;
			a0.ReattachingMode=ExistingFileReattachingMode.Always;
			c.SuppressTaskScanning=true;
			// Each holder gets its own CompileContext, so the include results below belong to that
			// holder's commands only.
			foreach(var a1 in this.holders)
				using(var a2=new CflagsParser.CompileContext())
				{
					b?.UpdateProgress("Building code model...",-1.0);
					var a3=a1.Graph;
					var a4=(a1 as ItemNode.KernelModuleItem)?.SourceDirectory;
					if(a4!=null)
						a4=PathHelper.Normalize(a4);
					foreach(var a5 in from n in a3.Commands.Concat(a3.Nodes.SelectMany(f=>f.Value.Inputs).Select(f=>f.Rule))
					where n!=null
					select n)
					{
						var a6=a1.ResolvePath(a5.Input.FullPath,false,owner);
						// Assembly (.S) files are still recorded in a, but they are skipped before
						// flags are parsed.
						if(a!=null)
						{
							bool a7=false;
							a[a6]=(e?.TryGetValue(PathHelper.GetCanonicalPath(a6),out a7)??false)&a7;
						}
						if(a6.EndsWith(".S",StringComparison.InvariantCultureIgnoreCase))
							continue;
						var a8=new ProjectCompilerFlags(d);
						a8.Parse(a5.ArgumentSets,a2,true);
						a0.Files.Add(a8);
						a0.FilesByPath[a6]=a8;
					}
					foreach(var a10 in a2.Results)
						for(int a11=0;a11<a10.Entries.Count;a11++)
							if(PathHelper.IsRelative(a10.Entries[a11].Value))
							{
								var a12=a10.Entries[a11];
								var a13=a1.ResolveInclude(a12.Value,true);
								a12.Value=a13.Path;
								a12.Origin=a13.Origin;
								if(a12.Kind==CflagsParser.ArgumentKind.Unspecified&&a13.IsSystem)
									a12.Kind=CflagsParser.ArgumentKind.SystemInclude;
								a10.Entries[a11]=a12;
							}else
							{
								var a12=a10.Entries[a11];
								// An absolute unspecified include under the module's source
								// directory is treated as a system include. With SourceDirectory
								// "/src/mod", the entry "/src/mod/include" becomes SystemInclude.
								if(a12.Kind==CflagsParser.ArgumentKind.Unspecified&&a4!=null&&a12.Value.StartsWith(a4))
								{
									a12.Kind=CflagsParser.ArgumentKind.SystemInclude;
									a10.Entries[a11]=a12;
								}
							}
				}
			return a0;
		}
	}
	public class BuildProjectInfo:VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding
	{
		public KernelInstallMode? InstallMode;
	}
	class BuildRequestArgs:BuildEventArgs
	{
		public KernelInstallMode Request;
	}
}
abstract class ProjectTreeBase:SourceNodeBase<KernelProject,ProjectImageList.ImageIndex,ItemNode>
{
	/// <summary>
	/// Every tree node built from this base gets a new KernelNodeFactory.
	/// </summary>
	protected ProjectTreeBase(KernelProject b,bool a=true)
		:base(b,new KernelNodeFactory(),a)
	{
	}
}
class ProjectFolderTree:SourceFilterNode<KernelProject,ProjectImageList.ImageIndex,ItemNode>
{
	public ProjectFolderTree(KernelProject b,FilterCategoryNode a,KernelNodeFactory c)
		:base(b,a,c,ProjectImageList.ImageIndex.Folder_Filter_Closed,ProjectImageList.ImageIndex.Folder_Filter_Open)
	{
	}
	/// <summary>
	/// A filter with a Target gets one ItemCommandHandler that serves as both Context and
	/// Toolchain. Without a Target, both are cleared.
	/// </summary>
	protected override void ApplyFilter(FilterCategoryNode a)
	{
		if(a.Target!=null)
		{
			var a0=new ItemCommandHandler<KernelProject,ItemNode>(Project,a.Target,null);
			Context=a0;
			Toolchain=a0;
		}else
		{
			Context=null;
			Toolchain=null;
		}
	}
}
