/// <summary>
/// An item of a CMake project's tree (the project, a target or a source filter).
/// </summary>
public interface ICMakeProjectItem
{
}
