using System;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Base of a project's debug subsystem instance (local, remote...): it is made from the debug
/// settings of the configuration, which the derived subsystem reads when it starts a session.
/// </summary>
public abstract class DebugSubsystem
{
	/// <summary>The debug settings the subsystem was made from.</summary>
	public readonly DebugSubsystemSettingsBase Settings;

	protected DebugSubsystem(DebugSubsystemSettingsBase settings)
	{
		Settings = settings ?? throw new ArgumentNullException(nameof(settings));
	}

	public override string ToString() => GetType().Name + " (" + Settings.GetType().Name + ")";
}
