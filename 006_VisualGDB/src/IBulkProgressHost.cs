/// <summary>
/// A host that can show the progress of a long operation made of the given stages (a console
/// prints them, a window lists them) when no build task is running to report it.
/// </summary>
public interface IBulkProgressHost
{
    IBuildTask GetBulkOperationProgressAdapter(string[] stages);
}
