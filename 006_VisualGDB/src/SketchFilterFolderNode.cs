/*
 * Folder node in the sketch tree that picks a command handler for sketch items and accepts sketch
 * files dropped onto it. ApplyFilter sets a sketch handler when a ProjectItemInfo category holds a
 * sketch file, and a generic item handler otherwise. GetCheckState admits the drop. SetCheckState
 * moves each dropped file to the root sketch folder, then asks the project to rewrite its
 * configuration and report changed sources.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;

class SketchFilterFolderNode : FilterFolderNode, IBrowsableItem
{
    public SketchFilterFolderNode(ConfiguredProject project, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode category, ExpandOptions options)
        : base(project, category, options)
    {
    }

    protected override void ApplyFilter(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode category)
    {
        base.ApplyFilter(category);
        // Targets other than ProjectItemInfo keep whatever context the base class set.
        if (category.Target is ProjectItemInfo)
        {
            if (ArduinoProject2.ContainsSketchFile(category))
            {
                Context = new SketchItemCommandHandler(Project, category.Target, null);
                return;
            }
            Context = new ItemCommandHandler<ConfiguredProject, BuildTargetNode>(Project, category.Target, null);
        }
    }

    /// <summary>
    /// Move (the drop is taken) only when the list is non-empty and every item is a sketch file; an
    /// empty list is refused (None).
    /// </summary>
    public SetupOptions GetCheckState(IEnumerable<DataItem> items)
    {
        if (items.FirstOrDefault() != null && items.OfType<SketchFileNode>().Count() == items.Count())
            return SetupOptions.Move;
        return SetupOptions.None;
    }

    public void SetCheckState(IEnumerable<DataItem> items, SetupOptions state)
    {
        foreach (var node in items.OfType<SketchFileNode>())
        {
            // Files whose output path does not resolve are skipped.
            string path = Project.GetTargetOutput(node.Item);
            if (path != null)
            {
                VirtualSourceFolder rootFolder = (Project as ArduinoProject2).SketchSettings.RootSketchFolder;
                // Other references to the path in the folder tree are handled first; the Contains
                // check, using the folder's path comparer, keeps the root from listing the path
                // twice.
                rootFolder.RemoveOrRenameAllReferencesToFileRecursively(path, null);
                if (!rootFolder.Files.Contains(path, VirtualSourceFolder.PathComparer.Instance))
                    rootFolder.Files.Add(path);
            }
        }
        // Runs once after the loop, even when no file was moved.
        Project.RequestConfigurationFileUpdate();
        Project.OnSourceChanged();
    }

    class SketchItemCommandHandler : ItemCommandHandler<ConfiguredProject, BuildTargetNode>
    {
        public SketchItemCommandHandler(ConfiguredProject project, BuildTargetNode target, string folder = null)
            : base(project, target, folder)
        {
        }
    }
}
