using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
internal class ProjectTreeRoot : ProjectTreeNode, ProjectBase.IProjectTreeHost
{
	private BuildState m_Mode;
	private int m_IconToggle;

	public ProjectTreeRoot(IActionHandler actionHandler) : base((ProjectBase)actionHandler, new TreeRootHandler(actionHandler))
	{
		SetMode(BuildState.e);
	}

	/// <summary>
	/// Replaces the child list with the single command for the new mode; other modes leave it
	/// empty.
	/// </summary>
	public void SetMode(BuildState type)
	{
		m_Mode = type;
		Items.Clear();
		switch (type)
		{
			case BuildState.e:
				Items.Add(new ShowIconCommand(handler));
				break;
			case BuildState.d:
				Items.Add(new HideIconCommand(handler));
				break;
		}
	}

	public override OptionalInt Metadata
	{
		get
		{
			if (m_Mode == BuildState.e)
				return OptionalInt.FromInt(0);
			return OptionalInt.FromInt(1);
		}
	}

	/// <summary>
	/// Only in mode e does the counter change and the icon get re-read by bindings.
	/// </summary>
	public void NotifyIconChanged()
	{
		if (m_Mode == BuildState.e)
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

		/// <summary>
		/// The setting scope is opened and disposed at once; validation always succeeds.
		/// </summary>
		public override bool Validate2()
		{
			using (HostHelpers.AppServices.ProjectRegistry.a4(ProjectSettingsKeys.CMake, true))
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
			get { return RegisterId.b1; }
		}

		public void HandleCommand(CommandContext context, object param)
		{
			if (param is RegisterId key)
			{
				switch (key)
				{
					// Begin is offered only in mode e and Finish only outside it, so they
					// alternate.
					case RegisterId.t1:
						m_Handler.Begin();
						break;
					case RegisterId.b2:
						m_Handler.Finish();
						break;
					case RegisterId.i:
						HostHelpers.AppServices.ProjectRegistry?.a4(ProjectSettingsKeys.CMake, true)?.Dispose();
						break;
				}
			}
		}

		public bool? CanExecute(object param)
		{
			if (param is RegisterId key)
			{
				switch (key)
				{
					case RegisterId.t1:
						return m_Handler.Provider.m_Mode == BuildState.e;
					case RegisterId.i:
						return true;
					case RegisterId.b2:
						return !(m_Handler.Provider.m_Mode == BuildState.e);
					default:
						return null;
				}
			}

			return null;
		}
	}
}
