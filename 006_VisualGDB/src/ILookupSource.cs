/// <summary>
/// Supplies a SourceInfo and a name for lookups.
/// </summary>
internal interface ILookupSource
{
    SourceInfo GetSource();
    string GetName();
}
