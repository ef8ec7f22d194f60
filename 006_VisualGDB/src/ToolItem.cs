/// <summary>
/// A menu node for CMake projects. Its handler enables only AddExistingCMakeProject and
/// CreateNewCMakeProject, passing the node's value a to the host's g1 or k respectively. All other
/// commands get null from CanExecute and are ignored by Execute.
/// </summary>
class ToolItem : CommandItemBase
{
    public ToolItem(ProjectBase owner, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode description, ItemViewFactory sortBy)
        : base(owner, description, sortBy)
    {
    }

    protected override void InitializeCommands(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode description)
    {
        // The handler keeps a back-reference to this node for access to the project (ccw) and the
        // value a.
        d_4 = new ToolCommands(this);
        n_2 = null;
    }

    private class ToolCommands : CommandHandlerBase
    {
        private readonly ToolItem _Item;

        public ToolCommands(ToolItem item)
        {
            _Item = item;
        }

        public object CommandId
        {
            get { return ItemCommand.CMakeProjectsMenu; }
        }

        public void Execute(CommandContext sender, object command)
        {
            if (command is ItemCommand c)
                switch (c)
                {
                    // Each case casts the owner to EmbeddedCMakeProject, which throws for another
                    // project type.
                    case ItemCommand.AddExistingCMakeProject:
                        ((EmbeddedCMakeProject)_Item.ccw).Host.g1(_Item.a);
                        break;

                    case ItemCommand.CreateNewCMakeProject:
                        ((EmbeddedCMakeProject)_Item.ccw).Host.k(_Item.a);
                        break;

                    default:
                        break;
                }
        }

        /// <summary>
        /// Returns null rather than false for other commands, leaving them to other handlers.
        /// </summary>
        public bool? CanExecute(object command)
        {
            if (command is ItemCommand c)
            {
                if (c == ItemCommand.AddExistingCMakeProject || c == ItemCommand.CreateNewCMakeProject)
                    return true;
            }

            return null;
        }
    }
}
