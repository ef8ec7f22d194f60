/// <summary>
/// A node of the project tree as dragged or selected; a drop target checks the kinds it takes.
/// </summary>
public interface IBrowseNode
{
}
