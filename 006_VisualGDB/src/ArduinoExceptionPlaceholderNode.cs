/// <summary>
/// Stands in for the library list when loading failed: one error-icon leaf that tells the user to
/// fix build errors and reload, keyed by the LibraryListNode's id.
/// </summary>
class ArduinoExceptionPlaceholderNode : ProjectNodeBase
{
    private LibraryListNode _ErrorNode;

    public ArduinoExceptionPlaceholderNode(ConfiguredProject project, LibraryListNode errorNode)
        : base(project, false)
    {
        this.ItemPath = new FilePath(errorNode.UniqueID);
        MatchesSource(errorNode);
        Metadata = Images.ImageIndex.Error;
        ShortName = "Fix build errors and reload the project.";
    }

    public override bool MatchesSource(object state)
    {
        if (state is LibraryListNode errorNode)
        {
            _ErrorNode = errorNode;
            return true;
        }
        return false;
    }
}
