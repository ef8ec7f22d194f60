/// <summary>
/// Resolves the terminal settings of a device for a project.
/// </summary>
public class TerminalSettingsResolver
{
}
