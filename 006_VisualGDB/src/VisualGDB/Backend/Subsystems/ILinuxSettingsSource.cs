namespace VisualGDB.Backend.Subsystems
{
    /// <summary>
    /// Marks the project settings of the subsystems whose project lives on or builds for a Linux
    /// side (Linux, kernel, embedded and external embedded projects). Callers use it only as a
    /// base type; it adds no members.
    /// </summary>
    public interface ILinuxSettingsSource
    {
    }
}
