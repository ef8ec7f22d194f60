/// <summary>
/// A node of a sketch or CMake project tree as dragged or selected; a drop target checks the kinds it takes.
/// </summary>
public interface ISketchTab
{
}
