/// <summary>
/// The source descriptor that a lookup source (ILookupSource) hands out beside its name. No
/// caller reads anything from it yet.
/// </summary>
internal class SourceInfo
{
}
