/// <summary>
/// Project tree node with a settable tag, a label, a parent path, a category, an observable child
/// collection, metadata, a command context and a decoration, plus a Validate step that returns a
/// browse object.
/// </summary>
public interface IProjectNode2
{
    object Tag { get; set; }

    string Label { get; }

    SourcedPath Parent
    {
        get;
    }

    ItemCategory Source
    {
        get;
    }

    System.Collections.ObjectModel.ObservableCollection<IProjectNode2> Items { get; }

    OptionalInt Metadata
    {
        get;
    }

    CommandHandlerBase Context
    {
        get;
    }

    BrowseObjectBase Validate();

    Decoration Toolchain { get; }
}
