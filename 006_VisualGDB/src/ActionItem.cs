/// <summary>
/// A tree node whose only command is AddBSP. It installs its own command handler when commands are
/// initialized, and the handler passes the node's value a to the owning embedded CMake project's
/// host. The handler returns true for AddBSP and null for every other command.
/// </summary>
class ActionItem : CommandItemBase
{
    public ActionItem(ProjectBase owner, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode description, ItemViewFactory sortBy)
        : base(owner, description, sortBy)
    {
    }

    protected override void InitializeCommands(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode description)
    {
        // The handler keeps a back-reference to this node so it can reach the owning project (ccw)
        // and the value a when a command runs.
        d_4 = new ActionCommands(this);
        n_2 = null;
    }

    private class ActionCommands : CommandHandlerBase
    {
        private readonly ActionItem _Item;

        public ActionCommands(ActionItem item)
        {
            _Item = item;
        }

        public object CommandId
        {
            get { return ItemCommand.BspFolderMenu; }
        }

        /// <summary>
        /// The cast to EmbeddedCMakeProject throws if the owner is a different project type.
        /// Commands other than AddBSP, including non-ItemCommand objects, are ignored.
        /// </summary>
        public void Execute(CommandContext sender, object command)
        {
            if (command is ItemCommand c)
            {
                if (c == ItemCommand.AddBSP)
                {
                    ((EmbeddedCMakeProject)_Item.ccw).Host.h1(_Item.a);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns null rather than false for unknown commands, leaving the decision to other
        /// handlers instead of disabling the command.
        /// </summary>
        public bool? CanExecute(object command)
        {
            if (command is ItemCommand c)
            {
                if (c == ItemCommand.AddBSP)
                    return true;
            }

            return null;
        }
    }
}
