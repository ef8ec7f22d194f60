/*
 * Finds the project, solution and settings files that belong together, and reads file lists and
 * references out of vcxproj and vcproj XML. ProjectFileHelper splits a settings file name of the
 * form base-configuration and looks for a matching project in the same directory and a solution
 * one directory up. It resolves the settings path from the project's output setting or from a
 * name-based fallback. CreateProjectReader picks ModernProjectReader for vcxproj and
 * LegacyProjectReader for vcproj; both load the XML once in the base constructor and fill lists
 * through CollectFiles, which GetFiles and FindMakeFile call. Most steps swallow exceptions and
 * return null or partial lists; the reader factory throws, and so can the reader constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Threading;
using VisualGDB.Builder;
using System.Globalization;
using VisualGDBExtensibility;

class ProjectFileHelper
{
    /// <summary>
    /// Splits at the last hyphen: MyProj-Debug.vkrnlsettings gives base MyProj and configuration
    /// Debug, and Kernel-x-Release gives Kernel-x and Release. An empty path or a name without a
    /// hyphen leaves both outputs null.
    /// </summary>
    static void SplitSettingsFileName(string settingsFilePath, out string baseName, out string configuration)
    {
        baseName = null; configuration = null;
        if (string.IsNullOrEmpty(settingsFilePath))
        {
            return;
        }
        try
        {
            string fileName = Path.GetFileNameWithoutExtension(settingsFilePath);
            int separator = fileName.LastIndexOf('-');
            if (separator < 0)
            {
                return;
            }

            baseName = fileName.Substring(0, separator);
            configuration = fileName.Substring(separator + 1);
        }
        catch
        {
        }
    }

    //Finds the related vcxproj/vcproj and the solution that this kernel is a part of.
    public static void FindProjectAndSolution(
        string settingsFilePath,
        out string projectFile, out string solutionFile, out string configuration)
    {
        // Every early return or swallowed exception leaves these unset, except configuration,
        // which keeps whatever SplitSettingsFileName produced.
        projectFile = null; solutionFile = null; configuration = null;
        if (string.IsNullOrEmpty(settingsFilePath))
        {
            return;       //The project settings file name has not been recorded. Cannot determine related items
        }

        string baseName;
        ProjectFileHelper.SplitSettingsFileName(settingsFilePath, out baseName, out configuration);
        // A name like -Debug gives an empty base, so this returns with configuration already set
        // to Debug but no project or solution.
        if (string.IsNullOrEmpty(baseName))
        {
            return;
        }

        try
        {
            string directory = Path.GetDirectoryName(settingsFilePath);
            // The pattern matches both .vcxproj and .vcproj, and the first file whose name merely
            // contains the base name wins, so base Proj also matches MyProject.vcxproj if that
            // file comes first.
            string[] files = Directory.GetFiles(directory, "*.vc*proj");
            foreach (string file in files)
            {
                if (Path.GetFileName(file).Contains(baseName))
                {
                    projectFile = file;
                    break;
                }
            }

            // The solution is looked for one directory above the settings file, not beside it; if
            // none exists solutionFile stays null.
            files = Directory.GetFiles(Path.GetDirectoryName(directory), "*.sln");
            if (files.Length > 0)
            {//Pick the first one
                solutionFile = files[0];
            }
        }
        catch
        {
        }
    }

    //Returns the full paths of the given project-relative files that do not exist.
    public static List<string> GetMissingFiles(
        string projectFile, List<string> relativePaths)
    {
        // Null or empty input gives an empty list rather than null, so the result can always be
        // iterated.
        if (projectFile == null || relativePaths == null || relativePaths.Count == 0)
        {
            return new List<string>();
        }

        List<string> missingFiles = new List<string>();
        try
        {
            string projectDirectory = Path.GetDirectoryName(projectFile);
            foreach (string relativePath in relativePaths)
            {
                string fullPath = Path.Combine(projectDirectory, relativePath);
                // Paths are combined without normalizing, so a path containing .. is reported as
                // written, and an absolute relative path replaces the project directory entirely.
                if (!File.Exists(fullPath))
                {
                    missingFiles.Add(fullPath);
                }
            }
        }
        catch
        {
        }

        // If an exception stopped the loop, the list holds only the files found missing before it.
        return missingFiles;
    }

    //Returns the settings file named by the output setting of the project,
    //or the .vkrnlsettings file next to the project as a fallback
    public static string GetSettingsFilePath(
        string projectFile, string configuration, string platform)
    {
        // A missing project returns null at once, without trying the name-based fallback.
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
        {
            return null;       //No file to monitor
        }

        string result = null;
        // The suffix test ignores case, so .VCXPROJ is handled too; any other extension leaves
        // result null and goes straight to the fallback.
        if (projectFile.EndsWith("vcxproj", true, CultureInfo.InvariantCulture))
        {
            result = ProjectFileHelper.ReadVcxprojOutput(projectFile, configuration, platform);
        }
        else if (projectFile.EndsWith("vcproj", true, CultureInfo.InvariantCulture))
        {
            result = ProjectFileHelper.ReadVcprojOutput(projectFile, configuration, platform);
        }

        //Check the .vkrnlsettings file if the above code didn't return one
        if (result == null || !result.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
        {
            try
            {
                string projectDirectory = Path.GetDirectoryName(projectFile);
                string projectName = Path.GetFileNameWithoutExtension(projectFile);
                // For C:\src\Kern.vcxproj and Debug the fallback is
                // C:\src\Kern-Debug.vkrnlsettings, the same base-configuration pattern
                // SplitSettingsFileName takes apart; platform plays no part here.
                string settingsFile = projectDirectory + Path.DirectorySeparatorChar + projectName + "-" + configuration + ".vkrnlsettings";
                if (File.Exists(settingsFile))
                {
                    result = settingsFile;
                }
            }
            catch
            {
            }
        }

        return result;
    }

    static string ReadVcxprojOutput(
        string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            // A null XmlResolver stops the loader from fetching external entities or DTDs
            // referenced by the file.
            document.XmlResolver = null;
            document.Load(projectFile);
            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
            namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
            XmlNode root = document.DocumentElement;
            // Only an NMakeOutput in a PropertyGroup whose Condition text exactly equals
            // '$(Configuration)|$(Platform)'=='Debug|Win32' (for Debug and Win32) is found; other
            // spacing or wording yields null.
            XmlNode outputNode = root.SelectSingleNode(string.Format("descendant::prj:PropertyGroup[@Condition=\"'$(Configuration)|$(Platform)'=='{0}|{1}'\"]/prj:NMakeOutput", configuration, platform), namespaceManager);
            string output = outputNode != null ? outputNode.InnerText : null;
            // Only four macros are expanded: $(ProjectDir)$(Configuration)\a.vkrnlsettings with
            // C:\src\Kern.vcxproj and Debug becomes C:\src\Debug\a.vkrnlsettings, while any other
            // macro stays in the text.
            if (output?.Contains("$") == true)
            {
                output = output.Replace("$(Configuration)", configuration);
                output = output.Replace("$(Platform)", platform);
                output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
            }

            return output;
        }
        catch
        {
        }
        return null;
    }

    static string ReadVcprojOutput(
        string projectFile, string configuration, string platform)
    {
        try
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(projectFile);
            XmlNode root = document.DocumentElement;
            // The first Tool under the Configuration named like Debug|Win32 is taken; if that Tool
            // lacks an Output attribute the result is null even when a later Tool has one.
            XmlNode toolNode = root.SelectSingleNode(string.Format("descendant::Configuration[@Name='{0}|{1}']/Tool", configuration, platform));
            if (toolNode != null && toolNode.Attributes["Output"] != null)
            {
                string output = toolNode.Attributes["Output"].Value;
                if (output?.Contains("$") == true)
                {
                    output = output.Replace("$(Configuration)", configuration);
                    output = output.Replace("$(Platform)", platform);
                    output = output.Replace("$(ProjectName)", Path.GetFileNameWithoutExtension(projectFile));
                    output = output.Replace("$(ProjectDir)", Path.GetDirectoryName(projectFile) + "\\");
                }

                return output;
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    //Returns the full paths of the projects referenced by the given project,
    //both via the solution file and via the ProjectReference items of a .vcxproj
    public static List<string> GetProjectReferences(string solutionPath, string projectPath)
    {
        // The dictionary works as a case-insensitive set, so a project that is both a solution
        // dependency and a ProjectReference is listed once.
        Dictionary<string, bool> references = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
        try
        {
            if (string.IsNullOrEmpty(solutionPath) || !File.Exists(solutionPath))
            {
                // This return leaves the whole method, so a missing solution also skips the
                // ProjectReference items of the vcxproj.
                return new List<string>(references.Keys);
            }

            SolutionFile solution = new SolutionFile(solutionPath);
            string solutionDirectory = Path.GetDirectoryName(solutionPath);
            SolutionFile.ProjectLink project = solution.FindProjectByFullFilePath(projectPath);
            if (project != null)
            {
                foreach (Guid dependency in project.Dependencies)
                {
                    SolutionFile.ProjectLink referencedProject = solution.FindProjectByGUID(dependency);
                    if (referencedProject != null)
                    {
                        // Dependencies are resolved against the solution directory and normalized
                        // with GetFullPath.
                        references[Path.GetFullPath(Path.Combine(solutionDirectory, referencedProject.PathRelativeToSolutionFile))] = true;
                    }
                }
            }
        }
        catch
        {
        }
        // This block runs even when the solution block threw, so references from the project file
        // are still collected after a broken solution.
        try
        {
            if (projectPath != null && Path.GetExtension(projectPath).ToLower() == ".vcxproj")
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                document.Load(projectPath);
                XmlNamespaceManager namespaceManager = new XmlNamespaceManager(document.NameTable);
                namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
                foreach (XmlElement reference in document.DocumentElement.SelectNodes("prj:ItemGroup/prj:ProjectReference", namespaceManager))
                {
                    string include = reference.GetAttribute("Include");
                    if (include != null)
                    {
                        // Include paths are resolved against the project directory:
                        // ..\Lib\Lib.vcxproj from C:\src\App\App.vcxproj becomes
                        // C:\src\Lib\Lib.vcxproj.
                        references[Path.GetFullPath(Path.Combine(Path.GetDirectoryName(projectPath), include))] = true;
                    }
                }
            }
        }
        catch
        {
        }

        return new List<string>(references.Keys);
    }

    //Returns the reader that handles project files based on their type (identified by file extension)
    public static ProjectFileReader CreateProjectReader(
        string projectFile, string configuration, string platform)
    {
        // Unlike the other helpers this one throws: ArgumentException for a missing file and a
        // plain Exception for an unknown extension.
        if (string.IsNullOrEmpty(projectFile) || !File.Exists(projectFile))
        {
            throw new ArgumentException("Invalid project file: " + projectFile);
        }
        if (projectFile.EndsWith("vcxproj", true, CultureInfo.InvariantCulture))
        {
            return new ModernProjectReader(projectFile, configuration, platform);
        }
        if (projectFile.EndsWith("vcproj", true, CultureInfo.InvariantCulture))
        {
            return new LegacyProjectReader(projectFile, configuration, platform);
        }
        throw new Exception("Unknown project file extension: " + projectFile);
    }
}

abstract class ProjectFileReader
{
    protected readonly XmlDocument document;
    protected readonly XmlNode projectElement;
    protected readonly string configuration;
    protected readonly string platform;
    protected readonly string projectDirectory;
    protected readonly string projectFilePath;
    public static string SourceFileExtensions = "cpp;c;cc;cxx;def;odl;idl;hpj;bat;asm;asmx";
    public static string HeaderFileExtensions = "h;hpp;hxx;hm;inl;inc;xsd";
    public static string ResourceFileExtensions = "rc;ico;cur;bmp;dlg;rc2;rct;bin;rgs;gif;jpg;jpeg;jpe;resx;tiff;tif;png;wav";

    /// <summary>
    /// Implementations add each project path as written to files and add those excluded for the
    /// current configuration and platform to excludedFiles as well, so excluded entries appear in
    /// both lists.
    /// </summary>
    protected abstract void CollectFiles(List<string> files, List<string> excludedFiles);

    protected ProjectFileReader(
        string projectFile, string configuration, string platform)
    {
        // The XML is loaded here, so a missing or malformed project makes construction throw
        // rather than GetFiles.
        this.document = new XmlDocument();
        this.document.XmlResolver = null;
        this.document.Load(projectFile);
        projectFilePath = projectFile;
        projectElement = this.document.DocumentElement;
        projectDirectory = Path.GetDirectoryName(projectFile);
        this.configuration = configuration; this.platform = platform;
    }

    //Returns the list of file names from the project.
    //Also fills excludedFromBuild with the files excluded from the build in the selected configuration/platform
    public List<string> GetFiles(out List<string> excludedFromBuild)
    {
        List<string> files = new List<string>();
        excludedFromBuild = new List<string>();

        try
        {
            // If CollectFiles throws partway, both lists keep what was added before the failure
            // and no error reaches the caller.
            CollectFiles(files, excludedFromBuild);
        }
        catch
        {
        }
        return files;
    }

    //Returns the first file that is not excluded from the build and either has the given name or, if no name is given,
    //is supported by the makefile updater. If only excluded files match, returns the last of them.
    public string FindMakeFile(string fileName, IMakeFileUpdater makeFileUpdater)
    {
        string excludedMatch = null;

        try
        {
            List<string> excludedFiles;
            List<string> files = GetFiles(out excludedFiles);
            // Excluded paths become a dictionary so each file can be checked by its relative path
            // string as written in the project.
            Dictionary<string, bool> excludedSet = CollectionUtilities.ToDictionaryByName<bool>(excludedFiles, false, null);
            foreach (string file in files)
            {
                try
                {
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string name = Path.GetFileName(file);
                        if (string.Compare(name, fileName, true) != 0)
                        {
                            continue;     //Only considering fileName
                        }
                    }
                    else if (makeFileUpdater != null && !makeFileUpdater.IsSupportedMakeFile(file))
                    {
                        continue;       //We only want to return the files that can be passed to the makefile updater
                    }

                    // With a\Makefile excluded followed by b\Makefile, the first is remembered and
                    // b\Makefile returned; if both were excluded, the later one would be returned.
                    if (excludedSet.ContainsKey(file))
                    {
                        excludedMatch = System.IO.Path.Combine(projectDirectory, file);       //The file is excluded, remember it, but keep looking
                    }
                    else
                    {
                        return System.IO.Path.Combine(projectDirectory, file);        //If we have found an unexcluded file, stop and return it from this function
                    }
                }
                catch
                {
                }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)
            }
        }
        catch
        {
        }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)

        // Null when nothing matched or the file list couldn't be read.
        return excludedMatch;
    }
}

class LegacyProjectReader : ProjectFileReader
{
    public LegacyProjectReader(string projectFile, string configuration, string platform)
        : base(projectFile, configuration, platform)
    {
    }

    protected override void CollectFiles(List<string> files, List<string> excludedFiles)
    {
        XmlNodeList fileNodes = projectElement.SelectNodes("descendant::File");
        foreach (XmlNode fileNode in fileNodes)
        {
            // Exclusion is checked only when both configuration and platform are given; otherwise
            // nothing is reported as excluded.
            if (!string.IsNullOrEmpty(configuration) && !string.IsNullOrEmpty(platform))
            {
                XmlNode configurationNode = fileNode.SelectSingleNode(string.Format("FileConfiguration[@Name='{0}|{1}']", configuration, platform));
                // Only the exact value true counts, case-sensitively, so TRUE or a missing
                // attribute leaves the file counted as included.
                if (configurationNode != null && configurationNode.Attributes["ExcludedFromBuild"] != null && configurationNode.Attributes["ExcludedFromBuild"].Value == "true")
                {
                    if (fileNode.Attributes["RelativePath"] != null)
                    {
                        excludedFiles.Add(fileNode.Attributes["RelativePath"].Value);
                    }
                }
            }

            // Every File element with a RelativePath is listed, excluded or not, including ones
            // nested in filters, since the descendant axis is used.
            if (fileNode.Attributes["RelativePath"] != null)
            {
                files.Add(fileNode.Attributes["RelativePath"].Value);
            }
        }
    }
}

class ModernProjectReader : ProjectFileReader
{
    private readonly XmlNamespaceManager namespaceManager;

    public ModernProjectReader(string projectFile, string configuration, string platform)
        : base(projectFile, configuration, platform)
    {
        this.namespaceManager = new XmlNamespaceManager(this.document.NameTable);
        this.namespaceManager.AddNamespace("prj", "http://schemas.microsoft.com/developer/msbuild/2003");
    }

    protected override void CollectFiles(List<string> files, List<string> excludedFiles)
    {
        //(1) Non-shared files
        XmlNodeList itemNodes = projectElement.SelectNodes("prj:ItemGroup[not(@Label='ProjectConfigurations')]/*[@Include]", this.namespaceManager);
        // Any element with an Include in an ItemGroup other than ProjectConfigurations is listed,
        // so items such as ProjectReference appear alongside sources.
        foreach (XmlNode itemNode in itemNodes)
        {
            if (!string.IsNullOrEmpty(configuration) && !string.IsNullOrEmpty(platform))
            {
                // A file is excluded only by an ExcludedFromBuild child whose Condition exactly
                // matches this configuration and platform and whose text is true.
                XmlNode excludedNode = itemNode.SelectSingleNode(string.Format("prj:ExcludedFromBuild[@Condition=\"'$(Configuration)|$(Platform)'=='{0}|{1}'\"]", configuration, platform), this.namespaceManager);
                if (excludedNode != null && excludedNode.InnerText == "true")
                {
                    if (itemNode.Attributes["Include"] != null)
                    {
                        excludedFiles.Add(itemNode.Attributes["Include"].Value);
                    }
                }
            }

            if (itemNode.Attributes["Include"] != null)
            {
                files.Add(itemNode.Attributes["Include"].Value);
            }
        }

        //(2) Shared files
        foreach (XmlNode importNode in projectElement.SelectNodes("prj:ImportGroup[@Label='Shared']/prj:Import[@Project]", this.namespaceManager))
        {
            // Shared item files come from Import elements inside an ImportGroup labelled Shared.
            string importPath = (importNode as XmlElement)?.GetAttribute("Project");
            if (importPath != null)
            {
                // Only $(ProjectDir) is expanded; importDirectory is taken before combining, so it
                // stays relative when the Project path was relative.
                importPath = importPath.Replace("$(ProjectDir)", projectDirectory + "\\");
                string importDirectory = Path.GetDirectoryName(importPath);
                importPath = System.IO.Path.Combine(projectDirectory, importPath);
                if (File.Exists(importPath))
                {
                    // A failure here drops only this import's items; earlier items and later
                    // imports are kept.
                    try
                    {
                        XmlDocument importDocument = new XmlDocument();
                        importDocument.XmlResolver = null;
                        importDocument.Load(importPath);
                        // Only ClCompile items are read from the shared file, and they are never
                        // checked for exclusion.
                        XmlNodeList compileNodes = importDocument.DocumentElement.SelectNodes("prj:ItemGroup/prj:ClCompile[@Include]", this.namespaceManager);
                        foreach (XmlElement compileNode in compileNodes)
                        {
                            string include = compileNode.GetAttribute("Include");
                            if (include != null)
                            {
                                // With Project ..\Shared\Shared.vcxitems,
                                // $(MSBuildThisFileDirectory)a.c becomes ..\Shared\a.c, relative
                                // to the project directory like the other entries.
                                include = include.Replace("$(MSBuildThisFileDirectory)", importDirectory + "\\");
                                files.Add(include);
                            }
                        }
                    }
                    catch
                    {
                    }   //Ignore exceptions - they will happen if the project file is badly broken (invalid relative path?)
                }
            }
        }
    }
}
