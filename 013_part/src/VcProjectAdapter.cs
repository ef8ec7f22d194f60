/*
 * Wraps a Visual C++ project-engine project behind the IVCProject interface. Callers can list and
 * add configurations and platforms, enumerate files, and read project references from the
 * solution's build dependencies. Each configuration is wrapped as MakefileConfiguration when its
 * type is unknown (NMake) and as MSBuildConfiguration otherwise. The nested ProjectFolderAdapter
 * presents the project root as a folder, reading and changing the same VCProject through its outer
 * adapter. Collection properties build new wrapper arrays on every read, and nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using GalleRio;

///////////////////////////////////////////////////// VC project ///////////////////////////////////////////////

class VcProjectAdapter : IVCProject
{
  /// <summary>
  /// The underlying project that every member reads and changes, including the nested folder
  /// adapter.
  /// </summary>
  private VCProject vcxp;
  private Solution _solution;
  /// <summary>
  /// Compared exactly and case-sensitively with the file names the DTE reports for build
  /// dependencies, so it must be in the same form.
  /// </summary>
  private string _projectFileName;

  public VcProjectAdapter(Solution solution, VCProject project, string projectFileName)
  {
    _solution = solution;
    vcxp = project;
    _projectFileName = projectFileName;
  }

  public string Name { get { return vcxp.Name;} }
  public string FullPath { get { return vcxp.ProjectFile;} }

  public IVCConfiguration[] Configurations
  {
    get
    {
      var lst = new List<IVCConfiguration>();
      // A configuration that throws ObjectDisposedException is skipped, so the array can be
      // shorter than the underlying collection.
      foreach (VCConfiguration c in (IVCCollection)vcxp.Configurations)
        try // All operations involving vcxConfig object may throw some exceptions
        { 
          var ct = c.ConfigurationType; 
          if (ct == ConfigurationTypes.typeUnknown)
            lst.Add(new MakefileConfiguration(c)); // nmake indeed
          else
            lst.Add(new MSBuildConfiguration(c));
        }
        catch (ObjectDisposedException) {} // Can happen for Unloaded projects
      return lst.ToArray(); 
    }
  }

  /// <summary>
  /// Adding a name can produce one configuration per platform. Each one with that name is set to
  /// Application, given a toolset, then set to Unknown to become NMake. Only the first match is
  /// wrapped, together with platformSource. Null is returned when none matched or every attempt
  /// threw.
  /// </summary>
  public IMakeConfiguration AddMakeConfiguration(IMakeConfiguration platformSource, string newCfgName)
  {
    using (var perf = Diagnostics2.Instance.CreatePerformanceMarker())
    {
      perf?.SetOperation("Adding configuration " + newCfgName + "...");

      vcxp.AddConfiguration(newCfgName);
      perf?.SetOperation("Searching for matching configuration objects...");

      var matchingConfigs = new List<VCConfiguration>();

      foreach (VCConfiguration c in (IVCCollection)vcxp.Configurations)
      try // We need to wrap all vc configuration operations in try-catch, since we can have exceptions like ObjectDisposedException being thrown in weird circumstnaces (when projects unload or when we enumerate invalid/open configurations)
      {
        if (c.ConfigurationName == newCfgName)
        {
          perf?.SetOperation(string.Format("Found {0}, type={1}...", c.Name, c.ConfigurationType));

          c.ConfigurationType = ConfigurationTypes.typeApplication;
          try
          {
            var pstorage = c.Rules.Item("ConfigurationGeneral") as IVCRulePropertyStorage;
            if (pstorage != null)
            {
              // The DTE version loses its dots and gains a "v" prefix, for example "12.0" becomes
              // "120" and then "v120". A failure here is swallowed and the NMake conversion still
              // goes ahead.
              var ver = _solution.DTE.Version.Replace(".", "");
              pstorage.SetPropertyValue("PlatformToolset", "v" + ver); // Does NOT throw if not found. We also need to work with vc12 here (version 2013), so config can have a different version
            }
          }
          catch { }
          c.ConfigurationType = ConfigurationTypes.typeUnknown; // This DOES convert things to NMake
          perf?.SetOperation("Set type to 'NMake'");

          var t = (VCNMakeTool)((IVCCollection) c.Tools).Item("VCNMakeTool");
          perf?.SetOperation("NMake tool " + ((t != null) ? ("found") : ("NOT FOUND")));

          matchingConfigs.Add(c);
        }
      }
      catch {} // Let's try other configs

      perf?.SetOperation(string.Format("Found {0} matching configurations.", matchingConfigs.Count));

      // Every match was converted to NMake above, but only the first is returned.
      if (matchingConfigs.Count > 0)
        return new MakefileConfiguration(matchingConfigs[0], platformSource);
      else
        return null;
    }
  }

  /// <summary>
  /// Unlike AddMakeConfiguration there is no try-catch here, so exceptions from the project engine
  /// reach the caller. Only the first configuration with the name is converted and returned.
  /// </summary>
  public IMSBuildConfiguration AddMSBuildConfiguration(string newCfgName)
  {
    vcxp.AddConfiguration(newCfgName);
    foreach (VCConfiguration c in (IVCCollection)vcxp.Configurations)
    if (c.ConfigurationName == newCfgName)
    {
      c.ConfigurationType = ConfigurationTypes.typeApplication; // This DOES convert things to VC
      return new MSBuildConfiguration(c);
    }

    return null;
  }

  /// <summary>
  /// The result is index-aligned with configNames. A slot stays null when no configuration of that
  /// name exists on the new platform.
  /// </summary>
  public IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string newPlatformName, params string[] configNames)
  {
    vcxp.AddPlatform(newPlatformName);
    var ret = new IMSBuildConfiguration[configNames.Length];
    foreach (var cn in configNames) vcxp.AddConfiguration(cn);
    // Example: for platform "x64" and names {"Debug","Release"}, the configuration "Release|x64"
    // fills ret[1]. If a name is repeated, the break fills only its first index.
    foreach (VCConfiguration c in (IVCCollection)vcxp.Configurations)
      if (c.Name.EndsWith("|" + newPlatformName))
      {
        var cn = c.ConfigurationName;
        for (int i = 0; i < configNames.Length; i++)
          if (cn == configNames[i])
          {
            ret[i] = new MSBuildConfiguration(c);
            break; // We have a match, no need to continue
          }
      }
    return ret;
  }

  public IProjectFile[] AllFileObjects
  {
    get
    {
      var lst = new List<IProjectFile>();
      foreach (VCFile f in (IVCCollection)vcxp.Files) lst.Add(new ProjectFileWrapper(f));
      return lst.ToArray();
    }
  }

  public string[] ReferencedProjectFullPaths
  {
    get
    {
      var ret = new List<string>();
      // We don't use the very ugly logic described at http://connect.microsoft.com/VisualStudio/feedback/details/419308/envdte-dte-solution-solutionbuild-buildprojectdependencies-do-not-serialize-to-vcxproj
      // We already have solution ready. Let's use standard solution api
      var dependencies = _solution.SolutionBuild.BuildDependencies;
      // Only dependency entries for this project's file contribute. Each required project is cast
      // to EnvDTE.Project, and its FileName is collected as is, so duplicates are possible.
      foreach (BuildDependency d in dependencies)
      if (d.Project != null && d.Project.FileName == _projectFileName) // .Project maybe null for external wrappers
      foreach (var dep in (object[]) d.RequiredProjects)
        ret.Add(((EnvDTE.Project) dep).FileName);
      return ret.ToArray();
    }
  }

  /// <summary>
  /// The cast throws if the project's automation object is not an EnvDTE Project.
  /// </summary>
  public object Object {get {return (Project)vcxp.Object;}}

  /// <summary>
  /// Only items whose automation object is a VCFilter yield a folder. A null item or any other kind
  /// of item gives null.
  /// </summary>
  public IProjectFolder GetFolderForItem(ProjectItem pi)
  {
    if (pi == null) return null;
    VCFilter vcf = pi.Object as VCFilter;
    if (vcf == null) return null;
    return new ProjectFolderWrapper(vcf, false);
  }

  public void AddReferenceToProject(EnvDTE.Project p)
  {
    var references = vcxp.VCReferences as VCReferences;
    var newProject = (VCProjectReference)references.AddProjectReference(p);
  }

  public IProjectFile TryGetFileByName(string file)
  {
    // Returns null when the item found is not a VCFile.
    var f = ((IVCCollection)vcxp.Files).Item(file) as VCFile;
    if (f == null) return null;
    return new ProjectFileWrapper(f);
  }

  /// <summary>
  /// Each read creates a new adapter, but all of them share this project.
  /// </summary>
  public IProjectFolder RootPseudofolder { get { return new ProjectFolderAdapter(this); } }

  public void AddProjectReference(IVCProject p)
  {
    vcxp.AddProjectReference(p.Object);
  }

  private class ProjectFolderAdapter : IProjectFolder
  {
    private VcProjectAdapter _project;

    public ProjectFolderAdapter(VcProjectAdapter project)
    {
      _project = project;
    }

    public IProjectFolder[] Subfolders
    {
      get
      {
        var lst = new List<IProjectFolder>();
        // Items is split by type: VCFilter entries become subfolders here, and VCFile entries are
        // picked up by Files below.
        foreach (object item in (IVCCollection)_project.vcxp.Items)
          if (item is VCFilter)
            lst.Add(new ProjectFolderWrapper((VCFilter)item, false));
        return lst.ToArray();
      }
    }

    public IProjectFile[] Files
    {
      get
      {
        var lst = new List<IProjectFile>();
        foreach (object item in (IVCCollection)_project.vcxp.Items)
          if (item is VCFile)
            lst.Add(new ProjectFileWrapper((VCFile)item));
        return lst.ToArray();
      }
    }

    public IProjectFile GetOrAddFile(string path)
    {
      try
      {
        // The lookup uses the file name, and the found file is returned only when its full path is
        // the given path.
        var existing = ((IVCCollection)_project.vcxp.Files).Item(Path.GetFileName(path)) as VCFile;
        // Example: with the project at C:\p\a.vcxproj, the path "src\x.cpp" resolves to
        // C:\p\src\x.cpp. An existing x.cpp at C:\p\other\x.cpp fails this test, so the file is
        // added anew. An exception in the lookup also falls through to AddFile.
        if (existing != null && string.Equals(existing.FullPath, Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_project.vcxp.ProjectFile), path)), StringComparison.OrdinalIgnoreCase))
          return new ProjectFileWrapper(existing);
      }
      catch { }
      var f = (VCFile)_project.vcxp.AddFile(path);
      return new ProjectFileWrapper(f);
    }

    public bool RemoveFilesNamed(string relativePath)
    {
      var toRemove = new List<VCFile>();
      // Matches are gathered first and removed afterwards, so the collection is not changed while
      // it is being enumerated. The comparison is on RelativePath and ignores case, and every
      // match is removed.
      foreach (VCFile f in (IVCCollection)_project.vcxp.Files)
        if (StringComparer.InvariantCultureIgnoreCase.Compare(f.RelativePath, relativePath) == 0)
          toRemove.Add(f);
      foreach (var f in toRemove)
        _project.vcxp.RemoveFile(f);
      // True when at least one file was removed.
      return toRemove.Count != 0;
    }

    public string Name { get { return _project.vcxp.Name; } }

    public void RemoveAllFiles()
    {
      var toRemove = new List<VCFile>();
      // Copying everything into a list first means removing files does not disturb the
      // enumeration.
      foreach (VCFile f in (IVCCollection)_project.vcxp.Files)
        toRemove.Add(f);
      foreach (var f in toRemove)
        _project.vcxp.RemoveFile(f);
    }

    public void DoNothing()
    {
    }

    public void RemoveFilter(string name)
    {
      // Only the first filter whose name matches exactly (case-sensitive) is removed. Returning
      // right away also stops the enumeration over the changed collection. If no filter matches,
      // nothing happens.
      foreach (VCFilter flt in (IVCCollection)_project.vcxp.Filters)
        if (flt.Name == name)
        {
          flt.Remove();
          return;
        }
    }
  }
}
