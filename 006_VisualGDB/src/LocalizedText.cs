/// <summary>
/// A pair of localized strings: a title and its description.
/// </summary>
public struct LocalizedText
{
    public string Title;
    public string Description;
}
