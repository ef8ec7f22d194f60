/*
 * A tree item for one embedded resource entry (SourceFileEntry2). Refresh sets the path and
 * chooses the label and icon, depending on whether the resource's target points to an owning build
 * target through EmbeddedTargetReference. Kind marks entries without an owner. Delete and Rename
 * go through the project's r6, and the nested handler navigates to the resource header or to the
 * resource symbol in the project output.
 */
using System.IO;
using MeldeTia.Tools;

class EmbeddedResourceItem : ProjectItemBase, IFileSource<ProjectModel.BuildTarget>, IEditableItem
{
    private SourceFileEntry2 _Resource;

    public SourceFileEntry2 Resource
    {
        get { return _Resource; }
        private set { _Resource = value; }
    }

    public EmbeddedResourceItem(EmbeddedCMakeProject project, SourceFileEntry2 extension) : base(project, false)
    {
        // Resource is assigned before Refresh so OwnerItem can be read during it. The icon
        // assignment after Refresh replaces whichever icon Refresh chose.
        Resource = extension;
        Refresh(extension);
        c_6 = ProjectHost.ImageIndex.File_Generic;
        d_4 = new ResourceCommands(this);
    }

    public ProjectModel.BuildTarget Target
    {
        get { return Resource.Target; }
    }

    public ProjectModel.BuildTarget OwnerItem
    {
        // Null when the entry, its target, or the target's h1 is missing, or when h1 is not an
        // EmbeddedTargetReference.
        get { return (Resource?.Target?.h1 as ProjectConfigurations.EmbeddedTargetReference)?.b; }
    }

    public override bool Refresh(object aValue)
    {
        var ext = aValue as SourceFileEntry2;
        if (ext != null)
        {
            Resource = ext;
            // The path is stored both as given and normalized.
            v = new FilePath(ext.FullPath, PathUtils.NormalizePath(ext.FullPath), false);
            if (OwnerItem != null)
            {
                // Owned resources are labelled with the owning target's dwf.name instead of the
                // file.
                c1 = OwnerItem.dwf.name;
                c_6 = ProjectHost.ImageIndex.File_Application;
            }
            else
            {
                c_6 = ProjectHost.ImageIndex.File_Generic;
                // Display mode 0 shows the entry Name; any other value shows the FileName.
                if ((int)IdeHost.h2.l_2.CMake.ResourceDisplayMode == 0)
                    c1 = ext.Name;
                else
                    c1 = ext.FileName;
            }
            return true;
        }
        // A value that is not a SourceFileEntry2 leaves the item unchanged and reports that it
        // cannot be represented.
        return false;
    }

    public NodeKind Kind
    {
        get
        {
            // Resources without an owning target report ImageDeclaredButNotUsed.
            if (OwnerItem == null)
                return NodeKind.ImageDeclaredButNotUsed;
            return NodeKind.None;
        }
    }

    public string DisplayName
    {
        get { return Resource.c; }
    }

    public bool IsUnowned
    {
        get { return OwnerItem == null; }
    }

    public void Delete(bool destroy)
    {
        // The project entry is removed first. The file on disk is deleted only when destroy is
        // true, and that step throws if Resource is null.
        ccw.r6.b2(Resource?.e, false);
        if (destroy)
            File.Delete(Resource.d.c);
    }

    public override bool CanOpen()
    {
        // The item cannot be opened through the generic open path.
        return false;
    }

    public void Rename(string newName)
    {
        ccw.r6.l(Resource?.e, newName);
    }

    public void OnLabelChanged(string sectionName)
    {
    }

    public override PropertyBag GetProperties()
    {
        // Extra property rows come from r6.c. The out handle is discarded.
        PropertyBag2 properties = new PropertyBag2(new BrowseObject(this), a_4, "Resource Properties");
        i2.PropertyHandle handle;
        properties.AdditionalProperties = ccw.r6.c(this, null, out handle);
        return properties;
    }

    public class BrowseObject
    {
        private readonly EmbeddedResourceItem _Item;

        public BrowseObject(EmbeddedResourceItem embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }

        /// <summary>
        /// All four properties are null-safe and read the current Resource on each access.
        /// </summary>
        public string Path
        {
            get { return _Item.Resource?.d?.c; }
        }

        public string Name
        {
            get { return _Item.Resource?.c; }
        }

        public string ResourceHeader
        {
            get { return _Item.Resource?.a; }
        }

        public string Section
        {
            get { return _Item.Resource?.b; }
        }
    }

    private class ResourceCommands : CommandHandlerBase
    {
        private readonly EmbeddedResourceItem _Item;

        public ResourceCommands(EmbeddedResourceItem item)
        {
            _Item = item;
        }

        public object CommandId
        {
            get { return ItemCommand.ResourceItemMenu; }
        }

        public void Execute(CommandContext sender, object command)
        {
            if (command is ItemCommand c)
            {
                if (c == ItemCommand.NavigateToResourceHeader)
                {
                    // Opens the resource header path a, normalized, with no specific line or
                    // column.
                    IdeHost.h2.a1.g1_2(PathUtils.NormalizePath(_Item.Resource.a), -1, -1, EditorFlags.Auto);
                    return;
                }
                else if (c == ItemCommand.NavigateToResourceString)
                {
                    // An error message is shown only when the output navigator exists but the
                    // symbol c is not found. With no navigator the command does nothing.
                    SourceNavigator document = IdeHost.h2.a1.u2(CommandIds.ProjectOutput) as SourceNavigator;
                    if (document != null && !document.NavigateToSymbol(_Item.Resource.c))
                        MessageService.h(
                            "Could not find the '" + _Item.Resource.c + "' symbol in the project output. Make sure the code explicitly uses the resource, or enable the 'Link When not Used' option.", new object[0]);
                    return;
                }
            }
            else if (command is ContextCommand c2)
            {
                if (c2 == ContextCommand.Properties)
                {
                    _Item.ccw.y8(_Item.Resource?.e);
                    return;
                }
            }
        }

        public bool? CanExecute(object command)
        {
            // Enables the two navigation commands and Properties, and returns null for everything
            // else.
            if (command is ItemCommand c)
            {
                if (c == ItemCommand.NavigateToResourceHeader || c == ItemCommand.NavigateToResourceString)
                    return true;
            }
            else if (command is ContextCommand c2)
            {
                if (c2 == ContextCommand.Properties)
                    return true;
            }

            return null;
        }
    }
}
