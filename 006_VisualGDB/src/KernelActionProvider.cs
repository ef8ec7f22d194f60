/*
 * Keeps the kernel project's action list in step with its link mode, and routes the project's
 * stop, reload and one further toolbar command. UpdateActions rebuilds the list from scratch, so
 * calling it again with a new mode replaces the previous action. The handler makes stop and reload
 * mutually exclusive: stop is allowed only in LinkMode.d and reload in every other mode.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
class KernelActionProvider : ProjectTreeNode
{
	public KernelActionProvider(LinuxKernelProject project) : base(project, new KernelActionProvider.CommandHandler(project))
	{
	}

	public void UpdateActions(LinkMode mode)
	{
		// The list is cleared first, so a mode with no case below leaves no action at all.
		d_4.Clear();

		switch (mode)
		{
			case LinkMode.d:
				d_4.Add(new KernelActionProvider.EnableAction(this.e));
				break;
			case LinkMode.b:
				d_4.Add(new KernelActionProvider.DisableAction(this.e));
				break;
		}
	}

	private class EnableAction : ProjectTreeNode.LoadingNodeBase
	{
		public EnableAction(ICommandHandler handler) : base(handler)
		{
		}

		/// <summary>
		/// Tag values 1 and 2 tell the enable and disable actions apart.
		/// </summary>
		public override OptionalInt Metadata => OptionalInt.FromInt(1);

		public override bool Validate2()
		{
			// Opens a log scope on channel b and releases it straight away; the result is always
			// true.
			using (DebugLog.q.h_2.m1_2(LogChannel.b, true))
			{
			}

			return true;
		}
	}

	private class DisableAction : ProjectTreeNode.ErrorNodeBase
	{
		public DisableAction(ICommandHandler handler) : base(handler)
		{
		}

		public override OptionalInt Metadata => OptionalInt.FromInt(2);

		public override bool Validate2()
		{
			using (DebugLog.q.h_2.m1_2(LogChannel.b, true))
			{
			}

			return true;
		}
	}

	private class CommandHandler : ICommandHandler
	{
		private readonly LinuxKernelProject _Project;

		public CommandHandler(LinuxKernelProject project)
		{
			this._Project = project;
		}

		public object Command => ToolbarCommand.a;

		public void Execute(EventSender sender, object command)
		{
			switch (command)
			{
				case ToolbarCommand argument when argument == ToolbarCommand.b: this._Project.Stop(); break;
				case ToolbarCommand argument when argument == ToolbarCommand.m: this._Project.ReloadConfiguration(); break;
				// Unlike the other two cases, this one tolerates a missing h_2 through the
				// null-conditional call.
				case ToolbarCommand argument when argument == ToolbarCommand.e: using (DebugLog.q.h_2?.m1_2(LogChannel.b, true)) { } break;
			}
		}

		public bool? CanExecute(object command)
		{
			switch (command)
			{
				// Returns null for unrecognized commands so other handlers can decide.
				case ToolbarCommand argument when argument == ToolbarCommand.b: return this._Project.r2_2.a == LinkMode.d;
				case ToolbarCommand argument when argument == ToolbarCommand.e: return true;
				case ToolbarCommand argument when argument == ToolbarCommand.m: return !(this._Project.r2_2.a == LinkMode.d);
				default: return null;
			}
		}
	}
}
