using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Wizard.Linux;

/// <summary>
/// What the custom kernel project wizard collects, page by page, and the project settings made
/// from it.
/// </summary>
internal class KernelWizardSettings
{
	/// <summary>Which kernel sources are listed in the new project.</summary>
	public enum KernelSourceImportMode
	{
		ImportNothing,
		ImportEntireKernel,
		ImportKernelWithoutDrivers,
		/// <summary>The user picks the directories to list.</summary>
		BringYourOwn,
	}

	/// <summary>Where the kernel sources are and how much of them to list.</summary>
	public class SourceSettings
	{
		public KernelSourceImportMode ImportMode;
		/// <summary>The source directory on the build machine.</summary>
		public string TargetDirectory;
	}

	/// <summary>The project directory; the wizard may move it.</summary>
	public string ExportedDirectory;
	/// <summary>Create a project of the advanced kernel project type instead of a VC++ project.</summary>
	public bool UseAdvancedSettings;

	public KnownKernelTarget TargetSettings;
	public KernelTargetSettings TargetSourceSettings;
	public SourceSettings KernelSourceSettings;
	public LinuxSourceDispositionSettings VisualKernelImportedSourceFiles;
	/// <summary>How GDB reaches the kernel, as the debug settings page gives it.</summary>
	public KernelConnectionSettings DebugSettings;
	public LinuxWizardCompletionResult Result;

	/// <summary>
	/// The project settings of the new kernel project: the machines and the source access from the
	/// wizard pages, a custom kernel build with the chosen cross-compiler, and the debug settings.
	/// </summary>
	public VisualGDBProjectSettings2 ExportProjectSettings()
	{
		VisualGDBProjectSettings2 result = new VisualGDBProjectSettings2();
		result.Project = new LinuxKernelProjectSubsystemSettings
		{
			KernelDebugHost = TargetSourceSettings.TargetHost,
			BuildHost = TargetSourceSettings.BuildHost,
			MainSourceTransferCommand = VisualKernelImportedSourceFiles.SourceTransferRecord,
			MountInfo = VisualKernelImportedSourceFiles.MountRecord,
			DirectAccessDirectory = VisualKernelImportedSourceFiles.RemoteDirectoryForDirectAccess,
		};
		result.Build = new CustomLinuxKernelBuildSubsystemSettings
		{
			CrossCompilationSettings = TargetSourceSettings.CrossCompilation,
		};
		result.Debug = new LinuxKernelDebugSubsystemSettings
		{
			KernelConnection = DebugSettings,
			GDBCommandTemplate = TargetSourceSettings.GdbAction,
			AdditionalGDBSettings = new VisualGDBProjectHelpers.GDBSettings
			{
				UseRelativePathsOnly = true,
				EnableSmartStepping = true
			}
		};
		return result;
	}
}
