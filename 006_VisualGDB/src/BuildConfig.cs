/// <summary>
/// A command argument the root node of a CMake project tree takes besides the command IDs:
/// Default asks the project to save the settings it still holds unsaved.
/// </summary>
internal enum BuildConfig
{
	Default,
}
