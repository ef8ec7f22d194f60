/*
 * Creates new Visual C++ (.vcxproj) projects in a solution and wraps existing ones for the rest of
 * the package. CreateProject picks a template: the bundled MSBuild template when options are
 * given, otherwise a bundled NMake template or, failing that, a Visual C++ default template. It
 * then adds the template to the solution, adds three file filters and returns the project wrapped
 * in a ConfigurationSet. WrapProject, ToVcProject and the interface's GetVCProject all wrap an
 * existing DTE project the same way, returning null when no VCProject stands behind it.
 */
using Microsoft.VisualStudio.VCProjectEngine;
using System;
using System.Linq;
using EnvDTE;
using Dravidor;
using System.IO;
using GalleRio;
using System.Reflection;
using System.Xml.Serialization;
using VisualGDB.VSPackage;

public class ConfigurationResolver : IVcProjectResolver
{
  public string FileExtension
  {
    get
    {
      // Returned without a leading dot; CreateProject puts "default." in front of it to build the
      // fallback template file name.
      return "vcxproj";
    }
  }

  /// <summary>
  /// extensions is a semicolon-separated list such as "h;hpp", stored as the new filter's Filter
  /// property.
  /// </summary>
  private static VCFilter AddFilter(VCProject project, string name, string extensions)
  {
    VCFilter filter = (VCFilter)project.AddFilter(name);
    filter.Filter = extensions;
    return filter;
  }

  public GalleRio.IVCProject CreateProject(Solution solution, string directory, string projectName, string vsDirectory, bool exclusive, MSBuildSystemOptions options)
  {
    string templatePath = null;
    bool isNMakeTemplate = false;
    if(options != null)
    {
      // The value of ServiceLocator.SettingsAccess.o_2() is placed after "vs" in the template file
      // name. Unlike the NMake case below, this path is not checked for existence here.
      templatePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ServiceLocator.GetMainAssemblyPath()), string.Format("ProjectTemplates\\vs{0}.vcxproj", ServiceLocator.SettingsAccess.o_2()));
    } else
    {
      // The NMake template is used only if the file exists. isNMakeTemplate records that it was
      // used so the configuration types it defines are left alone further down.
      string candidate = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ServiceLocator.GetMainAssemblyPath()), string.Format("ProjectTemplates\\vs{0}-NMake.vcxproj", ServiceLocator.SettingsAccess.o_2()));
      if (System.IO.File.Exists(candidate))
      {
        templatePath = candidate;
        isNMakeTemplate = true;
      }
    }

    // Reached only when options is null and no bundled NMake template exists.
    if (templatePath == null)
    {
      // vsDirectory is concatenated directly, so it must end with a backslash for this and the
      // candidates below to form valid paths.
      templatePath = vsDirectory + "..\\..\\VC\\VCWizards\\default." + FileExtension;
      if (!File.Exists(templatePath))
      {
        // Tried in order, and the first existing file wins; the last candidate sits beside the
        // executing assembly.
        string[] candidates = new string[]
        {
            vsDirectory + "VC\\VCWizards\\default." + FileExtension,
            Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "default.vcxproj")
        };
        foreach (string candidate in candidates)
        {
          if (File.Exists(candidate))
          {
            templatePath = candidate;
            break;
          }
        }
        // If no candidate existed, templatePath still holds the first path (the
        // "..\..\VC\VCWizards" one), so that is the path logged and reported.
        if (!File.Exists(templatePath))
        {
          Diagnostics2.Log.b("Missing " + templatePath);

          VisualGDB.VSPackage.VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from " + templatePath + " (" + templatePath + " does not exist)", null);
          throw new OperationCanceledException();
        }
      }
    }
    Project project;
    try
    {
      // For projectName "Foo.vcxproj" this checks directory\Foo.
      string subdirectory = Path.Combine(directory, Path.GetFileNameWithoutExtension(projectName));
      if (Directory.Exists(subdirectory))
      {
        string message = "Visual Studio will not be able to create a project in " + directory + " because it already has a '" + Path.GetFileNameWithoutExtension(projectName) + "' subdirectory.";
        // Only an empty folder is offered for deletion; if the prompt returns false the folder
        // stays and AddFromTemplate still runs. A non-empty folder raises a plain Exception, which
        // the COMException handler below does not catch, so it reaches the caller.
        if (Directory.GetFiles(subdirectory).Length == 0 && Directory.GetDirectories(subdirectory).Length == 0)
        {
          if (ErrorReporter2.n(message + "\nDo you want to delete " + subdirectory + "?"))
            Directory.Delete(subdirectory);
        }
        else
          throw new Exception(message);
      }
      project = solution.AddFromTemplate(templatePath, directory, projectName, exclusive);
    }
    catch (System.Runtime.InteropServices.COMException ex)
    {
      // COM failures while adding the template are reported and turned into cancellation, the same
      // as a missing template.
      VisualGDB.VSPackage.VisualGDBPackageCommon.ReportMissingVCPPTools("Failed to create a project from " + templatePath, ex);
      throw new OperationCanceledException();
    }
    if (project == null)
      return null;
    VCProject vcProject = (VCProject)project.Object;
    if (vcProject == null)
      return null;
    VCFilter sourceFilter;
    VCFilter headerFilter;
    sourceFilter = AddFilter(vcProject, "Source files", "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx");
    headerFilter = AddFilter(vcProject, "Header files", "h;hpp;hxx;hm;inl;inc;xsd");
    AddFilter(vcProject, "Resource files", "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav");
    // Only the generic default template gets its configurations set to typeUnknown, so that
    // ConfigurationSet.Configurations wraps them as NMakeConfiguration.
    if (options == null && !isNMakeTemplate)
      foreach (VCConfiguration config in vcProject.Configurations as IVCCollection)
        config.ConfigurationType = ConfigurationTypes.typeUnknown;
    return new ConfigurationSet(solution, vcProject, project.FullName);
  }

  /// <summary>
  /// Uses an as-cast, so a non-VC project gives null here, whereas CreateProject casts directly.
  /// </summary>
  internal static ConfigurationSet WrapProject(Solution solution, Project project)
  {
    VCProject vcProject = project.Object as VCProject;
    if (vcProject == null)
      return null;
    return new ConfigurationSet(solution, vcProject, project.FullName);
  }

  public GalleRio.IVCProject ToVcProject(Solution solution, Project project)
  {
    return WrapProject(solution, project);
  }

  GalleRio.IVCProject IVcProjectResolver.GetVCProject(Solution solution, Project project)
  {
    return ToVcProject(solution, project);
  }
}
