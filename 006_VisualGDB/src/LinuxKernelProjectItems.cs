using System.Collections.Generic;
using BuildTarget = BuildRequest3;

/// <summary>
/// Shared base for kernel-project container nodes; every subclass gets a fresh KernelNodeFactory and
/// passes false as the final base flag.
/// </summary>
internal abstract class ContainerNodeBase<_UnderlyingType> : GroupNodeBase<_UnderlyingType, KernelProject, ProjectImageList.ImageIndex, ItemNode> where _UnderlyingType : class
{
	protected ContainerNodeBase(KernelProject project, string name, ProjectImageList.ImageIndex closedIcon, ProjectImageList.ImageIndex openIcon, _UnderlyingType underlying) : base(project, name, closedIcon, openIcon, new KernelNodeFactory(), underlying, false)
	{
	}
}

///<summary>Represents "References" folder inside kernel projects</summary>
internal class ReferencedKernelNode : ContainerNodeBase<ReferenceListNode>
{
	/// <summary>
	/// The node text is "Referenced Kernel" here, but GetDisplayName below shows "References".
	/// </summary>
	public ReferencedKernelNode(KernelProject project, ReferenceListNode source) : base(project, "Referenced Kernel", ProjectImageList.ImageIndex.Reference, ProjectImageList.ImageIndex.Reference, source) {ItemPath = new FilePath("vkrnl://references");}

	protected override string GetName(ReferenceListNode source) => "References";

	/// <summary>
	/// Yields nothing when the source has no kernel or the kernel has no release, so the folder
	/// shows up empty instead of throwing.
	/// </summary>
	protected override IEnumerable<BuildTarget> LoadChildren(ReferenceListNode source)
	{
		if (source.Source?.ReferencedRelease != null)
			yield return source.Source.ReferencedRelease;
	}
}
