/*
 * Tree node for a CMake target entry; it sends deployment and role changes to the shared project
 * service and accepts drops only of targets with the same owner.
 */
using System.Collections.Generic;
using System.Linq;
using TargetEntry = SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.Entry;

class CMakeTarget : GenericExpandableNodeItem<ProjectBase, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>, ISketchTab
{
	public CMakeTarget(ProjectBase sps, TargetEntry root, HierarchyOptions options) 
		: base(sps, root, options)
	{
	}

	/// <summary>
	/// Decided by the service for this node's entry.
	/// </summary>
	protected override bool IsEnabled => _Sps.IsUserProject(_Entry);

	protected override DeploymentSubscription CreateChild(TargetEntry val)
	{
		return _Sps.DeploySpecificTargetAsync(val);
	}

	protected override DeploymentSubscription CreateNamedChild(TargetEntry val, string connectionID)
	{
		return _Sps.DeploySpecificTargetAsync(val, connectionID);
	}

	public override void Rename(string role)
	{
		base.Rename(role);
		// The role change is reported to the service only when the entry's owner is a
		// CMakeFilesItem.
		if (_Entry.Owner is CMakeFilesItem)
			_Sps.OnCMakeTargetRoleChanged(this);
	}

	public ItemState GetDropEffect(IEnumerable<ISketchTab> items)
	{
		if (_Entry.Owner == null)
			return ItemState.Rejected;

		// Rejects if any dropped item is not a CMakeTarget whose entry owner is the same object as
		// this entry's owner.
		if (items.FirstOrDefault(i => !ReferenceEquals((i as CMakeTarget)?.Entry?.Owner, _Entry.Owner)) != null)
			return ItemState.Rejected;

		return ItemState.Accepted;
	}
}
