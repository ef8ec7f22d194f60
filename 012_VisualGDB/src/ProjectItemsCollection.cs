/*
 * The children of a ProjectItem2 are presented as an EnvDTE.ProjectItems collection. On first
 * access, the child list is converted into ProjectItemAdapter objects and cached; Item and
 * enumeration then read that cache. Count, however, asks the parent each time. Every add operation
 * throws NotImplementedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using EnvDTE;
using MeldeTia.Tools;

internal class ProjectItemsCollection : ProjectItems, IEnumerable
{
    private ProjectAdapter _Owner;

    private readonly ProjectItem2 _Parent;
    /// <summary>
    /// Object returned by Parent: the ProjectAdapter for the root collection, or the
    /// ProjectItemAdapter for a nested one.
    /// </summary>
    private readonly object _Me;
    private EnvDTE.ProjectItem[] _Items;


    public ProjectItemsCollection(ProjectAdapter owner,
        ProjectItem2 n, object me)
    {
        _Owner = owner;
        _Parent = n;
        _Me = me;
    }

    private EnvDTE.ProjectItem[] _ProjectItems
    {
        get
        {
            // Computed on first use and kept, so children added to the parent later are not seen
            // by Item or by enumeration.
            if (_Items == null)
            {
                _Items = _Parent.GetChildren().EnsureNotNull()
                    .Select(Conv)
                    .Where(a => a != null).ToArray();
            }
            return _Items;
        }
    }

    private EnvDTE.ProjectItem Conv(ProjectItem2 a)
    {
        // Each adapter receives this collection as its Collection.
        return new ProjectItemAdapter(_Owner, a, this);
    }

    public EnvDTE.ProjectItem Item(object indexOrName)
    {
        // The argument is converted to an integer and treated as a 1-based position: Item(1)
        // returns the first element.
        return _ProjectItems[Convert.ToInt32(indexOrName) - 1];
    }

    public IEnumerator GetEnumerator()
    {
        var x = _ProjectItems;
        return x.GetEnumerator();
    }

    public EnvDTE.ProjectItem AddFromFile(string FileName)
    {
        throw new NotImplementedException();
    }

    public EnvDTE.ProjectItem AddFromTemplate(string FileName, string Name)
    {
        throw new NotImplementedException();
    }

    public EnvDTE.ProjectItem AddFromDirectory(string Directory)
    {
        throw new NotImplementedException();
    }

    public EnvDTE.ProjectItem AddFolder(string Name, string Kind = EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
    {
        throw new NotImplementedException();
    }

    public EnvDTE.ProjectItem AddFromFileCopy(string FilePath)
    {
        throw new NotImplementedException();
    }


    /// <summary>
    /// Returns the immediate parent object of a collection. 
    /// </summary>
    public object Parent
    {
        get { return _Me; }
    }

    /// <summary>
    /// Gets the number of objects in the collection. 
    /// </summary>
    public int Count
    {
        // Asks the parent on every call rather than using the cached array; null children count as
        // 0.
        get { return _Parent.GetChildren()?.Count ?? 0; }
    }

    /// <summary>
    /// Gets the top-level extensibility object. 
    /// </summary>
    public DTE DTE
    {
        get { return _Owner.DTE; }
    }

    /// <summary>
    /// Gets a value indicating the kind of object that the extender's collection represents. 
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Used by Env DTE")]
    public string Kind
    {
        // The kind is the parent node's type GUID, in default format without braces.
        get { return _Parent.GetTypeGuid().ToString(); }
    }

    /// <summary>
    /// Gets the Project for which this ProjectItems collection is defined. 
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Used by Env DTE")]
    public Project ContainingProject
    {
        get { return _Owner; }
    }
}
