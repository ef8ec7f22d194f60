/// <summary>
/// Mutable key-value pair of strings.
/// </summary>
public struct NamePair
{
    public string Key;
    public string Value;
}
