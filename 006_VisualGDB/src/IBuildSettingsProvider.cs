/// <summary>
/// A build subsystem that a project can be switched to. A property page hands one to its host to
/// ask for the switch; the host makes it when the edited settings are applied.
/// </summary>
internal interface IBuildSettingsProvider
{
}
