/*
 * Shows a virtual source folder of a CMake project as a tree node, backed by a VirtualFolderModel.
 * The model pairs a persisted VirtualProjectItemFolder settings entry with its parent and child
 * models. Refresh accepts only a model backed by the same settings object, then rebuilds the
 * children. Remove, rename, drop and new-folder edit the backing settings lists, then call
 * GetPropertyPages and Refresh on the project. Dropping accepts only target items and moves their
 * IDs out of every folder into this one. FolderActionHandler adds a New Folder command and
 * disables adding targets under a folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;
using BuildTarget = BuildRequest3;

partial class SourceFilterItem : FileItemBase, IPropertySource, IItemCommands, ICodeModelItem
{
    /// <summary>
    /// Current model for this node; Refresh swaps in a newer model for the same backing folder.
    /// </summary>
    private VirtualFolderModel CMakeLists;

    public ConfigureResult Icon => ConfigureResult.None;
    public string Description => null;
    public bool IsFolder => true;

    public class BrowseObject
    {
        private readonly SourceFilterItem _Item;

        public BrowseObject(SourceFilterItem sourceFileItem) { _Item = sourceFileItem; }
    }

    public SourceFilterItem(CMakeProject project, VirtualFolderModel folder) : base(project, true)
    {
        Kind = ItemKind.Folder;
        Text = folder.BackingObject.Name;
        Path = new FilePath(folder.FullPath);
        ContextMenu = new FolderActionHandler(project, this);
        IconIndex = ProjectHost.ImageIndex.Folder_Filter_Closed;
        OpenFolderIcon = ProjectHost.ImageIndex.Folder_Filter_Open;
        CMakeLists = folder;
        Refresh(folder);
    }

    public override bool Refresh(object data)
    {
        VirtualFolderModel newFolder = data as VirtualFolderModel;
        // Reference comparison: null data, or a model for a different settings folder, returns
        // false and keeps the current model.
        if (newFolder?.BackingObject != this.CMakeLists.BackingObject)
            return false;

        CMakeLists = newFolder;
        // Children lists subfolders first, then items.
        SetItems(CMakeLists.Children.ToArray());
        return true;
    }

    public override IBrowseable GetProperties()
    {
        return new BrowsePage(new BrowseObject(this), Caption, "Source Filter Properties");
    }

    public void RemoveFolder(bool delete)
    {
        // Top-level folders live directly in the settings' VirtualFolders. Nested ones are removed
        // from both the parent's settings list and its model list.
        if (CMakeLists.ParentFolder == null)
            VisualStudioProject.ProjectModeSettings.VirtualFolders.Remove(CMakeLists.BackingObject);
        else
        {
            CMakeLists.ParentFolder.BackingObject.Subfolders.Remove(CMakeLists.BackingObject);
            CMakeLists.ParentFolder.Subfolders.Remove(CMakeLists);
        }

        ((IProjectHost)VisualStudioProject).GetPropertyPages();
        VisualStudioProject.Refresh();
    }

    public void Rename(string name)
    {
        Text = CMakeLists.BackingObject.Name = name;
        // Renaming changes FullPath, so Path is recomputed after the name is written.
        Path = new FilePath(CMakeLists.FullPath);
        ((IProjectHost)VisualStudioProject).GetPropertyPages();
    }

    public void OnNameChanging(string name)
    {
    }

    public DropEffect QueryDrop(IEnumerable<IBrowseNode> items)
    {
        // Move only when the set is non-empty and every entry is a CMakeTargetItem. Example: one
        // target plus one folder gives None.
        if (items.FirstOrDefault() != null && items.OfType<CMakeTargetItem>().Count() == items.Count())
            return DropEffect.Move;

        return DropEffect.None;
    }

    public void Drop(IEnumerable<IBrowseNode> items, DropEffect effect)
    {
        foreach (CMakeTargetItem file in items.OfType<CMakeTargetItem>())
        {
            // Strips the target's ID from every folder reachable from the top-level list, then
            // adds it here if it is not already present.
            RemoveFromFolders(file, VisualStudioProject.ProjectModeSettings.VirtualFolders);
            if (!CMakeLists.BackingObject.Contents.Contains(file.Target.IDForVirtualFolders))
                CMakeLists.BackingObject.Contents.Add(file.Target.IDForVirtualFolders);
        }

        ((IProjectHost)VisualStudioProject).GetPropertyPages();
        VisualStudioProject.Refresh();

        CMakeTargetItem firstItem = items.OfType<CMakeTargetItem>().First();
        if (firstItem != null)
            VisualStudioProject.RaiseSourceChanged(firstItem.Path, false);
    }

    public static void RemoveFromFolders(CMakeTargetItem file, IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
    {
        // Depth-first walk over each folder and its subfolders.
        foreach (CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder in folders)
        {
            folder.Contents.Remove(file.Target.IDForVirtualFolders);
            RemoveFromFolders(file, folder.Subfolders);
        }
    }

    public class VirtualFolderModel : BuildTarget
    {
        public readonly CMakeBuildSubsystemSettings.VirtualProjectItemFolder BackingObject;
        public readonly VirtualFolderModel ParentFolder;
        public readonly List<VirtualFolderModel> Subfolders;
        public readonly List<BuildTarget> Items;

        public string FolderName => BackingObject.Name;

        public VirtualFolderModel(CMakeBuildSubsystemSettings.VirtualProjectItemFolder folder, VirtualFolderModel parent)
        {
            Subfolders = new List<VirtualFolderModel>();
            Items = new List<BuildTarget>();
            // A null settings folder raises ArgumentException.
            BackingObject = folder ?? throw new ArgumentException("folder");
            ParentFolder = parent;
        }

        /// <summary>
        /// Built from the name alone, so two folders with the same name share this ID.
        /// </summary>
        public string ItemId => "vfolder:" + BackingObject?.Name;

        public string UniqueID => ItemId;

        public string FullPath => (ParentFolder?.FullPath ?? "vfolder:/") + "/" + BackingObject?.Name;

        public IEnumerable<BuildTarget> Children => Subfolders.Cast<BuildTarget>().Concat(Items);
    }

    private class FolderActionHandler : ProjectItemCreator
    {
        private readonly SourceFilterItem _Owner;

        public FolderActionHandler(CMakeProject project, SourceFilterItem owner) : base(project, default(FilePath))
        {
            _Owner = owner;
        }

        public override bool? QueryCommandState(object command)
        {
            if (command is CommandId id && id == CommandId.NewFolder)
                return true;

            // Adding targets is disabled on folder nodes; other commands go to the base class.
            if (command is ItemActionKind kind && kind == ItemActionKind.AddNewTarget)
                return false;

            return base.QueryCommandState(command);
        }

        public override void HandleCommand(CommandContext context, object command)
        {
            if (command is CommandId id && id == CommandId.NewFolder)
            {
                // The new folder is appended both to the owner's settings subfolders and to its
                // model subfolders, so both trees stay in step before the project refreshes.
                var folder = new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = SourceFilterItem.NewFolderName };
                var model = new VirtualFolderModel(folder, _Owner.CMakeLists);
                _Owner.CMakeLists.BackingObject.Subfolders.Add(folder);
                _Owner.CMakeLists.Subfolders.Add(model);

                ((IProjectHost)Context).GetPropertyPages();
                Context.Refresh();
                Context.RaiseSourceChanged(new FilePath(model.FullPath), true);
                return;
            }

            base.HandleCommand(context, command);
        }
    }
}
