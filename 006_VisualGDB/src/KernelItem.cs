/*
 * Represents one project node as a tree item and rebuilds its children from that node's files.
 * Update collects the files, sorts them into categories by file name, and nests them by type, by
 * path or both, depending on the project's grouping settings. Those groups follow the reference or
 * module-list child that GetSubNodes adds. A virtual item takes its path from the project host and
 * skips the path and type check that Update otherwise applies. BrowseObject exposes the grouping
 * settings, and the command handler, attached only to virtual items, drives configuration actions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using VisualGDB.Backend;

using KernelTree = ProjectTree<LinuxKernelProject, Icons.ImageIndex, ProjectNode>;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;

partial class KernelItem : ConfigTreeBase, IFolderItem, IPropertySource
{
    /// <summary>
    /// Expanding sets the icon to Project, and collapsing sets it to VisualKernel.
    /// </summary>
    public bool IsExpanded { get { return _IsExpanded; } set { y1 = value ? Icons.ImageIndex.Project : Icons.ImageIndex.VisualKernel; _IsExpanded = value; } }

    public KernelItem(LinuxKernelProject c, ProjectNode a, bool b = false) : base(c, true)
    {
        _Node = a;
        _Virtual = b;

        // A virtual item uses the host path for both arguments instead of a path derived from the
        // node. A non-virtual item falls back to FilePath.h when the derived path has no i.
        if (b) k = new FilePath(((IProjectHost)c).j2, ((IProjectHost)c).j2, false);
        else
        {
            k = c.t(a.c.e);
            if (k.i == null) k = global::FilePath.h;
        }

        // The node type is recorded here so that a later Update with a node of a different type is
        // rejected for non-virtual items.
        _AssignedType = a.GetType();
        n1 = ItemKind.e;
        y1 = a.o;

        Update(a);

        if (_Virtual) b1 = new KernelItemCommandHandler(ayv, a);
    }

    /// <summary>
    /// Yields at most one child. A reference node gives a KernelReferences wrapper, and a
    /// module-list node with at least one entry gives a ModuleList wrapper; an empty module list
    /// gives none. These are the types that ReferencesNode and ModulesNode wrap.
    /// </summary>
    BuildTarget[] GetSubNodes()
    {
        if (_Node is ProjectNode.KernelReferenceItem) return new BuildTarget[] { new KernelReferences(_Node as ProjectNode.KernelReferenceItem) };
        var moduleList = _Node as ProjectNode.ModuleListItem;
        if (moduleList != null && moduleList.a.Count > 0)
            return new BuildTarget[] { new ModuleList(moduleList) };

        return new BuildTarget[0];
    }

    public override bool Update(object a)
    {
        var cur = a as ProjectNode;
        if (cur?.c == null) return false;

        this._Node = cur;
        ayw = cur.j;

        // _Node and ayw are stored before this check, so a rejected update still replaces them;
        // only the children stay as they were.
        if (!_Virtual)
        {
            var dp = k;
            if (!dp.f(cur.c.e) || cur.GetType() != _AssignedType) return false;
        }

        var baseDir = cur.f;
        // Entries in cur.c.beq are resolved against the node's base directory, and the cur.d
        // entries are appended as they are. All of them become tree items owned by this item.
        var files = (cur.c.beq.Select(q => new KernelTree.TreeFileItem(baseDir, ResolvePath(baseDir, q.b.a), this)).Concat(cur.d.Select(q => new KernelTree.TreeFileItem(baseDir, q, this)))).ToArray();
        var groups = new Dictionary<string, KernelTree.SourceGroup>();

        // Catch-all category, with icon index 12, for file names that the project's lookup does
        // not match.
        var otherFiles = new VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories.SourceFileCategory() { FilterName = "Other Files", ItemTypeName = "File", AssignedIconIndex = 12 };

        foreach (var q in files)
        {
            var cat = ayv.g.b.a(PathHelper.GetFileName(q.e)) ?? otherFiles;

            KernelTree.SourceGroup b;
            // Groups are keyed by FilterName, so files of the same category share one SourceGroup,
            // created on first use. Each file also takes its category's icon.
            if (!groups.TryGetValue(cat.FilterName, out b))
                b = groups[cat.FilterName] = new KernelTree.SourceGroup(cat, cur);

            q.n = cat.AssignedIconIndex;
            b.c.Add(q);
        }

        // With type grouping, each category group is optionally subdivided by path and the groups
        // are ordered by b. Without it, path grouping through z applies to the flat file list. In
        // both cases the GetSubNodes child comes first.
        if (ayv.ModeSettings.GroupSourcesByTypes)
        {
            if (ayv.ModeSettings.GroupSourcesByPaths)
                foreach (var q in groups.Values) q.c = z(ayv.ModeSettings.GroupSourcesByPaths, cur.f, q.c, this._Node, true).ToList();

            o(GetSubNodes().Concat(groups.Values.OrderBy(q => q.b).Cast<BuildTarget>()));
        }
        else o(GetSubNodes().Concat(z(ayv.ModeSettings.GroupSourcesByPaths, cur.f, files, this._Node, true)));

        return true;
    }

    /// <summary>
    /// A relative b is combined with base a; any other path is returned unchanged.
    /// </summary>
    string ResolvePath(string a, string b)
    {
        return !PathHelper.IsRelative(b) ? b : PathHelper.Combine(a, b);
    }

    object GetBrowseObject() { return new BrowseObject(ayv, this); }

    public override IBrowseable CreateBrowseObject()
    {
        // The page carries no property items, because the list is converted to an array while
        // still empty.
        var se = new BrowsePage(GetBrowseObject(), k1, "Kernel Target Properties");

        var csv = new List<PropertyItem>();

        se.f = csv.ToArray();

        return se;
    }

    public bool CanRemove(object a) { return false; }

    public ConfigureResult Kind { get { return ConfigureResult.e; } }
    public string FilePath { get { return ayv.o2.o(_Node); } }
    public bool IsReferencesNode { get { return _Node is ProjectNode.KernelReferenceItem; } }

    public void SetHidden(bool a)
    {
    }

    public void Rename(string a)
    {
        // When the rename returns null, the item keeps its current path and label.
        var s1 = ayv.o2.l(_Node, a);
        if (s1 != null)
        {
            k = ayv.t(s1);
            ayw = _Node?.j;
        }
    }

    public void Touch(string a) { }

    public partial class BrowseObject
    {
        public BrowseObject(LinuxKernelProject project, KernelItem item)
        {
            _Project = project;
            _Item = item;
        }

        public string Name { get { return _Item.k1; } }
        public string FullPath { get { return _Item._Node?.c?.e; } }

        /// <summary>
        /// Each setter writes the value and refreshes the project only when the value actually
        /// changes, so assigning the same value again causes no refresh.
        /// </summary>
        public bool GroupModulesByPaths { get { return _Project.ModeSettings.GroupModulesByPaths; } set { if (_Project.ModeSettings.GroupModulesByPaths != value) { _Project.ModeSettings.GroupModulesByPaths = value; _Project.RefreshSafely(); } } }
        public bool GroupSourcesByPaths { get { return _Project.ModeSettings.GroupSourcesByPaths; } set { if (_Project.ModeSettings.GroupSourcesByPaths != value) { _Project.ModeSettings.GroupSourcesByPaths = value; _Project.RefreshSafely(); } } }
        public bool GroupSourcesByTypes { get { return _Project.ModeSettings.GroupSourcesByTypes; } set { if (_Project.ModeSettings.GroupSourcesByTypes != value) { _Project.ModeSettings.GroupSourcesByTypes = value; _Project.RefreshSafely(); } } }
    }
    class KernelItemCommandHandler : ItemCommandHandler<LinuxKernelProject, ProjectNode>
    {
        public KernelItemCommandHandler(LinuxKernelProject b, ProjectNode a) : base(b, a) { }

        public override void HandleCommand(CommandContext a, object b)
        {
            switch (b as CommandId2?)
            {
                case CommandId2.k: ayx.Reconfigure(); break;
                case CommandId2.o: ayx.CancelConfiguration(); break;
                case CommandId2.m: ayx.ShowConfigurator(); break;
                case CommandId2.a: ayx.RaiseNodeEvent(LinuxKernelProject.ExpandTarget.a); break;
                case CommandId2.f: ayx.RaiseNodeEvent(LinuxKernelProject.ExpandTarget.b); break;
                case CommandId2.d: ayx.ConfigureKernel(); break;
                case CommandId2.i: ayx.DownloadKernelTree(); break;
            }

            // Every command except SecondaryCommandId.f also reaches the base handler, including
            // the CommandId2 commands already handled above.
            switch (b as SecondaryCommandId?)
            {
                case SecondaryCommandId.f: ayx.t1(); break;
                default: base.HandleCommand(a, b); break;
            }
        }

        public override bool? QueryState(object a)
        {
            switch (a as CommandId2?)
            {
                // Reconfigure is enabled unless ConfigState is LinkMode.d, and cancel follows
                // IsConfiguring. The remaining commands need a module-list node and remote mode
                // off; d and i also need x1 to be null.
                case CommandId2.k: return !(ayx.ConfigState == LinkMode.d);
                case CommandId2.o: return ayx.IsConfiguring;
                case CommandId2.m: return h is ProjectNode.ModuleListItem;
                case CommandId2.a:
                case CommandId2.f: return h is ProjectNode.ModuleListItem && !ayx.IsRemoteEnabled;
                case CommandId2.d:
                case CommandId2.i: return h is ProjectNode.ModuleListItem && !ayx.IsRemoteEnabled && ayx.x1 == null;
            }

            switch (a as SecondaryCommandId?)
            {
                case SecondaryCommandId.f: return true;
                default: return base.QueryState(a);
            }
        }
    }
}
