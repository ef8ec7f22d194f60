/// <summary>
/// Struct holding a single string, Text.
/// </summary>
internal struct WrappedString
{
    public string Text;
}
