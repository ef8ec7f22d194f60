/// <summary>
/// Mutable struct holding a single Enabled flag, which defaults to false.
/// </summary>
public struct FlagHolder
{
    public bool Enabled;
}
