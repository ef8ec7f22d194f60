using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
internal class BuildModeNode : ProjectTreeNode
{
	public BuildModeNode(KernelProject project) : base(project, new BuildModeCommandHandler(project))
	{
	}

	/// <summary>
	/// The placeholder the kernel project shows while it has no code model: a loading item while
	/// the model loads, an error item once the load failed.
	/// </summary>
	public void SetMode(BuildState mode)
	{
		// Only one action is ever shown; a mode other than Running or Failed leaves the list empty.
		Items.Clear();
		switch (mode)
		{
			case BuildState.Running:
				Items.Add(new DebugBuildModeItem(handler));
				return;
			case BuildState.Failed:
				Items.Add(new ReleaseBuildModeItem(handler));
				return;
		}
	}

	private class DebugBuildModeItem : ProjectTreeNode.LoadingNodeBase
	{
		public DebugBuildModeItem(CommandHandlerBase handler) : base(handler)
		{
		}

		public override OptionalInt Metadata
		{
			get { return OptionalInt.FromInt(1); }
		}

		public override bool Validate2()
		{
			// The kernel events pane (where the load is logged) is brought up and released straight
			// away; the using block has no body.
			using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.KernelEventsPane, true))
			{
			}
			return true;
		}
	}

	private class ReleaseBuildModeItem : ProjectTreeNode.ErrorNodeBase
	{
		public ReleaseBuildModeItem(CommandHandlerBase handler) : base(handler)
		{
		}

		public override OptionalInt Metadata
		{
			get { return OptionalInt.FromInt(2); }
		}

		public override bool Validate2()
		{
			// This brings up the kernel events pane as well, the same action as the loading item.
			using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.KernelEventsPane, true))
			{
			}
			return true;
		}
	}

	private class BuildModeCommandHandler : CommandHandlerBase
	{
		public BuildModeCommandHandler(KernelProject project)
		{
			m_Project = project;
		}

		public object CommandKey { get { return CommandId2.BuildMode; } }

		public void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Cancel:
						m_Project.CancelConfiguration();
						return;
					case CommandId2.Reset:
						m_Project.ResetConfiguration();
						return;
					case CommandId2.StartDebugging:
						// Either the session host or the pane may be null; the chain skips disposal
						// in that case.
						HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.KernelEventsPane, true)?.Dispose();
						return;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId2)
			{
				switch ((CommandId2)command)
				{
					case CommandId2.Cancel:
						// Cancel and Reset are mutually exclusive: Cancel only while a build runs,
						// Reset only while none does.
						return m_Project.Status.State == BuildState.Running;
					case CommandId2.StartDebugging:
						return true;
					case CommandId2.Reset:
						return m_Project.Status.State != BuildState.Running;
				}
			}
			return null;
		}

		readonly KernelProject m_Project;
	}
}
