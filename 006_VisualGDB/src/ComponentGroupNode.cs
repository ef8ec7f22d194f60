/*
 * Shows a group folder of an ESP-IDF CMake project tree and handles the commands that add
 * components to it. The constructor picks gear icons and the name "Targets" for OtherTarget
 * groups, or package icons and "Components" for all others. The children are the group's source
 * files, followed by those targets that the edit manager has not marked as removed. The nested
 * handler passes add requests to the project's IdfComponentManager, and only enables add new or
 * add existing on CustomComponent groups.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

internal class ComponentGroupNode : CMakeFolderNode<CMakeComponentDescription>
{
	public ComponentGroupNode(EspIdfCMakeSubsystem VSNode, CMakeComponentDescription component)
		: base(VSNode,
			component.Name,
			component.Type == TargetType.OtherTarget ? ProjectHost.ImageIndex.Folder_Gear_Closed : ProjectHost.ImageIndex.Folder_Package_Closed,
			component.Type == TargetType.OtherTarget ? ProjectHost.ImageIndex.Folder_Gear_Open : ProjectHost.ImageIndex.Folder_Package_Open,
			component)
	{
		// The group's unique ID becomes its item path, so it identifies this folder in place of a
		// file-system location.
		ItemPath = new FilePath(component.UniqueID);
		Context = new GroupCommandHandler(this);
	}

	protected override string GetName(CMakeComponentDescription component)
	{
		if (component.Type != TargetType.OtherTarget)
			return "Components";
		return "Targets";
	}

	protected override IEnumerable<BuildRequest3> GetChildItems(CMakeComponentDescription component)
	{
		// A null SourceFiles list counts as empty, so a group with only targets still builds its
		// child list.
		return component.SourceFiles.EnsureNotNull().Select<string, BuildRequest3>(path => new PendingItem(path))
			.Concat(component.Targets.Where(IsTargetVisible).Cast<BuildRequest3>());
	}

	public override bool MatchesSource(object newSettings)
	{
		return base.MatchesSource(newSettings);
	}

	bool IsTargetVisible(ProjectModel.BuildTarget target)
	{
		// A target with no editable state (a null result) counts as visible; it is hidden only
		// when the edit manager reports IsRemoved as true.
		return Project.EditManager.GetEditableTarget(target)?.IsRemoved != true;
	}

	private class GroupCommandHandler : CommandHandlerBase
	{
		readonly ComponentGroupNode _Node;

		public GroupCommandHandler(ComponentGroupNode node)
		{
			_Node = node;
		}

		public object CommandId => RegisterId.ComponentGroup;

		public void HandleCommand(CommandContext invoker, object command)
		{
			if (command is ResultCode)
			{
				var code = (ResultCode)command;
				// Both add-item codes go to one call: AddNewItem maps to ComponentAddMode.New and
				// AddExistingItem to ComponentAddMode.Existing. If the edit manager is not an
				// IdfComponentManager, the conditional access makes this do nothing.
				if (code == ResultCode.AddNewItem || code == ResultCode.AddExistingItem)
				{
					(_Node.Project.EditManager as IdfComponentManager)?.AddComponent(code == ResultCode.AddNewItem ? IdfComponentManager.ComponentAddMode.New : IdfComponentManager.ComponentAddMode.Existing);
					return;
				}
			}
			else if (command is RegisterId)
			{
				if ((RegisterId)command == RegisterId.AddArduinoCore)
					(_Node.Project.EditManager as IdfComponentManager)?.AddComponent(IdfComponentManager.ComponentAddMode.ArduinoCore);
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is ResultCode)
			{
				var code = (ResultCode)command;
				// Adding new or existing components is offered only on CustomComponent groups.
				// Returning null for unknown commands lets other handlers decide their state.
				if (code == ResultCode.AddNewItem || code == ResultCode.AddExistingItem)
					return _Node.source.Type == TargetType.CustomComponent;
			}
			else if (command is RegisterId)
			{
				if ((RegisterId)command == RegisterId.AddArduinoCore)
					return true;
			}
			return null;
		}
	}
}
