/// <summary>
/// New-project wizard for ESP-IDF projects: ESP-IDF is one of the frameworks of an embedded target, so it
/// runs the embedded project wizard, where the framework is chosen with the device.
/// </summary>
public class EspIdfProjectSettings : EmbeddedProjectWizard
{
}
