using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Dravidor;
using MeldeTia.Tools;
using v01 = CMakeServerClient;

abstract class GroupItem<_UnderlyingType> : FileItemBase<_UnderlyingType, ze1, ProjectHost.ImageIndex, v01.Message.Reply.CodeModel.Target> where _UnderlyingType : class
{
	protected GroupItem(ze1 owner, string text, ProjectHost.ImageIndex image, ProjectHost.ImageIndex imageIfExpanded, _UnderlyingType item) : base(owner, text, image, imageIfExpanded, owner.ConfigurationRange, item, false) { }
}

class AdditionalOutputsItem : GroupItem<v01.Message.Reply.CodeModel.ArtifactList>
{
	public AdditionalOutputsItem(ze1 owner, v01.Message.Reply.CodeModel.ArtifactList list) : base(owner, "Additional Outputs", ProjectHost.ImageIndex.Folder_Output_Closed, ProjectHost.ImageIndex.Folder_Output_Open, list)
	{
		AccessStrategy = new ProjectPath($"cmake://{list.RelatedTarget?.FullPath}/outputs");
	}

	protected override string GetProjectLabel(v01.Message.Reply.CodeModel.ArtifactList list) => list.RelatedTarget?.name;

	protected override IEnumerable<BuildRequest3> GetChildItems(v01.Message.Reply.CodeModel.ArtifactList list)
		=> list.Artifacts.Where(a => !a.IsPrimary).Cast<BuildRequest3>();
}

class ReferencesItem : GroupItem<v01.Message.Reply.CodeModel.ReferenceList>, ICommandHandler
{
	public ReferencesItem(ze1 owner, v01.Message.Reply.CodeModel.ReferenceList list) : base(owner, "References", ProjectHost.ImageIndex.Reference, ProjectHost.ImageIndex.Reference, list)
	{
		AccessStrategy = new ProjectPath($"cmake://{list.RelatedTarget?.FullPath}/references");
		_SelectionCallback = this;
	}

	/// <summary>
	/// The handler registers under f1.g, while both handler methods act only on f1.v.
	/// </summary>
	public object CommandKey => f1.g;

	public void ExecuteCommand(EventSender sender, object commandKey)
	{
		switch(commandKey)
		{
			case f1.v:
				_owner.TriggerComObject.ShowCMakeGeneratedReferences(_RepresentedItem.RelatedTarget);
				break;
		}
	}

	public bool? QueryCommandState(object commandKey)
	{
		switch(commandKey)
		{
			case f1.v:
				return true;
			default:
				return null;
		}
	}

	protected override string GetProjectLabel(v01.Message.Reply.CodeModel.ReferenceList list) => list.RelatedTarget?.name;

	protected override IEnumerable<BuildRequest3> GetChildItems(v01.Message.Reply.CodeModel.ReferenceList list)
	{
		var added = _owner.TriggerComObject.TryGetGeneratedReferencesForTarget(list.RelatedTarget);
		if (added == null)
			return list?.References?.ToArray();

		// Otherwise plain references whose full path is in the unified set are dropped, and every
		// generated Configurations value is appended after the remaining ones.
		return (list?.References)
			.EnsureNotNull()
			.Where(r => !added.UnifiedReferences.Contains(r.FullPath))
			.Concat(added.Configurations.Values)
			.ToArray();
	}
}
