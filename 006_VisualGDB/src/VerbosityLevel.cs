/// <summary>
/// Log verbosity from None through Normal to Verbose, zero to two.
/// </summary>
public enum VerbosityLevel
{
    None = 0,
    Normal = 1,
    Verbose = 2,
}
