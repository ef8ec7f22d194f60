/// <summary>
/// A tree item made from the CMake code model (a project or a source filter).
/// </summary>
public interface ICodeModelItem
{
}
