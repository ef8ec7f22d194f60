/// <summary>
/// Node for the CMake projects folder, offering only add-existing and create-new project commands.
/// </summary>
class ToolItem : CommandItemBase
{
    public ToolItem(ProjectBase owner, HierarchyNode<ProjectBase, ProjectHost.ImageIndex, di.ComponentRef>.ItemContainer description, ItemOptions sortBy)
        : base(owner, description, sortBy)
    {
    }

    protected override void InitializeCommands(HierarchyNode<ProjectBase, ProjectHost.ImageIndex, di.ComponentRef>.ItemContainer description)
    {
        d_4 = new ToolCommands(this);
        // Cleared so this node carries no secondary command handler.
        n_2 = null;
    }

    private class ToolCommands : Command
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

        public void Execute(CommandArgs sender, object command)
        {
            if (command is ItemCommand c)
                switch (c)
                {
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
