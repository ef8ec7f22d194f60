/// <summary>
/// A build subsystem that a project can be switched to. A property page hands one to its host to
/// ask for the switch; the host makes it when the edited settings are applied, through
/// CreateSettings (which may ask the user how to set up the new build, and throws
/// OperationCanceledException when the user cancels).
/// </summary>
internal interface IBuildSettingsProvider
{
	VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase CreateSettings(ProjectContext3 context, IProjectConfiguration configuration, GalleRio.IMakeConfiguration makeConfiguration);
}
