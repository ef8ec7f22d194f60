/// <summary>
/// The commands of the IDE's own menus that a node of a project tree can take for its file or
/// target: compiling one file, and starting the target with or without the debugger.
/// </summary>
internal enum FileCommandIds
{
	Compile,
	Debug,
	StartWithoutDebugging,
}
