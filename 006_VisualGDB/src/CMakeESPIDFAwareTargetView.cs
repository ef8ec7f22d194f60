/*
 * Provides pages for groups of ESP-IDF targets and for components that are still loading.
 * IdfGroupPage lists a group's pending component names ahead of its visible targets. In custom
 * component groups it also lets the user add a new or an existing component through
 * EspIdfComponentManager. PendingComponentPage is a placeholder labelled "(loading...)" that
 * refuses every selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using static CMakeServerClient.Message.Reply;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

class IdfGroupPage : GroupItem<TargetGroup>
{
	/// <summary>
	/// OtherTarget groups use plain folder icons; every other group type uses component folder
	/// icons.
	/// </summary>
	public IdfGroupPage(CMakeProjectNode project, TargetGroup group)
		: base(project, group.Title,
			group.Type == TargetType.OtherTarget ? ProjectIcons.ImageIndex.Folder : ProjectIcons.ImageIndex.ComponentFolder,
			group.Type == TargetType.OtherTarget ? ProjectIcons.ImageIndex.FolderOpen : ProjectIcons.ImageIndex.ComponentFolderOpen,
			group)
	{
		ItemPath = new ProjectPath(group.UniqueID);
		CommandHandler = new GroupCommandHandler(this);
	}

	protected override string GetGroupTitle(TargetGroup group)
	{
		// Only OtherTarget groups are titled "Targets"; every other type is titled "Components".
		if (group.Type != TargetType.OtherTarget)
			return "Components";
		return "Targets";
	}

	protected override IEnumerable<BuildRequest3> GetChildItems(TargetGroup group)
	{
		// Pending component names come first as placeholder items, followed by the group's targets
		// not marked hidden.
		return group.ComponentNames.EnsureNotNull()
			.Select(name => (BuildRequest3)new PendingComponentItem(name))
			.Concat(group.Targets.Where(IsTargetVisible).Cast<BuildRequest3>());
	}

	public override bool AcceptSelection(object value)
	{
		return base.AcceptSelection(value);
	}

	private bool IsTargetVisible(CodeModel.Target target)
	{
		// A target with no target info counts as visible, because null != true.
		return Context.TargetManager.GetTargetInfo(target)?.IsHidden != true;
	}

	class GroupCommandHandler : ICommandHandler
	{
		private readonly IdfGroupPage _Page;

		public GroupCommandHandler(IdfGroupPage page)
		{
			_Page = page;
		}

		public object DefaultValue => ProjectDisplayMode.Grouped;

		public void ApplyChange(EventSender sender, object value)
		{
			// Only the two component commands act; true is passed for NewComponent and false for
			// ExistingComponent.
			if (value is StandardCommand command && (command == StandardCommand.NewComponent || command == StandardCommand.ExistingComponent))
				(_Page.Context.TargetManager as EspIdfComponentManager)?.AddComponent(command == StandardCommand.NewComponent);
		}

		public bool? EvaluateCondition(object condition)
		{
			if (condition is StandardCommand command && (command == StandardCommand.NewComponent || command == StandardCommand.ExistingComponent))
				return _Page.Data.Type == TargetType.CustomComponent;
			return null;
		}
	}
}

class PendingComponentPage : FileItemBase
{
	public PendingComponentPage(CMakeProjectNode project, PendingComponentItem component) : base(project, false)
	{
		ItemPath = new ProjectPath(component.UniqueID);
		Text = component.Name + " (loading...)";
		Image = ProjectIcons.ImageIndex.Package;
	}

	/// <summary>
	/// Always refusing keeps the placeholder from binding to any data until the real component page
	/// replaces it.
	/// </summary>
	public override bool AcceptSelection(object value)
	{
		return false;
	}
}
