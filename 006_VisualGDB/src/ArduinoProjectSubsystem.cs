using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

/// <summary>
/// The project subsystem of Arduino projects. Sketches are built on this machine by the Arduino
/// build subsystem, so there is no build host, nothing to transfer and no toolchain to switch;
/// the subsystem names the main sketch and works out how the serial terminal resets the board.
/// </summary>
internal class ArduinoProjectSubsystem : IRemoteSession, IResourceHolder, IDisposable
{
	readonly ProjectInfo2 _Project;
	readonly ArduinoProjectSubsystemSettings _Settings;
	readonly DeploymentStage _Stage;
	bool _IsDisposed;

	public ArduinoProjectSubsystem(ProjectInfo2 project, DeploymentStage stage)
	{
		_Project = project;
		_Stage = stage;
		_Settings = project?.ProjectConfiguration.Project as ArduinoProjectSubsystemSettings
			?? throw new Exception("Invalid VisualGDB settings - expected " + typeof(ArduinoProjectSubsystemSettings).Name);
	}

	public ArduinoProjectSubsystemSettings Settings => _Settings;

	/// <summary>The main sketch file, as the project mode settings name it.</summary>
	public string ProjectName => _Settings.ProjectModeSettings?.MainSketchFile;

	/// <summary>Sketches are built where they are, so there is no remote project path.</summary>
	public string ProjectPath => null;

	public RemoteHostSettings HostSettings => null;
	public RemoteHostSettings ActiveHostSettings => null;
	public bool IsConnected => false;
	public bool IsBusy => false;
	public bool IsDisposed => _IsDisposed;

	public void Connect(VariableManager variables, bool interactive, out bool changed)
	{
		// Local sketches need no path updates.
		changed = false;
	}

	/// <summary>Nothing is transferred before an Arduino build.</summary>
	public ComponentBase Resolve(ProjectContext4 context) => new NoOpResource();

	public void Deploy(RemoteHostSettings settings, VariableManager variables, SourceDirMapping mapping, VisualGDBPropertySheet[] propertySheets)
	{
		// Local builds need no source directory mappings.
	}

	public void Sync(TestFrameworkInfo framework, SourceDirMapping mapping)
	{
		// The test framework is compiled into the sketch from its local directory.
	}

	public void Apply(IDataSink sink)
	{
		SubsystemRegistrar.RegisterPathMapping(sink);
	}

	public void Build(ProjectContext4 context, ProjectContext3.IToolchainRegistrar registrar, ManagedToolchain toolchain)
	{
		throw new ProjectOperationException("Arduino projects take their toolchain from the selected board and platform");
	}

	public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 context) => new ISettingsResolver[0];

	public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 context) => new IProjectTargetResolver[0];

	public IBuildContext2 Query(ProjectContext4 context, object argument) => null;

	public void Dispose()
	{
		_IsDisposed = true;
	}

	/// <summary>
	/// The sequence the raw serial terminal plays on the control lines to restart the board (see
	/// RawTerminalToolControl.ResetTarget). Boards with the ESP auto-reset circuit restart when RTS
	/// pulls EN low while DTR keeps the boot pin high; the other boards restart on a DTR pulse.
	/// Null when the board's variables are unknown.
	/// </summary>
	public static string GetTerminalResetSequence(ArduinoProjectIDEInfo info)
	{
		var variables = info?.ArduinoVariables?.ToDictionary();
		if (variables == null)
			return null;

		string mcu, resetMethod;
		variables.TryGetValue("build.mcu", out mcu);
		variables.TryGetValue("upload.resetmethod", out resetMethod);
		bool esp = (mcu != null && mcu.StartsWith("esp", StringComparison.InvariantCultureIgnoreCase)) ||
			(resetMethod != null && resetMethod != "ck" && resetMethod != "none");
		if (esp)
			return "!DTR;RTS;WAIT;!RTS";
		return "DTR;WAIT;!DTR";
	}
}
