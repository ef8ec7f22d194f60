/// <summary>
/// Search-folder node that offers only the CopyLinkerScript command, which copies the linker script of the node's target.
/// </summary>
class DefaultCommandSet : SearchFolderNode
{
	public DefaultCommandSet(ProjectBase defaults, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category, ItemViewFactory factory) : base(defaults, category, factory)
	{
	}

	protected override void ApplyFilter(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category)
	{
		// Rebuilt on every ApplyFilter, as in LinkedFileCommands.
		Context = new DefaultCommandHandler(this);
		Toolchain = null;
	}

	private class DefaultCommandHandler : CommandHandlerBase
	{
		private readonly DefaultCommandSet owner;

		public DefaultCommandHandler(DefaultCommandSet owner)
		{
			this.owner = owner;
		}

		public object CommandId { get { return global::CommandId.LinkerScriptMenu; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				if (id == global::CommandId.CopyLinkerScript)
				{
					((EmbeddedCMakeProject)this.owner.Project).Model.CopyLinkerScript(this.owner.Target);
					return;
				}
			}
		}

		/// <summary>
		/// Only CopyLinkerScript is claimed. Everything else returns null and is left to other handlers.
		/// </summary>
		public bool? QueryCommandState(object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				if (id == global::CommandId.CopyLinkerScript)
				{
					return true;
				}
			}

			return null;
		}
	}
}
