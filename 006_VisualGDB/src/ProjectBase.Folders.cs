/// <summary>
/// The folders of the file system that a project tree shows as they are on disk (or on the
/// remote host): their nodes are listed from the project's file system.
/// </summary>
internal partial class ProjectBase
{
	/// <summary>
	/// Lists the folder of the node (its subfolders and files, through the project's remote file
	/// system when it has one) and sets them as the node's children. A node just added is listed in
	/// the background; an existing node that is refreshed is listed at once.
	/// </summary>
	public void AddLocalLocation<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode node, bool inBackground) where _IconIndexType : struct where _TargetType : INamedResource
	{
		if (node == null)
			return;
		var collector = new SourceFileCollector(RemoteFileSystem, ActiveContext);
		if (inBackground)
			collector.LoadItems(new[] { node });
		else
			collector.LoadItem(node);
	}
}
