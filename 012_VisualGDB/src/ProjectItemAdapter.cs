/*
 * An EnvDTE.ProjectItem adapter wraps a ProjectItem2 for automation clients. The name, kind, file
 * path and child collection are all taken from the wrapped item. Open routes through the
 * containing project's hierarchy and its document manager. Most editing and state members throw
 * NotImplementedException.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using EnvDTE;

internal class ProjectItemAdapter : EnvDTE.ProjectItem
{
    /// <summary>
    /// Wrapped node; the name, kind, file and children all come from it.
    /// </summary>
    readonly ProjectItem2 _Item;
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Jus!")]
    public ProjectItemAdapter(ProjectAdapter project,
        ProjectItem2 n, ProjectItems collection)
    {
        // The collection and project are fixed at construction; ProjectItemsCollection passes
        // itself as the collection.
        _Item = n;
        Collection = collection;
        ContainingProject = project;
    }

    public bool SaveAs(string NewFileName)
    {
        throw new NotImplementedException();
    }


    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly", Justification = "This is ok...")]
    public Window Open(string ViewKind = Constants.vsViewKindPrimary)
    {
        // The project's Object is its ProjectHierarchy, whose document manager opens the file.
        var hierarchy = (ProjectHierarchy) ContainingProject.Object;
        // ViewKind arrives as a brace-enclosed GUID string, and the braces are trimmed before
        // parsing. The item key pairs the hierarchy with the id that hierarchy assigns to this
        // node.
        var varFrame =
            hierarchy.documentManager.OpenDocument(new ItemKey(hierarchy, hierarchy.GetItemId(_Item)),
                _Item.GetFile(),
                RunningDocumentTracker.OpenMode.Default, false,
                new Guid(ViewKind.Trim(new[] {'{', '}'})), null);

        // The frame returned by OpenDocument is converted into a DTE Window.
        return Microsoft.VisualStudio.Shell.VsShellUtilities.GetWindowObject(varFrame);
    }

    public void Remove()
    {
        throw new NotImplementedException();
    }

    public void ExpandView()
    {
        throw new NotImplementedException();
    }

    public void Save(string FileName = "")
    {
        throw new NotImplementedException();
    }

    public void Delete()
    {
        throw new NotImplementedException();
    }

    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Used by Env DTE")]
    public bool IsDirty
    {
        get
        {
            throw new NotImplementedException();
        }
        set
        {
            throw new NotImplementedException();
        }
    }

    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "short", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Used by Env DTE")]
    public string get_FileNames(short Index)
    {
        // Index is ignored: each item maps to exactly one file, consistent with FileCount
        // returning 1.
        return _Item.GetFile().FullPath;
    }

    public short FileCount
    {
        get { return 1; }
    }

    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Used by Env DTE")]
    public string Name
    {
        get
        {
            return _Item.GetDisplayName();
        }
        set
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// The ProjectItems collection that created this adapter.
    /// </summary>
    public ProjectItems Collection
    {
        get; private set;
    }

    public Properties Properties
    {
        get { throw new NotImplementedException(); }
    }

    public DTE DTE
    {
        // Taken from the containing project rather than stored per item.
        get { return ContainingProject.DTE; }
    }

    public string Kind
    {
        // Guid.ToString gives the default hyphenated format without braces.
        get { return _Item.GetTypeGuid().ToString(); }
    }

    public ProjectItems ProjectItems
    {
        get
        {
            // Built once on first access, with this adapter as the collection's Parent.
            if (_ProjectItems == null)
            {
                // The cast holds because the constructor only accepts a ProjectAdapter.
                _ProjectItems = new ProjectItemsCollection((ProjectAdapter) ContainingProject, _Item, this);
            }
            return _ProjectItems;
        }
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Used by Env DTE")]
    public bool get_IsOpen(string ViewKind = Constants.vsViewKindAny)
    {
        throw new NotImplementedException();
    }

    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Used by Env DTE")]
    public object Object
    {
        // Returns the wrapped ProjectItem2 itself.
        get { return _Item; }
    }

    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Used by Env DTE")]
    public object get_Extender(string ExtenderName)
    {
        return null;
    }

    public object ExtenderNames
    {
        get { return null; }
    }

    public string ExtenderCATID
    {
        get { return null; }
    }

    [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Used by Env DTE")]
    public bool Saved
    {
        get
        {
            throw new NotImplementedException();
        }
        set
        {
            throw new NotImplementedException();
        }
    }

    public ConfigurationManager ConfigurationManager
    {
        get
        {
            throw new NotImplementedException();
        }
    }

    public FileCodeModel FileCodeModel
    {
        get { throw new NotImplementedException(); }
    }

    public Document Document
    {
        get { throw new NotImplementedException(); }
    }

    public Project SubProject
    {
        // Items never expose a nested project.
        get { return null; }
    }

    public Project ContainingProject { get;  private set; }
    /// <summary>
    /// Lazily created child collection; see ProjectItems.
    /// </summary>
    private ProjectItemsCollection _ProjectItems;
}
