/// <summary>
/// New-project wizard for Arduino projects: Arduino is one of the frameworks of an embedded target, so it
/// runs the embedded project wizard, where the framework is chosen with the device.
/// </summary>
public class ArduinoProjectSettings : EmbeddedProjectWizard
{
}
