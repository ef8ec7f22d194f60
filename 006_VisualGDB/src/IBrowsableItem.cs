/// <summary>
/// A project tree item whose properties the browse window can show; the item builds its own browse object.
/// </summary>
public interface IBrowsableItem
{
}
