using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using ZalmeZa.Commands;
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
	EspIdfCMakeProjectModel l;

	/// <summary>The partition table node of the tree; reloaded when the file watcher stops.</summary>
	PartitionTableItem g;

	/// <summary>Set by InvalidateModel: the next Reload configures from scratch.</summary>
	bool _FullRescanPending;

	/// <summary>
	/// Loads the project again after its CMake files changed (a component was added or removed):
	/// CMake configures again and the tree is rebuilt from what it reports.
	/// </summary>
	public void Reload()
	{
		bool fullRescan = _FullRescanPending;
		_FullRescanPending = false;
		ReloadCodeModel(fullRescan);
	}

	/// <summary>
	/// The loaded model no longer matches the project (unit tests were enabled for a component):
	/// the next Reload deletes the CMake cache so that the configure starts from scratch.
	/// </summary>
	public void InvalidateModel()
	{
		_FullRescanPending = true;
	}

	/// <summary>A path as the build sees it, as a project path (local and build-machine forms).</summary>
	public FilePath MapPath(string path) => GetFilePath(path);

	/// <summary>Erases the flash memory of the device (the erase_flash target of ESP-IDF).</summary>
	public void ClearFlags()
	{
		RunBuild(CodeModel?.AllTargets?.FirstOrDefault(t => t.Info.name == "erase_flash") ?? throw new System.Exception("Failed to locate the 'erase_flash' target"), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, true, false);
	}
}
