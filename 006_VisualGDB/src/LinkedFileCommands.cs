/// <summary>
/// Search-folder node whose only context commands are m2 and h2, applied to the node's c.
/// </summary>
class LinkedFileCommands : SearchFolderNode
{
	public LinkedFileCommands(ProjectBase defaults, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category, ItemViewFactory factory) : base(defaults, category, factory)
	{
	}

	protected override void ApplyFilter(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category)
	{
		// The command handler is attached and Toolchain cleared each time a filter is applied, not
		// once in the constructor.
		Context = new LinkedFileCommandHandler(this);
		Toolchain = null;
	}

	private class LinkedFileCommandHandler : CommandHandlerBase
	{
		private readonly LinkedFileCommands owner;

		public LinkedFileCommandHandler(LinkedFileCommands owner)
		{
			this.owner = owner;
		}

		public object CommandId { get { return global::CommandId.g1; } }

		/// <summary>
		/// Anything that is not m2 or h2, including any ResultCode, does nothing here.
		/// </summary>
		public void HandleCommand(CommandContext context, object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				switch (id)
				{
					case global::CommandId.m2:
						((EmbeddedCMakeProject)(object)owner.Project).Model.v1(owner.c);
						break;
					case global::CommandId.h2:
						((EmbeddedCMakeProject)(object)owner.Project).Model.d1(owner.c);
						break;
					default:
						break;
				}

				return;
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				switch (id)
				{
					case global::CommandId.m2:
					case global::CommandId.h2:
						return true;
					default:
						break;
				}
			}

			return null;
		}
	}
}
