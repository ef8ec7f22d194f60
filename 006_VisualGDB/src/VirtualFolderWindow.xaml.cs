/*
 * Root node of the project tree, whose single child follows the build state: a loading node while
 * loading, an error node after a failure, and none otherwise. Its command handler enables cancel
 * only while loading and reconfigure only outside loading, and opens the CMake output pane on
 * request.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
internal class ProjectTreeRoot : ProjectTreeNode, ProjectBase.IProjectTreeHost
{
	private BuildState m_Mode;
	/// <summary>
	/// Incremented by NotifyIconChanged before the IconIndex change is raised.
	/// </summary>
	private int m_IconToggle;

	public ProjectTreeRoot(IActionHandler actionHandler) : base((ProjectBase)actionHandler, new TreeRootHandler(actionHandler))
	{
		// Starts in the loading state, so the tree shows the loading child from the start.
		SetMode(BuildState.Loading);
	}

	public void SetMode(BuildState type)
	{
		m_Mode = type;
		// Children are replaced on each call; states other than Loading and Failed leave the root
		// empty.
		Items.Clear();
		switch (type)
		{
			case BuildState.Loading:
				Items.Add(new ShowIconCommand(handler));
				break;
			case BuildState.Failed:
				Items.Add(new HideIconCommand(handler));
				break;
		}
	}

	public override OptionalInt Metadata
	{
		get
		{
			// Returns 0 while loading and 1 in every other state, matching the Metadata of the two
			// child nodes.
			if (m_Mode == BuildState.Loading)
				return OptionalInt.FromInt(0);
			return OptionalInt.FromInt(1);
		}
	}

	/// <summary>
	/// Only while loading does the counter change and the icon get re-read by bindings.
	/// </summary>
	public void NotifyIconChanged()
	{
		if (m_Mode == BuildState.Loading)
		{
			m_IconToggle++;
			RaiseChanged("IconIndex");
		}
	}

	private class ShowIconCommand : ProjectTreeNode.LoadingNodeBase
	{
		public ShowIconCommand(CommandHandlerBase editor) : base(editor)
		{
		}

		public override OptionalInt Metadata
		{
			get { return OptionalInt.FromInt(0); }
		}

		public override bool Validate2()
		{
			// Opens the CMake output pane and disposes the handle at once; validation always
			// succeeds.
			using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.CMake, true))
			{
			}
			return true;
		}
	}

	private class HideIconCommand : ProjectTreeNode.ErrorNodeBase
	{
		public HideIconCommand(CommandHandlerBase editor) : base(editor, null)
		{
		}

		public override OptionalInt Metadata
		{
			get { return OptionalInt.FromInt(1); }
		}
	}

	private class TreeRootHandler : CommandHandlerBase
	{
		private IActionHandler m_Handler;

		public TreeRootHandler(IActionHandler handler)
		{
			m_Handler = handler;
		}

		public object Payload
		{
			get { return RegisterId.ProjectActionsMenu; }
		}

		public void HandleCommand(CommandContext context, object param)
		{
			if (param is RegisterId key)
			{
				switch (key)
				{
					// Begin is offered only while loading and Finish only outside it, so they
					// alternate.
					case RegisterId.CancelConfiguration:
						m_Handler.Begin();
						break;
					case RegisterId.Reconfigure:
						m_Handler.Finish();
						break;
					case RegisterId.OpenLog:
						// The null-conditional calls skip opening the log when the registry or the
						// pane is null.
						HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, true)?.Dispose();
						break;
				}
			}
		}

		public bool? QueryCommandState(object param)
		{
			if (param is RegisterId key)
			{
				switch (key)
				{
					case RegisterId.CancelConfiguration:
						return m_Handler.Status.State == BuildState.Loading;
					case RegisterId.OpenLog:
						return true;
					case RegisterId.Reconfigure:
						return !(m_Handler.Status.State == BuildState.Loading);
					default:
						// Commands outside these three return null, leaving their state undecided
						// here.
						return null;
				}
			}

			return null;
		}
	}
}
