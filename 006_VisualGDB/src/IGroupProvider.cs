/// <summary>
/// Supplies the content source that stands for one group.
/// </summary>
public interface IGroupProvider
{
    IContentSource GetGroup();
}
