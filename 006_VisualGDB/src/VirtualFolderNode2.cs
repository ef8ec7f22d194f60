/*
 * Shows a backend virtual source folder as a tree node whose name, icons and child nodes come from
 * the backend object, and keeps the node bound to that object by unique ID. Deleting, renaming and
 * dropping files edit the backend folder directly, then request a configuration file update and,
 * for delete and drop, a tree refresh. A nested command handler decides whether commands that add
 * a virtual subfolder apply to this folder, and carries them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder;
using VisualGDB.Backend.NewToolchainEngine;

abstract class VirtualFolderNode2<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>, IBrowsable, Decoration, IBrowsableItem
    where _ProjectType : ProjectBase, ITargetAdapter<_TargetType>
    where _IconIndexType : struct
    where _TargetType : INamedResource
{
    /// <summary>
    /// Replaced only by the constructor and by MatchesSource.
    /// </summary>
    private BackendObject<_ProjectType, _IconIndexType, _TargetType> backend;
    public const string DefaultFilterName = "New Virtual Filter";
    public BackendObject<_ProjectType, _IconIndexType, _TargetType> Backend
    {
        get { return backend; }
        private set { backend = value; }
    }

    public VirtualFolderNode2(_ProjectType project, BackendObject<_ProjectType, _IconIndexType, _TargetType> sourceFolder, IProjectBuilder<_ProjectType> componentProvider, _IconIndexType closedIcon,
               _IconIndexType openIcon) : base(project, componentProvider, true)
    {
        this.Source = ItemCategory.Folder;
        this.ShortName = sourceFolder.Folder.Name ?? "(unnamed)";
        base.Metadata = closedIcon;
        this.ExpandedIconIndex = openIcon;
        Backend = sourceFolder;
        // Backend must be assigned first, because MatchesSource compares against Backend.UniqueID;
        // the call then sets ItemPath and builds the child nodes.
        this.MatchesSource(sourceFolder);
        // Created last because the handler reads Backend.Target from this node.
        this.Context = new FolderCommandHandler(project, this);
    }

    /// <summary>
    /// Rebinds only to an object with the same UniqueID, so a refreshed backend object can replace
    /// the old one while the node itself stays.
    /// </summary>
    public override bool MatchesSource(object value)
    {
        var newValue = value as BackendObject<_ProjectType, _IconIndexType, _TargetType>;
        if (this.Backend.UniqueID != newValue?.UniqueID)
            return false;
        this.Backend = newValue;
        this.ItemPath = new FilePath(newValue.UniqueID);
        this.UpdateChildren(this.Backend.Children);
        return true;
    }

    public class BrowseObject
    {
        VirtualFolderNode2<_ProjectType, _IconIndexType, _TargetType> _Item;
        public BrowseObject(VirtualFolderNode2<_ProjectType, _IconIndexType, _TargetType> item) { _Item = item; }
        public string Type
        {
            get { return "Virtual Source Folder"; }
        }
    }

    /// <summary>
    /// Shows a property page whose only property is the fixed type string from BrowseObject.
    /// </summary>
    public override BrowseObjectBase Validate()
    {
        return new ItemSet(new BrowseObject(this), Label, "Virtual Source Folder Properties");
    }


    public ConfigureResult NodeKind
    {
        get { return ConfigureResult.e; }
    }

    public string Items
    {
        get { return null; }
    }

    public bool Toolchain
    {
        get { return true; }
    }


    public virtual void RemoveFromParent(bool permanent)
    {
        // A folder whose backend has no parent cannot be removed this way.
        if (Backend.Parent == null)
            throw new Exception("Cannot delete the virtual folder - unknown parent object");
        Backend.Parent.Folder.Subfolders.Remove(Backend.Folder);
        Project.RequestConfigurationFileUpdate();
        Project.RefreshTree(false);
    }


    public virtual void Rename(string newName)
    {
        ShortName = Backend.Folder.Name = newName;
        // ItemPath is rebuilt from UniqueID after the name is set, so it matches the backend's
        // current ID.
        ItemPath = new FilePath(Backend.UniqueID);
        Project.RequestConfigurationFileUpdate();
    }


    public virtual SetupOptions CanDrop(IEnumerable<DataItem> items)
    {
        // Moving is offered only when the selection is non-empty and every item is a source file
        // node; a mixed or empty selection gives None.
        if (items.FirstOrDefault() != null && items.OfType<SourceFileItemBase<_ProjectType, _IconIndexType, _TargetType>>().Count() == items.Count())
            return SetupOptions.Move;
        return SetupOptions.None;
    }


    public virtual void DropItems(IEnumerable<DataItem> items, SetupOptions newItemType)
    {
        foreach (var project in items.OfType<SourceFileItemBase<_ProjectType, _IconIndexType, _TargetType>>())
        {
            string path = Project.GetTargetOutput(project.Item);

            // Items whose target output is null are skipped.
            if (path != null)
            {
                // References are first cleared from the whole tree, starting at the root, and the
                // path is then added here unless a path equal under PathComparer is already
                // present, so the file ends up listed once.
                Backend.RootFolder.Folder.RemoveOrRenameAllReferencesToFileRecursively(path);
                if (!Backend.Folder.Files.Contains(path, PathComparer.Instance))
                    Backend.Folder.Files.Add(path);
            }
        }
        // Runs once after all items, even if none was moved.
        Project.RequestConfigurationFileUpdate();
        Project.RefreshTree(false);
    }

    public void OnRenamed(string newName)
    {
    }

    public VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder Folder
    {
        get
        {
            return Backend.Folder;
        }
    }

    class FolderCommandHandler : ItemCommandHandler<_ProjectType, _TargetType>
    {
        private VirtualFolderNode2<_ProjectType, _IconIndexType, _TargetType> folderNode;
        public FolderCommandHandler(_ProjectType project, VirtualFolderNode2<_ProjectType, _IconIndexType, _TargetType> folderNode) : base(project, folderNode.Backend.Target)
        {
            this.folderNode = folderNode;
        }
        public override bool? CanHandleCommand(object commandId)
        {
            if (commandId is RegisterId command)
            {
                // Reports the command as available only if the project yields a virtual folder of
                // that kind for the target and this folder has the same type; CMakeSourceFolder
                // reports Project, so it matches Project2.
                if (command == RegisterId.Folder)
                    return project.TryGetVirtualFolder(this.target, ProjectBase.FolderType.Folder, out VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder fld,
                                               false) && this.folderNode.Backend.Folder.Type == ProjectBase.FolderType.Folder;
                if (command == RegisterId.Project2)
                    return project.TryGetVirtualFolder(this.target, ProjectBase.FolderType.Project, out VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder fld2,
                                              false) && this.folderNode.Backend.Folder.Type == ProjectBase.FolderType.Project;
            }
            return base.CanHandleCommand(commandId);
        }

        /// <summary>
        /// Read through the node so the handler follows the folder after MatchesSource rebinds it.
        /// </summary>
        protected override VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder VirtualFolder => this.folderNode.Folder;

        public override void HandleCommand(CommandContext context, object commandId)
        {
            if (commandId is RegisterId command)
            {
                // The new virtual folder is created under this node's folder with the kind the
                // command names; other commands go to the base handler.
                if (command == RegisterId.Folder)
                    project.AddVirtualFolder(this.target, ProjectBase.FolderType.Folder, this.folderNode.Folder, null);
                else if (command == RegisterId.Project2)
                    project.AddVirtualFolder(this.target, ProjectBase.FolderType.Project, this.folderNode.Folder, null);
                else
                    base.HandleCommand(context, commandId);
            }
            else
                base.HandleCommand(context, commandId);
        }
    }
}
