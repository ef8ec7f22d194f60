using System;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System.IO;
using System.Runtime.InteropServices;

[ComVisible(true)]
public partial class ProjectAdapter : Project, EnvDTE.ISupportVSProperties
{
    private ProjectItemsCollection _ProjectItems;
    private ConfigurationManager _ConfigurationManager;
    private readonly ProjectHierarchy _Hierarchy;

    /// <summary>
    /// Automation (EnvDTE) view of a ProjectHierarchy. Members not backed by the hierarchy return
    /// null or throw UnsupportedOperationException.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Okay.")]
    internal ProjectAdapter(DTE dTE, ProjectHierarchy hierarchy)
    {
        DTE = dTE;
        _Hierarchy = hierarchy;
    }

    #region Project Members

    /// <summary>
    /// Saves the project at its current location.
    /// </summary>
    /// <param name="NewFileName">Not used.</param>
    [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Not used")]
    public void SaveAs(string NewFileName)
    {
        // The argument is ignored: the project is always saved where it already is.
        _Hierarchy.SaveProjectInSolution();
    }

    /// <summary>
    /// Saves the project at its current location.
    /// </summary>
    /// <param name="FileName">Optional. Not used. The full file name (with directory path) under which the project is to be saved.</param>
    public void Save(string FileName = "")
    {
        _Hierarchy.SaveProjectInSolution();
    }

    /// <summary>
    /// Not supported.
    /// </summary>
    public void Delete()
    {
        throw new UnsupportedOperationException();
    }

    /// <summary>
    /// Gets a value that is the display name (leaf node) of this item in the Solution Explorer.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Used by Env DTE")]
    public string Name
    {
        get
        {
            // For example, a project file at C:\src\mod.vkproj gives the name "mod".
            return Path.GetFileNameWithoutExtension(_Hierarchy.ItemInfo.GetProjectFile());
        }
        set
        {
            throw new UnsupportedOperationException();
        }
    }

    /// <summary>
    /// Gets the file name of the project, without its directory.
    /// </summary>
    public string FileName
    {
        get
        {
            return Path.GetFileName(_Hierarchy.ItemInfo.GetProjectFile());
        }
    }

    /// <summary>
    /// Gets a value indicating whether the project file has unsaved changes or not. True = unsaved changes
    /// </summary>
    public bool IsDirty
    {
        get { return _Hierarchy.HasUnsavedChanges; }
        set
        {
            throw new UnsupportedOperationException();
        }
    }

    public Projects Collection
    {
        get { return null; }
    }

    /// <summary>
    /// Obtains the top-level extensibility object.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "object", Justification = "Used by Env DTE")]
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Used by Env DTE")]
    public DTE DTE
    {
        get { return _dte; }
        private set { _dte = value; }
    }
    private DTE _dte;

    /// <summary>
    /// Gets the project type GUID as a string.
    /// </summary>
    public string Kind
    {
        get { return _Hierarchy.typeGuid.ToString(); }
    }

    /// <summary>
    /// Gets a <see cref="ProjectItems"/> collection that contains the items of the <see cref="Project"/>.
    /// </summary>
    public ProjectItems ProjectItems
    {
        get
        {
            // Built once on first access. Later changes to the root item's children are not
            // reflected, because the collection caches its own item array.
            if (_ProjectItems == null)
            {
                _ProjectItems = new ProjectItemsCollection(this,
                                                           _Hierarchy.RootItem,
                                                           this);
            }


            return _ProjectItems;
        }    
    }

    public Properties Properties
    {
        get { return null;  }
    }

    /// <summary>
    /// Gets a string that uniquely identifies the <see cref="Project"/> in a solution.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "string", Justification = "Used by Env DTE")]
    public string UniqueName
    {
        get { return _Hierarchy.GetUniqueProjectName(); }
    }

    /// <summary>
    /// Gets the hierarchy object behind this <see cref="Project"/>.
    /// </summary>
    public object Object
    {
        get { return _Hierarchy; }
    }

    public object Extender
    {
        get { return null;  }
    }

    public object ExtenderNames
    {
        get { return null; }
    }

    public string ExtenderCATID
    {
        get { return null; }
    }

    /// <summary>
    /// Gets the full path and name of the <see cref="Project"/>.
    /// </summary>
    public string FullName
    {
        get { return _Hierarchy.ItemInfo.GetProjectFile(); }
    }

    /// <summary>
    /// Gets a value indicating whether the project has no unsaved changes.
    /// </summary>
    public bool Saved
    {
        get
        {
            return !_Hierarchy.HasUnsavedChanges;
        }
        set
        {
            throw new UnsupportedOperationException();
        }
    }

    /// <summary>
    /// Gets a <see cref="ConfigurationManager"/> object associated with a <see cref="Project"/> object.
    /// </summary>
    public ConfigurationManager ConfigurationManager
    {
        get
        {
            // Runs on the COM thread because the extensibility service and the configuration
            // manager are COM objects. The result is cached after the first successful lookup.
            return ServiceLocator.EnsureCOMThread(() =>
            {
                if (_ConfigurationManager == null)
                {
                    var extensibility = _Hierarchy.GetService4<EnvDTE.IVsExtensibility, IVsExtensibility3>();

                    // Any failure to obtain the manager throws, and nothing is cached, so the next
                    // access tries again.
                    if (extensibility == null)
                        throw new System.InvalidOperationException();

                    object configmgr;
                    ErrorHandler.ThrowOnFailure(extensibility.GetConfigMgr(_Hierarchy,
                                                                           VSConstants.VSITEMID_ROOT, out configmgr));
                    if (configmgr == null)
                        throw new System.InvalidOperationException();
                    _ConfigurationManager = (ConfigurationManager) configmgr;
                }
                return _ConfigurationManager;
            }, false);
        }
    }

    public Globals Globals
    {
        get { return null;  }
    }

    public EnvDTE.ProjectItem ParentProjectItem
    {
        get { return null; }
    }

    public EnvDTE.CodeModel CodeModel
    {
        get { return null;  }
    }

    public object get_Extender(string ExtenderName)
    {
        return null;
    }

    public void NotifyPropertiesDelete()
    {
    }

    #endregion
}
