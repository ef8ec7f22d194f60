/*
 * Holds a single action child that depends on the link mode, and a handler for cancel, reconfigure
 * and command b. SetMode clears the children each time, then adds a sources action for LinkMode.d,
 * a modules action for LinkMode.b, and nothing for any other mode. Both actions, and command b,
 * open the host's i1 scope for Activity.c and dispose it at once.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
partial class ViewModeNode : ProjectTreeNode
{
    public ViewModeNode(LinuxKernelProject a) : base(a, new ViewModeHandler(a)) { }

    public void SetMode(LinkMode a)
    {
        this.a.Clear();
        switch (a)
        {
            case LinkMode.d: this.a.Add(new SourcesModeAction(e)); break;
            case LinkMode.b: this.a.Add(new ModulesModeAction(e)); break;
        }
    }

    class SourcesModeAction : ProjectTreeNode.LoadingNodeBase
    {
        public SourcesModeAction(CommandHandlerBase a) : base(a) { }
        public override OptionalInt Metadata { get { return OptionalInt.FromInt(1); } }

        /// <summary>
        /// Validation always succeeds once the scope has been opened and closed.
        /// </summary>
        public override bool Validate2()
        {
            using (ExtensionHost.w.d.i1(Activity.c, true)) { }

            return true;
        }
    }

    class ModulesModeAction : ProjectTreeNode.ErrorNodeBase
    {
        public ModulesModeAction(CommandHandlerBase a) : base(a) { }
        public override OptionalInt Metadata { get { return OptionalInt.FromInt(2); } }

        public override bool Validate2()
        {
            using (ExtensionHost.w.d.i1(Activity.c, true)) { }

            return true;
        }
    }

    partial class ViewModeHandler : CommandHandlerBase
    {
        public ViewModeHandler(LinuxKernelProject a) { _Project = a; }
        public int Priority { get { return 0x1000; } }

        public void HandleCommand(CommandContext a, object b)
        {
            switch (b as CommandId2?)
            {
                case CommandId2.o: this._Project.CancelConfiguration(); break;
                case CommandId2.k: this._Project.Reconfigure(); break;
                case CommandId2.b: ExtensionHost.w.d?.i1(Activity.c, true)?.Dispose(); break;
            }
        }

        public bool? QueryCommandState(object a)
        {
            switch (a as CommandId2?)
            {
                // Cancel is enabled exactly when ConfigState is LinkMode.d and reconfigure exactly
                // when it is not, so only one of the two is available at a time. Command b is
                // always enabled.
                case CommandId2.o: return this._Project.ConfigState == LinkMode.d;
                case CommandId2.b: return true;
                case CommandId2.k: return this._Project.ConfigState != LinkMode.d;
            }

            return null;
        }
    }
}
