/*
 * Base tree node for BSP-style configurations. FilterItems hides these files from the node:
 * entries listed in the configuration's dvc set, the board file d, and the project's
 * DUMMY_SOURCE_FILE. AddChildren clears the children of an inactive configuration and appends
 * extra request nodes built from the configuration. Refresh marks inactive nodes with the suffix
 * e. The command handler enables the CMake project and pin-detection commands depending on whether
 * the node is inactive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

partial class BspNodeBase : ProjectItem
{
    public BspNodeBase(ProjectBase owner, ProjectModel.BuildTarget header, bool isLocked = false)
        : base(owner, header, isLocked)
    {
    }

    /// <summary>
    /// True only when h1 is a ConfigurationBase whose a flag is set. A null h gives false.
    /// </summary>
    protected bool IsInactive { get { return h?.h1 is ProjectConfigurations.ConfigurationBase c && c.a; } }

    protected override void FilterItems(ref SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] akx)
    {
        base.FilterItems(ref akx);

        if (akx != null)
        {
            if (h.h1 is ProjectConfigurations.ConfigurationBase c && c.dvc != null)
            {
                // Paths are normalized and compared case-insensitively. Entries whose l is null
                // are dropped as well, not only the listed ones.
                var ignoredProperties = c.dvc.Select((SourceFileEntry2 x) => PathUtils.NormalizePath(x.FullPath)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                akx = akx.ArrayWhere(x => x.l != null && !ignoredProperties.Contains(PathUtils.NormalizePath(x.l)));
            }
        }

        // The board file is matched with ArePathsEqual. This filter also removes entries with a
        // null l.
        if (h.h1 is ProjectConfigurations.FileConfiguration2 board && board.d != null)
            akx = akx.ArrayWhere(x => x.l != null && !PathUtils.ArePathsEqual(x.l, board.d));
        // The file is looked up by the setting name DUMMY_SOURCE_FILE. When the setting is absent,
        // no entry is removed.
        var dummy = ccw.f5?.e("DUMMY_SOURCE_FILE");
        if (dummy != null)
            akx = akx.ArrayWhere(x => !PathUtils.ArePathsEqual(x.l, dummy));
    }

    protected override void AddChildren(ref IEnumerable<BuildRequest3> akx)
    {
        base.AddChildren(ref akx);
        // An inactive node discards all children, including those from the base class. The
        // FileConfiguration2 node below is still appended afterwards.
        if (IsInactive)
            akx = new BuildRequest3[0];
        else if (h.h1 is ProjectConfigurations.ConfigurationBase c && c.dvc != null)
            akx = akx.AppendSlow<BuildRequest3>(new j63(h, c.dvc));
        if (h.h1 is ProjectConfigurations.FileConfiguration2 bw)
            akx = akx.AppendSlow<BuildRequest3>(new wx1(h, h, bw));
    }

    public override bool Refresh(object aValue)
    {
        if (!base.Refresh(aValue))
            return false;

        SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> node = this;
        // The suffix is added only when the base class has set a label.
        if (node.c1 != null && IsInactive)
            node.c1 += BspNodeBase.e;

        return true;
    }

    protected override ProjectItem.NodeCommandsBase CreateHandler()
    {
        return new BspNodeCommands(this);
    }

    protected class BspNodeCommands : ProjectItem.NodeCommandsBase
    {
        private readonly BspNodeBase parent;

        public BspNodeCommands(BspNodeBase parent) : base(parent)
        {
            this.parent = parent;
        }

        private EmbeddedCMakeProject Project => (EmbeddedCMakeProject)ccy;

        /// <summary>
        /// AutodetectPins is enabled only for inactive nodes, and the other three commands only for
        /// active ones, so the two sets never overlap.
        /// </summary>
        public override bool? CanExecute(object command)
        {
            if (command is ItemCommand c)
                switch (c)
                {
                    case ItemCommand.AddExistingCMakeProject:
                    case ItemCommand.CreateNewCMakeProject:
                    case ItemCommand.AutodetectPinsFromPrompt:
                        return !parent.IsInactive;
                    case ItemCommand.AutodetectPins:
                        return parent.IsInactive;

                    default:
                        break;
                }

            return base.CanExecute(command);
        }

        public override void Execute(CommandContext sender, object command)
        {
            // Both pin-detection variants call j1 with a different flag and return without running
            // the base handler. The CMake project commands run their host call and then fall
            // through to base.Execute.
            if (command is ItemCommand c)
                switch (c)
                {
                    case ItemCommand.AutodetectPins:
                        Project.Host.j1(ccz, true, null);
                        return;
                    case ItemCommand.AutodetectPinsFromPrompt:
                        Project.Host.j1(ccz, false, null);
                        return;
                    case ItemCommand.AddExistingCMakeProject:
                        Project.Host.g1(ccz);
                        break;

                    case ItemCommand.CreateNewCMakeProject:
                        Project.Host.k(ccz);
                        break;

                    default:
                        break;
                }

            base.Execute(sender, command);
        }
    }
}
