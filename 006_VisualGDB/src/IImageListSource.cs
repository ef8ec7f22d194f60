/// <summary>
/// A project that supplies the image list its tree nodes' icons come from.
/// </summary>
public interface IImageListSource
{
}
