/// <summary>
/// How much detail a line written to the host's log carries.
/// </summary>
public enum LogVerbosity
{
    Normal,
}
