/// <summary>
/// A project tree node that accepts new items (its add-item handler).
/// </summary>
public interface Decoration
{
}
