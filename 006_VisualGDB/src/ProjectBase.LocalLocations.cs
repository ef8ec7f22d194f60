using MeldeTia.Tools;

internal abstract partial class ProjectBase
{
	/// <summary>
	/// Fills a folder node of the project tree with what its directory holds, through the project's
	/// file index and active context: in the background (the node updates on the calling thread's
	/// dispatcher when the listing is done) or, with inBackground false, right away on this thread,
	/// as a refresh after the folder changed on disk needs.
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
