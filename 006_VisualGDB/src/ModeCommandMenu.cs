/*
 * Provides a tree node whose single action depends on the owner's link mode, plus a command
 * handler that routes command keys to the owner's build methods. UpdateCommands clears the actions
 * first, then adds a build command in mode d or a rebuild command in mode b, and leaves no action
 * in any other mode. The handler enables f1.p only in mode d, f1.c and f1.j outside mode d, f1.o
 * only in mode b, and f1.q always. Any other key gets null.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using Dravidor;

partial class ModeCommandMenu : ProjectTreeNode
{
	public ModeCommandMenu(ze1 owner) : base(owner, new CommandHandler(owner))
	{
	}

	public void UpdateCommands(LinkMode mode)
	{
		Actions.Clear();
		switch (mode)
		{
			case LinkMode.d:
				Actions.Add(new BuildCommand(Handler));
				return;
			case LinkMode.b:
				Actions.Add(new RebuildCommand(Handler));
				return;
		}
	}

	class BuildCommand : ProjectTreeNode.LoadingNodeBase
	{
		public BuildCommand(ICommandHandler handler) : base(handler)
		{
		}

		public override OptionalInt Metadata => OptionalInt.FromInt(1);

		/// <summary>
		/// Opens a logging operation on channel a, disposes it at once, and always reports valid.
		/// </summary>
		public override bool Validate2()
		{
			using (DebugLog.Instance.Current.BeginOperation(LogChannel.a, true))
			{
			}
			return true;
		}
	}

	class RebuildCommand : ProjectTreeNode.ErrorNodeBase
	{
		public RebuildCommand(ICommandHandler handler) : base(handler)
		{
		}

		public override OptionalInt Metadata => OptionalInt.FromInt(2);

		public override bool Validate2()
		{
			using (DebugLog.Instance.Current.BeginOperation(LogChannel.a, true))
			{
			}
			return true;
		}
	}

	partial class CommandHandler : ICommandHandler
	{
		public CommandHandler(ze1 owner)
		{
			_Owner = owner;
		}

		public object CommandKey => f1.r;

		public void ExecuteCommand(EventSender sender, object commandKey)
		{
			switch (commandKey)
			{
				case f1.p:
					_Owner.CancelBuild();
					return;
				case f1.c:
					// f1.c and f1.o differ only in the first argument passed to StartBuild.
					_Owner.StartBuild(false, false, 0);
					return;
				case f1.o:
					_Owner.StartBuild(true, false, 0);
					return;
				case f1.j:
					_Owner.CleanBuild();
					return;
				case f1.q:
					// The null-conditional calls make this a no-op when there is no current log or
					// no operation is returned.
					DebugLog.Instance.Current?.BeginOperation(LogChannel.a, true)?.Dispose();
					return;
			}
		}

		public bool? QueryCommandState(object commandKey)
		{
			switch (commandKey)
			{
				case f1.p:
					return _Owner.CurrentStatus.Mode == LinkMode.d;
				case f1.q:
					return true;
				case f1.c:
				case f1.j:
					return _Owner.CurrentStatus.Mode != LinkMode.d;
				case f1.o:
					return _Owner.CurrentStatus.Mode == LinkMode.b;
				default:
					return null;
			}
		}
	}
}
