/*
 * Represents one CMake component description in the project tree. It is grouped under
 * "Components", or under "Targets" with different icons when its type is OtherTarget. Its children
 * are the description's c entries wrapped as gn3, followed by its f targets that are not hidden.
 * Its command handler forwards add-component commands to an IdfComponentManager.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

internal class IdfComponentsNode : ProjectNodeBase<CMakeComponentDescription>
{
	public IdfComponentsNode(EspIdfCMakeSubsystem context, CMakeComponentDescription node) : base(context, node.a, (ProjectHost.ImageIndex)(node.e == TargetType.OtherTarget ? 15 : 31), (ProjectHost.ImageIndex)(node.e == TargetType.OtherTarget ? 16 : 32), node)
	{
		v = new FilePath(node.UniqueID);
		d_4 = new ComponentsNodeCommands(this);
	}

	protected override string GetGroupName(CMakeComponentDescription owner)
	{
		if (owner.e != TargetType.OtherTarget)
			return "Components";
		return "Targets";
	}

	protected override IEnumerable<BuildRequest3> GetItems(CMakeComponentDescription owner)
	{
		return owner.c.EnsureNotNull().Select(p => (BuildRequest3)new gn3(p))
			.Concat(owner.f.Where(IsVisibleTarget).Cast<BuildRequest3>());
	}
	public override bool TryUpdate(object info)
	{
		return base.TryUpdate(info);
	}
	private bool IsVisibleTarget(ProjectModel.BuildTarget target)
	{
		// A target is hidden once its edit state has g set; targets with no edit state stay
		// visible.
		var state = ccw.r6.FindEditState(target);
		if (state?.g == true)
			return false;
		return true;
	}

	private class ComponentsNodeCommands : CommandHandlerBase
	{
		readonly IdfComponentsNode owner;

		public ComponentsNodeCommands(IdfComponentsNode owner) => this.owner = owner;
		public object CommandKey => CommandId.c2;
		public void Execute(CommandContext args, object item)
		{
			if (item is ContextCommand command)
			{
				// lm adds a new component and vx an existing one, while k below adds the Arduino
				// core; when r6 is not an IdfComponentManager, nothing happens.
				if (command == ContextCommand.lm || command == ContextCommand.vx)
				{
					(owner.ccw.r6 as IdfComponentManager)?.AddComponent(command == ContextCommand.lm ? IdfComponentManager.ComponentAddMode.NewComponent : IdfComponentManager.ComponentAddMode.ExistingComponent);
					return;
				}
			}
			else if (item is CommandId id)
			{
				if (id == CommandId.k)
					(owner.ccw.r6 as IdfComponentManager)?.AddComponent(IdfComponentManager.ComponentAddMode.ArduinoCore);
			}
		}

		public bool? CanExecute(object item)
		{
			if(item is ContextCommand command)
			{
				if (command == ContextCommand.lm || command == ContextCommand.vx)
				{
					// The two add commands are enabled only on CustomComponent nodes; returning
					// null leaves other commands undecided.
					if (owner.ccv.e == TargetType.CustomComponent)
						return true;
					return false;
				}
			}
			else if(item is CommandId id)
			{
				if (id == CommandId.k)
					return true;
			}
			return null;
		}
	}
}
