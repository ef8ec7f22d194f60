/// <summary>
/// The extended interface of a project that stands under an IDE project node.
/// </summary>
public interface IUnderlyingProjectEx
{
}
