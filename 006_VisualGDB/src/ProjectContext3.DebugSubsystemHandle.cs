using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The embedded debug subsystem as the property pages find it through TryGetGlobalData.
/// </summary>
internal partial class ProjectContext3
{
	DebugSubsystemHandle embeddedDebugSubsystem;

	/// <summary>
	/// The embedded debug subsystem handle for a configuration debugged with embedded debug
	/// settings (made on first use); null for other debug subsystems.
	/// </summary>
	DebugSubsystemHandle EmbeddedDebugSubsystem
	{
		get
		{
			if (embeddedDebugSubsystem == null && ProjectConfiguration.Debug is EmbeddedDebugSubsystemSettings)
				embeddedDebugSubsystem = new DebugSubsystemHandle();
			return embeddedDebugSubsystem;
		}
	}
}
