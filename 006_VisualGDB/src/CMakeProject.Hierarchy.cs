using System;
using System.IO;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// What the project hierarchy reads of a CMake project beyond ProjectBase: its GUID and how far
/// loading its code model has come (the project's own state, which ProjectStateChanged reports);
/// the start of its configurations (a debug session of the startup target, or its run without the
/// debugger).
/// </summary>
internal partial class CMakeProject : IDebugLauncher
{
	public override Guid GetProjectGuid() => ProjectGuid;

	/// <summary>Loading while CMake configures, failed with the last error, finished with nothing to show once the code model is loaded.</summary>
	public override ProjectLoadStatus GetLoadStatus()
	{
		string name = Path.GetFileNameWithoutExtension(ProjectFilePath);
		switch (_Status.ModelState)
		{
			case BuildMode.a:
				return new ProjectLoadStatus(false, false, new BasicStatusMessage("Loading " + name + "...", -1.0));
			case BuildMode.b:
				return new ProjectLoadStatus(true, true, new BasicStatusMessage(StatusReportType.Error, "Failed to load " + name + (_LastError == null ? "" : ": " + _LastError.Message), _LastError));
			default:
				return new ProjectLoadStatus(true, false, null);
		}
	}

	void IDebugLauncher.k_6(BuildConfiguration configuration, bool noDebug) => StartDebuggingWithOptions(GetConfiguration(configuration), false, noDebug, null);

	bool IDebugLauncher.j1_2(BuildConfiguration configuration) => IsCMakeConfiguration(GetConfiguration(configuration));
}
