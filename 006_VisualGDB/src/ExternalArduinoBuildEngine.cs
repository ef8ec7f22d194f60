using System;
using System.IO;
using System.Threading;
using VisualGDB.Backend;
using ZalmeZa.Commands;

/// <summary>
/// Builds an Arduino project by running the Arduino command-line builder on the sketch (the
/// command the build subsystem makes), then, when the project asks for it and the platform has
/// an mkspiffs tool, the SPIFFS image of the data folder. Clean removes the build output folder.
/// </summary>
class ExternalArduinoBuildEngine : BuildInstanceBase, BuildRunner, IDisposable
{
	readonly ArduinoBuildSubsystem _Subsystem;

	public ExternalArduinoBuildEngine(ProjectContext4 context, ArduinoBuildSubsystem subsystem)
		: base(context)
	{
		_Subsystem = subsystem;
	}

	public bool Build(bool rebuildAll, EventWaitHandle cancelRequested)
	{
		if (rebuildAll && !Clean(cancelRequested))
			return false;

		var command = _Subsystem.CreateBuildCommand(Services);
		if (!Services.ExecuteCommand(command, BuildCommandKind.Build, VisualGDBExtensibility.CommandFlags.None, true))
			return false;

		if (_Subsystem.Settings.AutoBuildSPIFFSPartition)
		{
			var spiffs = _Subsystem.GetSpiffsInfo(Services);
			if (spiffs.IsUsable)
			{
				if (cancelRequested != null && cancelRequested.WaitOne(0))
					return false;
				if (!Services.ExecuteCommand(spiffs.CreateMkspiffsCommand(), BuildCommandKind.Build, VisualGDBExtensibility.CommandFlags.None, true))
					return false;
			}
		}
		return true;
	}

	public bool Clean(EventWaitHandle cancelRequested)
	{
		string outputDir = Services.ExecutablePath;
		if (string.IsNullOrEmpty(outputDir) || !Directory.Exists(outputDir))
			return true;
		try
		{
			Directory.Delete(outputDir, true);
			return true;
		}
		catch (Exception ex)
		{
			Services.WriteLine("Failed to delete " + outputDir + ": " + ex.Message, OutputLineType.Error);
			return false;
		}
	}

	public void Dispose()
	{
	}
}
