using System;

class LibraryItem : BuildTargetNode
{
    public readonly LibraryInfo Library;
    public LibraryInfo a => Library;

    public LibraryItem(SourcesInfo sources, BuildGraph.BuildNode node, bool isLegacy)
        : base(sources, node)
    {
        // Throws if the node's graph is not a LibraryInfo, so Library is never null afterwards.
        this.Library = node.Graph as LibraryInfo ?? throw new Exception("Failed to locate the library extension object");
        DisplayName = Library?.Definition?.Name;
        Icon = isLegacy ? Images.ImageIndex.Chip : Images.ImageIndex.Package;
    }
}
