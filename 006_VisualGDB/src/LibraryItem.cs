using System;

class LibraryItem : BuildTargetNode
{
    public readonly LibraryInfo Library;
    public LibraryInfo a => Library;

    /// <summary>
    /// The library's source directory, that the library's files are kept relative to (files
    /// outside it come out with a leading "..").
    /// </summary>
    public DebugContext SourceDirectory => new DebugContext(Library.Definition?.SourceDirectory, ItemSortOrder.c);

    public LibraryItem(SourcesInfo sources, BuildGraph.BuildNode node, bool isLegacy)
        : base(sources, node)
    {
        // Throws if the node's graph is not a LibraryInfo, so Library is never null afterwards.
        this.Library = node.Graph as LibraryInfo ?? throw new Exception("Failed to locate the library extension object");
        DisplayName = Library?.Definition?.Name;
        Icon = isLegacy ? Images.ImageIndex.Chip : Images.ImageIndex.Package;
    }
}
