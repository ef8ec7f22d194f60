/// <summary>
/// Tree-node base for a configured project. It passes a new ExpandOptions to the base constructor,
/// and ExpandOptions builds each node by calling the project's CreateTreeNode.
/// </summary>
internal abstract class ProjectNodeBase : SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>
{
    protected ProjectNodeBase(ConfiguredProject project, bool singleChild = true) : base(project, new ExpandOptions(), singleChild) { }
}

internal class ExpandOptions : IProjectBuilder<ConfiguredProject>
{
    public IProjectNode2 Build(ConfiguredProject project, BuildRequest3 request)
    {
        return project.CreateTreeNode(request, this);
    }
}
