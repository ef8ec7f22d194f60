using System;
using System.Windows;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;

/// <summary>
/// What the property pages ask the editing context for: the subsystems it was made of (found by
/// their type), the build context the project subsystem gives for the pages and the build step
/// the build subsystem makes from it, the toolchain selection, the sysroot, and the WPF resources
/// (file system accessors, path transformer) that the page editors browse through.
/// </summary>
internal partial class ProjectContext3
{
	IBuildContext2 buildContext;
	bool buildContextQueried;
	IToolchainConfigurator buildStep;
	bool buildStepCreated;

	/// <summary>
	/// The build context the project subsystem gives for this configuration with the pending
	/// model (for embedded projects the BSP session); null when the subsystem has none.
	/// </summary>
	public IBuildContext2 BuildContext
	{
		get
		{
			if (!buildContextQueried)
			{
				buildContextQueried = true;
				buildContext = HostShortcuts?.Query(this, PendingSettings?.Model);
			}
			return buildContext;
		}
	}

	/// <summary>
	/// The build step the build subsystem makes for this configuration from the build context
	/// (e.g. the CMake or kernel module build environment); null when it makes none.
	/// </summary>
	public IToolchainConfigurator Subsystem
	{
		get
		{
			if (!buildStepCreated)
			{
				buildStepCreated = true;
				buildStep = PathResolver?.CreateStep(this, BuildContext, null);
			}
			return buildStep;
		}
	}

	/// <summary>
	/// How the build step of this configuration reads the project's own build files (e.g. a
	/// CMake target); the new-configuration summary page offers to reuse it. Null when none.
	/// </summary>
	public ConfigurationSettings ExtensionSettings => Subsystem?.CreateMakefileReader();

	/// <summary>
	/// The project types the project subsystem can create a build subsystem for (Make, QMake,
	/// CMake...); empty when it offers none.
	/// </summary>
	public System.Collections.Generic.IEnumerable<IProjectTargetResolver> GetProjectFactories() => HostShortcuts?.GetItems(this) ?? new IProjectTargetResolver[0];

	/// <summary>
	/// The part of the context of the given type: the project, build or debug subsystem, their
	/// factories, the build context, the build step or the embedded debug subsystem handle,
	/// whichever is one. With throwIfMissing an
	/// exception says that the project has none, else the result is null.
	/// </summary>
	public T TryGetGlobalData<T>(bool throwIfMissing) where T : class
	{
		var result = HostShortcuts as T ?? PathResolver as T ?? extras as T ?? ProjectContext as T
			?? backendFactory as T ?? subsystemFactory as T ?? BuildContext as T ?? Subsystem as T
			?? EmbeddedDebugSubsystem as T;
		if (result == null && throwIfMissing)
			throw new Exception("The project has no " + typeof(T).Name);
		return result;
	}

	public T GetGlobalData<T>() where T : class => TryGetGlobalData<T>(true);

	/// <summary>
	/// Whether the project subsystem lets the build commands run on another host than the
	/// build machine (the subsystem reports it as IsConnected).
	/// </summary>
	public bool AllowMultipleConfigurations => HostShortcuts?.IsConnected == true;

	/// <summary>
	/// Has the project subsystem register how the toolchain of the project is chosen (the kind of
	/// target and the current toolchain) with the registrar.
	/// </summary>
	public void DownloadToolchains(IToolchainRegistrar registrar)
	{
		if (HostShortcuts == null)
			throw new ProjectOperationException("The project has no subsystem that chooses its toolchain");
		HostShortcuts.Build(this, registrar, Toolchain2);
	}

	/// <summary>
	/// The local copy of the target's root file system that the toolchain compiles against;
	/// null when the toolchain has none.
	/// </summary>
	public string SysrootPath
	{
		get
		{
			string path;
			return TryGetSysrootPath(out path) ? path : null;
		}
	}

	/// <summary>
	/// Copies the headers and libraries of the deployment machine into the given sysroot
	/// folder, showing the progress.
	/// </summary>
	public void SynchronizeSysroot(string sysrootPath)
	{
		var host = EffectiveHostSettings;
		if (!RemoteHostSettings.IsValid(host))
			throw new Exception("The project has no deployment machine to copy the sysroot from");
		VisualGDB.Common_GUI.WPF.SysrootSynchronizationWindow.Run(sysrootPath, host, "/", false);
	}

	/// <summary>
	/// Puts what the page editors browse through into their resources: an accessor of the build
	/// machine's files (or of the project folder when it builds here), one of the deployment
	/// machine's under "DeploymentMachine", and the transformer that shortens the paths the user
	/// picks. With keepExisting, resources already there stay.
	/// </summary>
	public void UpdateResources(ResourceDictionary resources, object pathTransformer, bool keepExisting)
	{
		if (resources == null)
			return;
		if (!keepExisting || !resources.Contains(ModelTransformerKeys.DefaultFSAccessor))
		{
			if (RemoteHostSettings.IsValid(DefaultRemoteHost))
				RemoteFSAccessor.RegisterFSAccessor(resources, DefaultRemoteHost, null);
			else
				ProjectFSAccessor.RegisterFSAccessor(resources, ProjectFolder, null);
		}
		if (!keepExisting || !resources.Contains("DeploymentMachine"))
			RemoteFSAccessor.RegisterFSAccessor(resources, EffectiveHostSettings, "DeploymentMachine");
		if (pathTransformer != null)
			resources[ModelTransformerKeys.DefaultPathTransformer] = pathTransformer;
		else if (!keepExisting)
			resources.Remove(ModelTransformerKeys.DefaultPathTransformer);
	}
}
