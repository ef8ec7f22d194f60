/*
 * Adapts one Visual C++ project from the VC project engine to the package's IVCProject interface.
 * It holds the VCProject, the owning solution and the project's path, and its members read or
 * change the live project on each call instead of caching anything. Configurations are wrapped as
 * NMakeConfiguration when their type is typeUnknown and as MSBuildConfiguration otherwise. Files
 * and filters are wrapped as VcProjectFile and VcProjectFolder. The nested RootFolder presents the
 * project's top level as a folder. The Add methods call AddConfiguration by name and then find the
 * new entries by scanning all configurations for that name.
 */
using EnvDTE;
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Dravidor;

class ConfigurationSet : GalleRio.IVCProject
{
  private VCProject vcProject;
  private Solution solution;
  /// <summary>
  /// The DTE FullName passed in at construction; ReferencedProjectFullPaths compares it exactly
  /// with each build dependency's project FileName.
  /// </summary>
  private string projectPath;
  public ConfigurationSet(Solution solution, VCProject vcProject, string projectPath)
  {
    this.solution = solution;
    this.vcProject = vcProject;
    this.projectPath = projectPath;
  }

  public string Name
  {
    get { return vcProject.Name; }
  }

  public string FullPath
  {
    get { return vcProject.ProjectFile; }
  }

  public GalleRio.IVCConfiguration[] Configurations
  {
    get
    {
      List<GalleRio.IVCConfiguration> result = new List<GalleRio.IVCConfiguration>();
      foreach (VCConfiguration config in vcProject.Configurations as IVCCollection)
      {
        // A configuration that throws ObjectDisposedException is skipped, so the array can be
        // shorter than the collection.
        try
        {
          ConfigurationTypes configType = config.ConfigurationType;
          if (configType == ConfigurationTypes.typeUnknown)
            result.Add(new NMakeConfiguration(config));
          else
            result.Add(new MSBuildConfiguration(config));
        }
        catch (ObjectDisposedException)
        {
        }
      }
      return result.ToArray();
    }
  }

  /// <summary>
  /// Every configuration carrying the new name is switched to typeUnknown, which Configurations
  /// treats as NMake. Failures on any single configuration are swallowed, and the result is null
  /// when nothing matched.
  /// </summary>
  public IMakeConfiguration AddMakeConfiguration(GalleRio.IMakeConfiguration template, string name)
  {
    using (ProgressNotifications.SearchTrace trace = Diagnostics2.Log.k())
    {
      // The trace may be null, hence the null-conditional calls.
      trace?.b("Adding configuration " + name + "...");
      vcProject.AddConfiguration(name);
      trace?.b("Searching for matching configuration objects...");
      List<VCConfiguration> matches = new List<VCConfiguration>();
      foreach (VCConfiguration config in vcProject.Configurations as IVCCollection)
      {
        try
        {
          if (config.ConfigurationName == name)
          {
            trace?.b(string.Format("Found {0}, type={1}...", config.Name, config.ConfigurationType));
            config.ConfigurationType = ConfigurationTypes.typeUnknown;
            trace?.b("Set type to 'NMake'");
            // The tool is looked up only so the trace records whether it exists.
            VCNMakeTool nmakeTool = (VCNMakeTool)(config.Tools as IVCCollection).Item("VCNMakeTool");
            trace?.b("NMake tool " + ((nmakeTool != null) ? "found" : "NOT FOUND"));
            matches.Add(config);
          }
        }
        catch
        {
        }
      }
      trace?.b(string.Format("Found {0} matching configurations.", matches.Count));
      // If the name now exists on several platforms, all of them were switched, but only the first
      // match is returned with the template.
      if (matches.Count > 0)
        return new NMakeConfiguration(matches[0], template);
      else
        return null;
    }
  }

  /// <summary>
  /// Only the first configuration with the name is set to typeApplication and returned; same-named
  /// entries on other platforms keep their type. Returns null when no match is found.
  /// </summary>
  public IMSBuildConfiguration AddMSBuildConfiguration(string name)
  {
    vcProject.AddConfiguration(name);

    foreach (VCConfiguration config in vcProject.Configurations as IVCCollection)
      if (config.ConfigurationName == name)
      {
        config.ConfigurationType = ConfigurationTypes.typeApplication;
        return new MSBuildConfiguration(config);
      }
    return null;
  }

