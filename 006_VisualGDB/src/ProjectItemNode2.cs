/*
 * Tree node for one build target. It records the target and a file path, turns the target's
 * command inputs and dependencies into file nodes, and sorts them into source categories. Those
 * are then arranged by type, by path, or through the subclass hooks GetPrefixItems,
 * IsCategoryGrouped and GroupEntries. The node also provides a property page and a command handler
 * for starting, restarting, refreshing and debugging the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using TargetFileNode = SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode;
using TargetCategoryNode = SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode;

internal class ProjectItemNode2 : ProjectNodeBase, ITargetHolder<BuildTargetNode>
{
    public BuildTargetNode Item;
    /// <summary>
    /// Type of the target the node was built from. LoadFromItem rejects a target of a different
    /// type so the tree can replace the node instead.
    /// </summary>
    System.Type _LastSourceType;
    bool _IsExcluded;
    readonly bool _Subproject;

    public bool HasError
    {
        // The error state is kept in _IsExcluded. Clearing it puts back the target's own icon.
        get => _IsExcluded;
        set
        {
            if(value)
                Metadata = Images.ImageIndex.Error;
            else Metadata = Item.Icon;
            _IsExcluded = value;
        }
    }

    public ProjectItemNode2(ConfiguredProject project, BuildTargetNode target, bool subproject = false, bool deferLoading = false)
        : base(project, true)
    {
        Item = target;
        _Subproject = subproject;
        // A subproject node points at the project directory. Any other node resolves the target
        // title to a path and falls back to FilePath.Invalid when that fails.
        if (subproject)
            ItemPath = new FilePath(project.ProjectDirectory, project.ProjectDirectory, false);
        else
        {
            ItemPath = project.GetFilePath(target.Title);
            if (ItemPath.Path == null)
                ItemPath = FilePath.Invalid;
        }

        _LastSourceType = target.GetType();
        Source = ItemCategory.Normal;
        Metadata = target.Icon;
        // With deferLoading the node starts without children until LoadFromItem is called.
        if (!deferLoading)
            LoadFromItem(target);
        Context = new ItemCommandTarget(Project, target, null);
    }

    protected virtual BuildRequest3[] GetPrefixItems() => new BuildRequest3[0];
    protected virtual bool IsCategoryGrouped(TargetCategoryNode node)
    {
        return false;
    }
    protected virtual IEnumerable<BuildRequest3> GroupEntries(IEnumerable<TargetFileNode> items) => null;

    public virtual bool LoadFromItem(object item)
    {
        var target = item as BuildTargetNode;
        if (target?.Title == null)
            return false;
        // A node stays bound to one target title, so a target with a different title is refused.
        if (Item?.Title != null && Item.Title != target.Title)
            return false;

        // Item and ShortName are set before the path and type check, so a false result from that
        // check still leaves them on the new target.
        Item = target;
        ShortName = target.DisplayName ?? PathHelper.GetFileName(target.Title);
        if (!_Subproject)
        {
            if (!ItemPath.IsSamePath(target.Title) || target.GetType() != _LastSourceType)
                return false;
        }

        // Command inputs come first and dependencies follow, all relative to the target's
        // toolchain.
        TargetFileNode[] entries = target.Commands.EnsureNotNull()
            .Select(cmd => new TargetFileNode(cmd.Input.RelativeTo(target.Toolchain), Item, AccessFlags4.None))
            .Concat(target.Dependencies.EnsureNotNull().Select(dep => new TargetFileNode(dep.RelativeTo(target.Toolchain), Item, AccessFlags4.None)))
            .ToArray();

        Dictionary<string, TargetCategoryNode> categories = new Dictionary<string, TargetCategoryNode>();
        SourceFileCategory fallbackCategory = SourceFileCategory.MakeFallbackCategory(12);
        foreach (var entry in entries)
        {
            // Extensions with no known category go to one shared fallback category. Categories are
            // keyed by FilterName, so two categories that share a filter name share a node.
            SourceFileCategory category = Project.ProjectServices.Sources.FindCategory(PathHelper.GetExtension(entry.RelativePath)) ?? fallbackCategory;
            TargetCategoryNode categoryNode;
            if (!categories.TryGetValue(category.FilterName, out categoryNode))
                categoryNode = categories[category.FilterName] = new TargetCategoryNode(category, target);

            // Each file's order is its category's icon index, which keeps files of one kind
            // together.
            entry.Order = category.AssignedIconIndex;
            categoryNode.Items.Add(entry);
        }

        // If the target has no toolchain, the toolchain of its related target group is used.
        DebugContext context = target.Toolchain ?? target.RelatedTargetGroup.Toolchain;
        if (Project.ProjectModeSettings.GroupSourcesByTypes)
        {
            foreach (var categoryNode in categories.Values)
            {
                // A subclass that returns true from IsCategoryGrouped must also override
                // GroupEntries, because the base version returns null and Concat would throw.
                // Items that are not file nodes are kept after the grouped entries.
                if (IsCategoryGrouped(categoryNode))
                    categoryNode.Items = GroupEntries(categoryNode.Items.OfType<TargetFileNode>()).Concat(categoryNode.Items.Where(i => !(i is TargetFileNode))).ToList();
                else if (Project.ProjectModeSettings.GroupSourcesByPaths)
                    categoryNode.Items = ResolveItems(Project.ProjectModeSettings.GroupSourcesByPaths, context, categoryNode.Items, Item, ItemFlags3.AllEnabled, target.OutputFiles, null).ToList();
            }

            // Prefix items come first, then the categories in ascending Priority.
            UpdateChildren(GetPrefixItems().Concat(categories.Values.OrderBy(c => c.Priority).Cast<BuildRequest3>()));
        }
        else
        {
            IEnumerable<BuildRequest3> items;
            // Passing null asks whether the flat, uncategorized list should be grouped.
            if (IsCategoryGrouped(null))
                items = GroupEntries(entries);
            else
                items = ResolveItems(Project.ProjectModeSettings.GroupSourcesByPaths, context, entries, Item, ItemFlags3.AllEnabled, target.OutputFiles, null);

            UpdateChildren(GetPrefixItems().Concat(items));
        }

        return true;
    }

    /// <summary>
    /// The tree refreshes a node by asking whether it matches its (new) model item; for a target
    /// node that is loading the item's children.
    /// </summary>
    public override bool MatchesSource(object source) => LoadFromItem(source);

    protected virtual object CreateBrowseObject() => new BrowseObject(Project, this);

    protected virtual void AddProperties(List<TypeBinding> properties)
    {
        FolderState state;
        properties.AddRange(Project.Handler.Resolve(this, null, out state));
    }

    public sealed override BrowseObjectBase Validate()
    {
        // Validate is sealed, so subclasses change the property page only through
        // CreateBrowseObject and AddProperties.
        ItemSet result = new ItemSet(CreateBrowseObject(), Label, "Target Properties");
        List<TypeBinding> properties = new List<TypeBinding>();
        AddProperties(properties);
        result.Entries = properties.ToArray();
        return result;
    }

    public virtual ConfigureResult NodeKind => ConfigureResult.Target;

    public virtual string CustomLabel => null;

    public virtual bool CanExpand => false;

    BuildTargetNode ITargetHolder<BuildTargetNode>.Target => Item;

    public virtual void OnFileRenamed(string path)
    {
    }

    public virtual void OnPathChanged(string path)
    {
    }

    public class BrowseObject
    {
        protected readonly ProjectItemNode2 _Item;
        protected readonly ConfiguredProject _Project;

        public BrowseObject(ConfiguredProject project, ProjectItemNode2 item)
        {
            _Project = project;
            _Item = item;
        }

        public string Name => _Item.Label;

        public string FullPath => _Item.Item?.Title;
    }

    protected class ItemCommandTarget : FileCommandHandler, ICommandQueryHandler, CommandHandlerBase
    {
        public ItemCommandTarget(ConfiguredProject project, BuildTargetNode target, RegisterId? registerId = null)
            : base(project, target, null, registerId)
        {
        }

        public override void HandleCommand(CommandContext context, object command)
        {
            if (command is RegisterId registerId)
            {
                // Register ids other than Start and Restart, like every other unmatched command,
                // fall through to the base handler.
                switch (registerId)
                {
                    case RegisterId.Start:
                        project.Begin();
                        return;
                    case RegisterId.Restart:
                        project.Reconfigure(true, null);
                        return;
                }
            }

            if (command is ActionValue action && action == ActionValue.Refresh)
            {
                project.RefreshProject(false);
                return;
            }

            if (command is FileCommandIds fileCommand)
            {
                if (fileCommand == FileCommandIds.Debug)
                {
                    // The third argument is the only difference between this call and the
                    // StartWithoutDebugging call below, where it is true.
                    project.StartDebugSession(null, false, false, null, -1);
                    return;
                }
                if (fileCommand == FileCommandIds.StartWithoutDebugging)
                {
                    project.StartDebugSession(null, false, true, null, -1);
                    return;
                }
            }

            base.HandleCommand(context, command);
        }

        public CommandDescriptor[] GetCommandItems(object command)
        {
            // Only the DebugSetup drop-down gets items here. Every other command gets null.
            if (command is DropDownCommands dropDown && dropDown == DropDownCommands.DebugSetup)
                return project.GetDebuggerSetupItems();
            return null;
        }

        public override bool? CanHandleCommand(object command)
        {
            if (command is RegisterId registerId)
            {
                // Start is allowed only while the build is idle, and Restart only while it is not,
                // so the two are never enabled together.
                if (registerId == RegisterId.Start)
                    return project.Status.State == BuildState.Idle;
                if (registerId == RegisterId.Restart)
                    return project.Status.State != BuildState.Idle;
            }
            else if (command is ActionValue action)
            {
                if (action == ActionValue.Refresh)
                    return true;
            }
            else if (command is FileCommandIds fileCommand)
            {
                if (fileCommand == FileCommandIds.Debug || fileCommand == FileCommandIds.StartWithoutDebugging)
                    return project.CanOpen(null);
            }
            else if (command is ResultCode resultCode)
            {
                // Delete is always disabled for a target node.
                if (resultCode == ResultCode.Delete)
                    return false;
            }

            return base.CanHandleCommand(command);
        }
    }
}
