/// <summary>
/// Mutable struct that pairs a text with an integer count.
/// </summary>
public struct TextCount
{
    public string Text;
    public int Count;
}
