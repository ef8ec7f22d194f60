using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// The state an ESP-IDF project keeps beside the CMake engine: its ESP-IDF settings, the
/// ESP-IDF model of the last load, the partition table node, and the names of the files it
/// keeps in the build directory and looks for in components; erasing the flash memory of the
/// device (IFlagHolder.ClearFlags).
/// </summary>
internal partial class EspIdfCMakeSubsystem
{
	/// <summary>The file in the build directory that records the IDF_PATH of the last configure.</summary>
	const string m = "VisualGDB-IDF_PATH.txt";

	/// <summary>The subdirectory of a component that holds its unit tests.</summary>
	const string d = "test";

	/// <summary>The ESP-IDF settings of the project (checkout, COM port, enabled unit tests...).</summary>
	readonly CMakeBuildSubsystemSettings.ESPIDFSettings b1;

	/// <summary>Set by the constructor; nothing reads it yet.</summary>
	bool v1;

	/// <summary>The ESP-IDF model of the last load (ProjectModel).</summary>
	g81 l;

	/// <summary>The partition table node of the tree; reloaded when the file watcher stops.</summary>
	PartitionTableItem g;

	/// <summary>Erases the flash memory of the device (the erase_flash target of ESP-IDF).</summary>
	public void ClearFlags()
	{
		RunBuild(CodeModel?.AllTargets?.FirstOrDefault(t => t.Info.name == "erase_flash") ?? throw new System.Exception("Failed to locate the 'erase_flash' target"), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, true, false);
	}
}
