using VisualGDB.Backend.Subsystems;

/// <summary>
/// What a build step reports of its current settings: the tool flags and, where the build files
/// state it, the kind of target they produce.
/// </summary>
public class ToolFlagsResult
{
	public BSPEngine.ToolFlags ToolFlags;
	public ProjectTargetType TargetType;
}
