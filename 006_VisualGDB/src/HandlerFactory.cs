/// <summary>
/// Makes the tree node of each item of a kernel project's tree (named apart from the CMake
/// project's HandlerFactory).
/// </summary>
internal partial class KernelNodeFactory : IProjectBuilder<KernelProject>
{
  /// <summary>
  /// The explicit interface member forwards to CreateHandler, so building through IProjectBuilder
  /// and calling CreateHandler directly give the same node.
  /// </summary>
  IProjectNode2 IProjectBuilder<KernelProject>.Build(KernelProject project, BuildRequest3 request) => CreateHandler(project, request);

  /// <summary>
  /// The request's runtime type picks the node: each check tries one type with "as" and returns on
  /// the first match, so the order counts only if a request fits more than one of these types.
  /// </summary>
  public IProjectNode2 CreateHandler(KernelProject project, BuildRequest3 request)
  {
    ItemNode itemNode = request as ItemNode;
    if (itemNode != null)
    {
      return new KernelTargetNode(project, itemNode, false);
    }

    SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode fileNode = request as SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FileNode;
    if (fileNode != null)
    {
      // File, filter and folder nodes also get this factory, unlike the other node kinds.
      return new LeafHandler(project, fileNode, this);
    }

    SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FilterCategoryNode filterNode = request as SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FilterCategoryNode;
    if (filterNode != null)
    {
      return new ProjectFolderTree(project, filterNode, this);
    }

    SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FolderGroupNode folderNode = request as SourceNodeBase<KernelProject, ProjectImageList.ImageIndex, ItemNode>.FolderGroupNode;
    if (folderNode != null)
    {
      return new RangeHandler(project, folderNode, this);
    }

    ReferenceListNode referenceListNode = request as ReferenceListNode;
    if (referenceListNode != null)
    {
      return new ReferencedKernelNode(project, referenceListNode);
    }

    ModuleReferenceNode moduleReferenceNode = request as ModuleReferenceNode;
    if (moduleReferenceNode != null)
    {
      return new ModulesNode(project, moduleReferenceNode);
    }

    KernelReleaseNode releaseNode = request as KernelReleaseNode;
    if (releaseNode != null)
    {
      return new SequenceHandler(project, releaseNode);
    }

    // A request of any other type, or a null request, gets null rather than an exception, so
    // callers must check the result.
    return null;
  }
}
