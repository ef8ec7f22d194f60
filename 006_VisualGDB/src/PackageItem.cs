/// <summary>
/// A locked BSP node for one package configuration, cached in _Component from the build target's
/// h1. Refresh accepts only a configuration with the same d as the first one seen, and labels the
/// node with the target's name followed by the configuration's friendly name in parentheses. The
/// node always reports children and acts as a container. Its handler enables Properties and three
/// item commands: AssignBSP and AssignT1App call the host with the target and configuration, and
/// every other command falls through to BspNodeBase's handler.
/// </summary>
class PackageItem : BspNodeBase
{
    private ProjectConfigurations.EmbeddedConfiguration _Component;

    public BSPEngine.LoadedBSP LoadedBsp
    {
        // Goes from the configuration's b target to its LoadedConfiguration and returns that
        // configuration's b. Any missing link yields null.
        get { return (((ProjectConfigurations.ConfigurationBase)_Component)?.b?.h1 as ProjectConfigurations.LoadedConfiguration)?.b; }
    }

    protected EmbeddedCMakeProject Project
    {
        get { return (EmbeddedCMakeProject)ccw; }
    }

    public PackageItem(EmbeddedCMakeProject project, ProjectModel.BuildTarget nodeRef)
        : base(project, nodeRef, true)
    {
        Refresh(nodeRef);
        // The icon is set after Refresh and Refresh never changes it.
        c_6 = ProjectHost.ImageIndex.Package;
    }

    protected override ProjectItem.NodeCommandsBase CreateHandler()
    {
        return new PackageCommands(this);
    }

    protected override bool HasChildren => true;

    public override bool Refresh(object aValue)
    {
        var newExtension = (aValue as ProjectModel.BuildTarget)?.h1 as ProjectConfigurations.EmbeddedConfiguration;
        // The first call accepts any value. Later calls return false when d differs, leaving the
        // label as it was.
        if (_Component != null)
        {
            if (newExtension?.d != _Component?.d)
                return false;
        }

        // Stored before base.Refresh, so _Component keeps the new configuration even if the base
        // refresh fails.
        _Component = newExtension;

        if (!base.Refresh(aValue))
            return false;

        HierarchyNode<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> node = this;
        // Example: target name "Blinky", no UserFriendlyName and a "STM32" give "Blinky (STM32)".
        // A null target name gives " (STM32)".
        node.c1 = $"{(aValue as ProjectModel.BuildTarget)?.dwf?.name} ({_Component.b?.UserFriendlyName ?? _Component.a ?? node.c1})";
        return true;
    }

    public override NodeKind Kind
    {
        get { return NodeKind.None; }
    }

    public override bool IsContainer
    {
        get { return true; }
    }

    protected class PackageCommands : BspNodeBase.BspNodeCommands
    {
        private readonly PackageItem parent;

        public PackageCommands(PackageItem parent) : base(parent)
        {
            this.parent = parent;
        }

        public override bool? CanExecute(object command)
        {
            // base.CanExecute is not consulted, so commands BspNodeBase would enable return null
            // here. BSPMigrate is enabled but handled only by the base Execute.
            if (command is ContextCommand c)
            {
                if (c == ContextCommand.Properties)
                    return true;
            }
            else if (command is ItemCommand c2)
            {
                if (c2 == ItemCommand.BSPMigrate || c2 == ItemCommand.AssignBSP || c2 == ItemCommand.AssignT1App)
                    return true;
            }

            return null;
        }

        public override void Execute(CommandContext sender, object command)
        {
            if (command is ItemCommand c)
                switch (c)
                {
                    case ItemCommand.AssignBSP:
                        parent.Project.Host.a1(parent.h, parent._Component);
                        return;
                    case ItemCommand.AssignT1App:
                        parent.Project.Host.c1(parent.h, parent._Component);
                        return;

                    default:
                        break;
                }

            base.Execute(sender, command);
        }
    }
}
