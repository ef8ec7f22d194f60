/*
 * Holds every value the kernel module wizard collects and converts it into project settings.
 * BuildProjectSettings combines the host, source disposition and connection values into build,
 * project and debug subsystem settings.
 */
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Wizard.Linux;
using MeldeTia.Tools;

internal class WizardState
{
	public enum SetupMode
	{
		Generated,
		Imported
	}

	public SetupMode Origin;

	public string ProjectDirectory;

	public KnownKernelTarget TargetKernel;

	public KernelTargetSettings HostSettings;

	public KernelConnectionSettings ConnectionSettings;

	public LinuxSourceDispositionSettings SourceDisposition;

	public LinuxWizardCompletionResult CompletionResult;

	public LinuxImportedProjectSettings ImportedProjectSettings;

	public VisualGDB.Wizard.ProjectTemplate ProjectTemplate;

	public bool UseAdvancedSubsystem;

	/// <summary>
	/// Reads HostSettings, SourceDisposition and ConnectionSettings, so callers must set these
	/// first.
	/// </summary>
	public VisualGDBProjectSettings2 BuildProjectSettings(string projectDirectory)
	{
		VisualGDBProjectSettings2 visualGDBProjectSettings = new VisualGDBProjectSettings2();
		LinuxKernelModuleBuildSubsystemSettings linuxKernelModuleBuildSubsystemSettings =
			new LinuxKernelModuleBuildSubsystemSettings
			{
				MakeCommandTemplate = new CommandLineAction
				{
					Command = "make"
				},
				MakeFilePathRelativeToSourceDir = "Makefile",
				KernelHeaderDirectory = HostSettings.ConfigPath
			};
		// The kernel version is copied only from configured host settings; otherwise the default
		// version is stored.
		linuxKernelModuleBuildSubsystemSettings.KernelVersion = (HostSettings.IsConfigured ? HostSettings.KernelVersionInfo : default(KernelVersion));
		linuxKernelModuleBuildSubsystemSettings.CrossCompilationSettings = HostSettings.CrossCompilation;
		visualGDBProjectSettings.Project = new LinuxKernelProjectSubsystemSettings
		{
			KernelDebugHost = HostSettings.TargetHost,
			BuildHost = HostSettings.BuildHost,
			MainSourceTransferCommand = SourceDisposition.SourceTransferRecord,
			MountInfo = SourceDisposition.MountRecord,
			DirectAccessDirectory = SourceDisposition.RemoteDirectoryForDirectAccess,
			SkipBuildIfNoSourceFilesChanged = false
		};
		visualGDBProjectSettings.Build = linuxKernelModuleBuildSubsystemSettings;
		// A non-empty display name switches the build from a header directory to a reference to a
		// custom kernel project, stored relative to projectDirectory.
		if (!string.IsNullOrEmpty(HostSettings.DisplayName))
		{
			((LinuxKernelModuleBuildSubsystemSettings)visualGDBProjectSettings.Build).KernelHeaderDirectory = null;
			((LinuxKernelModuleBuildSubsystemSettings)visualGDBProjectSettings.Build).CustomKernelProjectReference = PathUtils.GetRelativePath(projectDirectory, HostSettings.DisplayName, false);
		}
		visualGDBProjectSettings.Debug = new LinuxKernelDebugSubsystemSettings
		{
			KernelConnection = ConnectionSettings,
			GDBCommandTemplate = HostSettings.GdbAction,
			AdditionalGDBSettings = new VisualGDBProjectHelpers.GDBSettings
			{
				UseRelativePathsOnly = true,
				EnableSmartStepping = true
			}
		};
		// Connections based on EDP get printk hooking turned off in the debug session settings.
		if (ConnectionSettings is KernelConnectionSettings.EDPBased)
		{
			((LinuxKernelDebugSubsystemSettings)visualGDBProjectSettings.Debug).SessionSettings.HookPrintk = false;
		}
		return visualGDBProjectSettings;
	}
}
