/// <summary>
/// Holds a tool's BSPEngine.ToolFlags together with a display caption.
/// </summary>
public class BuildToolInfo
{
    public BSPEngine.ToolFlags ToolFlags;
    public string Caption;
}
