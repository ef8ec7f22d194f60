/*
 * A BSP node for one embedded framework or component configuration, cached in _Component from the
 * build target's h1. Refresh accepts only a configuration with the same d as the first one seen,
 * then sets the label and icon by configuration type. Children of type ProjectNode2 are hidden
 * unless the node is a test framework. The command handler passes host actions the build target h
 * and _Component, and falls back to the BspNodeBase handler for execution.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Embedded.CMake;

class FrameworkItem : BspNodeBase
{
    private ProjectConfigurations.EmbeddedConfiguration _Component;

    public BSPEngine.LoadedBSP LoadedBsp
    {
        // Goes from the configuration's b target to its LoadedConfiguration and returns that
        // configuration's b. Any missing link yields null.
        get { return (((ProjectConfigurations.ConfigurationBase)_Component)?.b?.h1 as ProjectConfigurations.LoadedConfiguration)?.b; }
    }

    public bool IsBspPackage
    {
        get { return _Component is ProjectConfigurations.LoadedConfiguration; }
    }

    public bool IsTestFramework
    {
        get { return _Component is ProjectConfigurations.TestConfiguration; }
    }

    public bool IsStandalone
    {
        // True only for a LoadedConfiguration whose k flag is set.
        get { return _Component is ProjectConfigurations.LoadedConfiguration package && package.k; }
    }

    protected EmbeddedCMakeProject Project
    {
        get { return (EmbeddedCMakeProject)ccw; }
    }

    public FrameworkItem(EmbeddedCMakeProject project, ProjectModel.BuildTarget nodeRef)
        : base(project, nodeRef, true)
    {
        Refresh(nodeRef);
    }

    protected override ProjectItem.NodeCommandsBase CreateHandler()
    {
        return new FrameworkCommands(this);
    }

    protected override bool HasChildren => true;

    public override bool Refresh(object aValue)
    {
        var newExtension = (aValue as ProjectModel.BuildTarget)?.h1 as ProjectConfigurations.EmbeddedConfiguration;
        // The first Refresh accepts any value. Later calls need a matching d, so a value whose h1
        // is not an EmbeddedConfiguration fails unless the cached d is null.
        if (_Component != null)
        {
            if (newExtension?.d != _Component?.d)
                return false;
        }

        // _Component is updated before base.Refresh, so it keeps the new configuration even if the
        // base refresh then fails.
        _Component = newExtension;

        if (!base.Refresh(aValue))
            return false;

        HierarchyNode<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> node = this;
        // Label choice: a ManagedConfiguration gets a fixed label and icon; a loaded BSP is
        // "Core"; a test framework uses its name, or "Test Framework" if none; otherwise
        // UserFriendlyName, then a, then the existing label.
        if (h.h1 is ProjectConfigurations.ManagedConfiguration)
        {
            c_6 = ProjectHost.ImageIndex.STM32CubeMX;
            node.c1 = "STM32CubeMX Files";
        }
        else
        {
            if (IsBspPackage)
                node.c1 = "Core";
            else if (_Component is ProjectConfigurations.TestConfiguration sssss)
                node.c1 = sssss.b?.Name ?? "Test Framework";
            else
                node.c1 = _Component.b?.UserFriendlyName ?? _Component.a ?? node.c1;
            // Only the non-managed branch adds the inactive suffix.
            if (IsInactive && node.c1 != null)
                node.c1 += BspNodeBase.e;
            // Test frameworks use the BSP icon; all other non-managed configurations use
            // BSPPackage.
            c_6 = IsTestFramework ? ProjectHost.ImageIndex.BSP : ProjectHost.ImageIndex.BSPPackage;
        }
        return true;
    }

    protected override void AddChildren(ref IEnumerable<BuildRequest3> akx)
    {
        base.AddChildren(ref akx);
        // Applied after BspNodeBase has added its own children.
        if (!IsTestFramework)
            akx = akx.Where(x => !(x is ProjectModel.ProjectNode2));
    }

    public override NodeKind Kind
    {
        get { return NodeKind.None; }
    }

    public override bool IsContainer
    {
        get { return false; }
    }

    public override void Commit(bool destroy)
    {
        // The destroy flag is ignored; the host's n receives the build target and configuration.
        Project.Host.n(h, _Component);
    }

    protected class FrameworkCommands : BspNodeBase.BspNodeCommands
    {
        private readonly FrameworkItem parent;

        public FrameworkCommands(FrameworkItem parent) : base(parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// This handler does not call base.CanExecute. Commands not listed here, including the
        /// CMake project and pin commands enabled by BspNodeBase, get null.
        /// </summary>
        public override bool? CanExecute(object command)
        {
            if (command is ContextCommand c)
            {
                if (c == ContextCommand.Properties)
                    return true;
            }
            else if (command is ItemCommand c2)
                switch (c2)
                {
                    case ItemCommand.BSPMigrate:
                        return true;
                    case ItemCommand.ManageCMakeITMFeatures:
                        // Enabled only for BSP-type frameworks while the BSP management feature
                        // flag is on.
                        return parent._Component.c == EmbeddedFrameworkType.BSP && FeatureFlags.a(FeatureFlags.FeatureSwitch.BspManagement, false);
                    case ItemCommand.AssignBSP:
                        return parent._Component is ProjectConfigurations.FrameworkReference && FeatureFlags.a(FeatureFlags.FeatureSwitch.BspManagement, false);
                    case ItemCommand.AssignT1App:
                        return !(parent._Component is ProjectConfigurations.LoadedConfiguration);
                    case ItemCommand.RegenerateCubeMXProject:
                        return parent._Component is ProjectConfigurations.ManagedConfiguration;
                    case ItemCommand.ConfigureComponent:
                        // Whether configuring is allowed comes from r6.p2 for this node; the
                        // advanced variant passes true.
                        return ccy.r6.p2(ccz, false, null);
                    case ItemCommand.ConfigureComponentAdvanced:
                        return ccy.r6.p2(ccz, true, null);
                    case ItemCommand.RemoveItemWithUserConfirmation:
                        return parent._Component is ProjectConfigurations.TestConfiguration;
                }

            return null;
        }

        public override void Execute(CommandContext sender, object command)
        {
            // ManageCMakeITMFeatures, AssignBSP and AssignT1App return immediately.
            // RegenerateCubeMXProject and removal also continue into base.Execute, as do all other
            // commands.
            if (command is ItemCommand c)
                switch (c)
                {
                    case ItemCommand.ManageCMakeITMFeatures:
                        parent.Project.Host.e1(parent.h, parent._Component);
                        return;
                    case ItemCommand.AssignBSP:
                        parent.Project.Host.a1(parent.h, parent._Component);
                        return;
                    case ItemCommand.AssignT1App:
                        parent.Project.Host.c1(parent.h, parent._Component);
                        return;
                    case ItemCommand.RegenerateCubeMXProject:
                        parent.Project.Reconfigure(true, parent.h);
                        break;
                    case ItemCommand.RemoveItemWithUserConfirmation:
                        parent.Project.Host.i(parent.h);
                        break;

                    default:
                        break;
                }

            base.Execute(sender, command);
        }
    }
}
