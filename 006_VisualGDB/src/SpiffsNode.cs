/// <summary>
/// Tree node for a SPIFFS partition, built over the builder's SpiffsSource with no children and
/// labelled "SPIFFS Partition" with its own icons; the builder itself is kept in Partition.
/// </summary>
class SpiffsNode : SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.VirtualNode
{
    public ArduinoBuildSubsystem.SpiffsImageBuilder Partition;

    public SpiffsNode(ArduinoBuildSubsystem.SpiffsImageBuilder partition)
        : base(partition.SpiffsSource, (BuildRequest3[])null, (IItemExpandable)null)
    {
        Partition = partition;
        Label = "SPIFFS Partition";
        OverlayIcon = Images.ImageIndex.File_Generic;
        CustomIcon = Images.ImageIndex.Tree;
    }
}
