/// <summary>
/// Search-folder node whose only context commands are EmbedTargetOutput and SetLinkerScript, applied to the node's target.
/// </summary>
class LinkedFileCommands : SearchFolderNode
{
	public LinkedFileCommands(ProjectBase defaults, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category, ItemViewFactory factory) : base(defaults, category, factory)
	{
	}

	/// <summary>
	/// Installs the command handler and clears Toolchain each time the filter is applied.
	/// </summary>
	protected override void ApplyFilter(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode category)
	{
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

		/// <summary>
		/// Names the context menu that these commands belong to.
		/// </summary>
		public object CommandId { get { return global::CommandId.ConfigFilesMenu; } }

		/// <summary>
		/// Anything that is not EmbedTargetOutput or SetLinkerScript, including any ResultCode, does nothing here.
		/// </summary>
		public void HandleCommand(CommandContext context, object command)
		{
			if (command is global::CommandId)
			{
				global::CommandId id = (global::CommandId)command;
				switch (id)
				{
					// Both commands act on the node's target through the embedded project model,
					// so the project must be an EmbeddedCMakeProject.
					case global::CommandId.EmbedTargetOutput:
						((EmbeddedCMakeProject)owner.Project).Model.EmbedTargetOutput(owner.Target);
						break;
					case global::CommandId.SetLinkerScript:
						((EmbeddedCMakeProject)owner.Project).Model.SetLinkerScript(owner.Target);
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
					case global::CommandId.EmbedTargetOutput:
					case global::CommandId.SetLinkerScript:
						// Only these two commands are claimed. Null leaves every other command,
						// including ResultCode values, undecided here.
						return true;
					default:
						break;
				}
			}

			return null;
		}
	}
}
