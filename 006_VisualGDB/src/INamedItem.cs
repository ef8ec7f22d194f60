/// <summary>
/// Anything that has a display name.
/// </summary>
public interface INamedItem
{
    string DisplayName
    {
        get;
    }
}
