/// <summary>
/// The navigation commands a project tree node can take: go to the statement that defines the
/// node's object (e.g. the add_executable() of a CMake target).
/// </summary>
internal enum NavigationCommand
{
	GoToDefinition,
}