  /// <summary>
  /// Configuration names have the form "Config|Platform", so the EndsWith test picks the new
  /// platform's entries. result is parallel to configurationNames: for {"Debug","Release"} and
  /// platform "ARM", Debug|ARM goes to result[0]. Because of the break, a name listed twice fills
  /// only its first index, and an unmatched name leaves a null.
  /// </summary>
  public IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platform, params string[] configurationNames)
  {
    vcProject.AddPlatform(platform);
    IMSBuildConfiguration[] result = new IMSBuildConfiguration[configurationNames.Length];
    foreach (string configName in configurationNames)
      vcProject.AddConfiguration(configName);

    foreach (VCConfiguration config in vcProject.Configurations as IVCCollection)
      if (config.Name.EndsWith("|" + platform))
      {
        string configName = config.ConfigurationName;
        for (int i = 0; i < configurationNames.Length; i++)
          if (configName == configurationNames[i])
          {
            result[i] = new MSBuildConfiguration(config);
            break;
          }
      }
    return result;
  }

  /// <summary>
  /// Lists every file in the project regardless of which filter holds it.
  /// </summary>
  public IProjectFile[] AllFileObjects
  {
    get
    {
      List<GalleRio.IProjectFile> result = new List<GalleRio.IProjectFile>();
      foreach (VCFile file in vcProject.Files as IVCCollection)
        result.Add(new VcProjectFile(file));
      return result.ToArray();
    }
  }

  /// <summary>
  /// The project root seen as a folder; each member reads the owner's vcProject at the time it is
  /// called.
  /// </summary>
  class RootFolder : GalleRio.IProjectFolder
  {
    private ConfigurationSet owner;
    public RootFolder(ConfigurationSet owner)
    { this.owner = owner; }
    public IProjectFolder[] Subfolders
    {
      get
      {
        List<GalleRio.IProjectFolder> result = new List<GalleRio.IProjectFolder>();
        // Only top-level items are visited, so nested filters and files are not included here.
        foreach (object item in owner.vcProject.Items as IVCCollection)
          if (item is VCFilter)
            result.Add(new VcProjectFolder(item as VCFilter, false));
        return result.ToArray();
      }
    }

    public IProjectFile[] Files
    {
      get
      {
        List<GalleRio.IProjectFile> result = new List<GalleRio.IProjectFile>();
        foreach (object item in owner.vcProject.Items as IVCCollection)
          if (item is VCFile)
            result.Add(new VcProjectFile(item as VCFile));
        return result.ToArray();
      }
    }

    /// <summary>
    /// The lookup uses the file name, and the found file is returned only when its full path is
    /// path. A lookup that throws falls through to AddFile.
    /// </summary>
    public IProjectFile GetOrAddFile(string path)
    {
      try
      {
        // The relative path is resolved against the project file's directory. For a project in
        // C:\p and path "src\a.c", the target is C:\p\src\a.c, compared ignoring case. A
        // same-named file elsewhere therefore leads to adding a new file.
        VCFile existing = (owner.vcProject.Files as IVCCollection).Item(System.IO.Path.GetFileName(path)) as VCFile;
        if (existing != null && string.Equals(existing.FullPath, System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(owner.vcProject.ProjectFile), path)), StringComparison.OrdinalIgnoreCase))
          return new VcProjectFile(existing);
      }
      catch
      {
      }
      VCFile added = owner.vcProject.AddFile(path) as VCFile;
      return new VcProjectFile(added);
    }

    /// <summary>
    /// Matches are collected first and removed afterwards, so the Files collection is not changed
    /// while it is being enumerated. The comparison is invariant-culture and ignores case, and the
    /// method returns true if anything was removed.
    /// </summary>
    public bool RemoveFilesByRelativePath(string relativePath)
    {
      List<VCFile> toRemove = new List<VCFile>();
      Func<VCFile, string> getPath = (VCFile file) =>
      {
        return file.RelativePath;
      };
      foreach (VCFile file in owner.vcProject.Files as IVCCollection)
      {
        if (StringComparer.InvariantCultureIgnoreCase.Compare(getPath(file), relativePath) == 0)
          toRemove.Add(file);
      }
      foreach (VCFile file in toRemove)
        owner.vcProject.RemoveFile(file);
      return toRemove.Count != 0;
    }

    public string Name
    {
      get { return owner.vcProject.Name; }
    }

    public void ClearFiles()
    {
      List<VCFile> toRemove = new List<VCFile>();
      foreach (VCFile file in owner.vcProject.Files as IVCCollection)
        toRemove.Add(file);
      foreach (VCFile file in toRemove)
        owner.vcProject.RemoveFile(file);
    }

    public void DoNothing()
    {
    }

    public void RemoveFilter(string name)
    {
      // The name comparison is exact and case-sensitive, and only the first matching filter is
      // removed.
      foreach (VCFilter filter in owner.vcProject.Filters as IVCCollection)
        if (filter.Name == name)
        {
          filter.Remove();
          return;
        }
    }
  }
  public IProjectFolder RootPseudofolder
  {
    get
    {
      // A new RootFolder is built on each access; it holds no state except the owner.
      return new RootFolder(this);
    }
  }

  public void AddProjectReference(GalleRio.IVCProject project)
  {
    vcProject.AddProjectReference(project.Object);
  }

  /// <summary>
  /// Built from the solution's build dependencies, not from the project's own references. A project
  /// listed under several dependency entries would appear more than once.
  /// </summary>
  public string[] ReferencedProjectFullPaths
  {
    get
    {
      List<string> result = new List<string>();
      BuildDependencies dependencies = solution.SolutionBuild.BuildDependencies;
      foreach (BuildDependency dependency in dependencies)
        if (dependency.Project != null && dependency.Project.FileName == projectPath)
          foreach (Project required in dependency.RequiredProjects as object[])
            result.Add(required.FileName);
      return result.ToArray();
    }
  }

  public object Object
  {
    // The DTE Project behind the VC project; AddProjectReference passes another IVCProject's
    // Object to the VC engine.
    get { return (EnvDTE.Project)vcProject.Object; }
  }

  public IProjectFolder GetFilterFolder(EnvDTE.ProjectItem item)
  {
    // Returns null both for a null item and for an item that is not a filter.
    if (item == null)
      return null;
    VCFilter filter = item.Object as VCFilter;
    if (filter == null)
      return null;
    return new VcProjectFolder(filter, false);
  }

  public void AddReferenceToProject(Project project)
  {
    VCReferences references = vcProject.VCReferences as VCReferences;
    VCProjectReference reference = references.AddProjectReference(project) as VCProjectReference;
  }

  public IProjectFile TryGetFileByName(string name)
  {
    // Looked up by name through the collection's Item; a null result becomes null rather than an
    // empty wrapper.
    VCFile file = (vcProject.Files as IVCCollection).Item(name) as VCFile;
    if (file == null)
      return null;
    return new VcProjectFile(file);
  }
}
