/// <summary>
/// New-project wizard for mbed projects: mbed is one of the frameworks of an embedded target, so it
/// runs the embedded project wizard, where the framework is chosen with the device.
/// </summary>
public class MbedProjectSettings : EmbeddedProjectWizard
{
}
