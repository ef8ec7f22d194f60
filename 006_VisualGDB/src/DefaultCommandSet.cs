/// <summary>
/// Search-folder node that offers only the o2 command, which calls p1 for the node's c.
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

		public object CommandId { get { return global::CommandId.s1; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				if (id == global::CommandId.o2)
				{
					((EmbeddedCMakeProject)(object)this.owner.Project).Model.p1(this.owner.c);
					return;
				}
			}
		}

		/// <summary>
		/// Only o2 is claimed. Everything else returns null and is left to other handlers.
		/// </summary>
		public bool? QueryCommandState(object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				if (id == global::CommandId.o2)
				{
					return true;
				}
			}

			return null;
		}
	}
}
