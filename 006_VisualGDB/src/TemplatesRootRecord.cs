/*
 * Loads a list of project templates from Index.xml in a template folder and installs a chosen
 * template's files into a project folder. File names, file contents and template build commands
 * are expanded against a private copy of the variables passed in. The subclasses pick the folder
 * and supply PROJECTNAMEBASE and its C++ identifier form. CopyTemplate resolves the template's
 * folder under TemplateRoot and hands it to CopyDirectory. When given a VirtualDirRecord,
 * CopyDirectory also mirrors the copied tree into records, sorting files into headers and sources.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Wizard;
using ZalmeZa.Commands;
using System.IO;
using BSPEngine;
using GalleRio;
using MeldeTia.Tools;

class ProjectTemplateBase : TemplateProcessor
{
    private Dictionary<string, string> Variables;

    internal string TemplateRoot;

    public ProjectTemplateBase(Dictionary<string, string> baseVariables)
    {
        Variables = new Dictionary<string, string>(baseVariables);
    }

    VisualGDB.Wizard.ProjectTemplate[] m_Templates = new VisualGDB.Wizard.ProjectTemplate[0];
    public IEnumerable<VisualGDB.Wizard.ProjectTemplate> Templates { get => m_Templates; }

    public ProjectTemplateBase(Dictionary<string, string> baseVariables, string templateDir) : this(baseVariables)
    {
        try
        {
            TemplateRoot = templateDir;
            var indexFileXml = Path.Combine(templateDir, "Index.xml");
            // If Index.xml is absent or fails to load, Templates stays an empty array, because the
            // exception is swallowed.
            if (File.Exists(indexFileXml))
                m_Templates = XmlTools.LoadObject<VisualGDB.Wizard.ProjectTemplate[]>(indexFileXml);
        }
        catch
        {
        }
    }

    protected string ExpandVariables (string name)
    { 
        return VariableHelper.ExpandVariables(name, Variables, null);
    }

    protected CommandLineAction ExpandCommand (CommandLineAction a)
    {
        if (a == null)
            return null;

        var b =a.Clone();
        b.Command = ExpandVariables(a.Command);
        // Fields are set on the object returned by Clone, not on the action passed in.
        b.Arguments = ExpandVariables(b.Arguments);
        b.WorkingDirectory = ExpandVariables(b.WorkingDirectory);

        return b;
    }

    void InstallStartupFile(string targetFileName, string templateFileName)
    {
        // Creates the parent folders first, so nested targets like "src/a/b.c" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(targetFileName));
        ProcessFile(templateFileName, targetFileName, Variables, null);
    }

    public void CopyDirectory(string fileName, string targetDirectory, VirtualDirRecord dirRecord = null)
    {
        // Here fileName is the destination and targetDirectory the source. Trimming the trailing
        // separator makes Substring(Length + 1) drop exactly the root and one separator: with root
        // "T\", file "T\src\m.c" becomes "src\m.c".
        targetDirectory = targetDirectory.TrimEnd('\\','/');
        if (dirRecord == null)
        {
            // With no record, every file in the whole tree is copied and nothing is recorded.
            foreach (var f in Directory.GetFiles(targetDirectory, "*.*", SearchOption.AllDirectories))
            {
                var relativeFileName = f.Substring(targetDirectory.Length + 1);
                InstallStartupFile(Path.Combine(fileName, ExpandVariables(relativeFileName)), f);
            }

            return;
        }

        // ShortName is the destination folder name without extension.
        dirRecord.ShortName = Path.GetFileNameWithoutExtension(fileName);
        foreach (var f in Directory.GetFiles(targetDirectory))
        {
            var relativeFileName = f.Substring(targetDirectory.Length + 1);
            relativeFileName = ExpandVariables(relativeFileName);
            var Type = Path.GetExtension(relativeFileName).ToLower();
            var Target = Path.Combine(fileName, relativeFileName);
            InstallStartupFile(Target, f);
            // The extension comes from the expanded name and is lowercased, so "X.H" counts as a
            // header.
            if (Type == ".h" || Type == ".hpp" || Type == ".hxx" || Type == ".inc")
                dirRecord.HeaderFiles.Add(new VirtualDirRecord.FileRecord(Target));
            else
                dirRecord.SourceFiles.Add(new VirtualDirRecord.FileRecord(Target));
        }

        foreach (var f in Directory.GetDirectories(targetDirectory))
        {
            var relativeFileName = f.Substring(targetDirectory.Length + 1);
            relativeFileName = ExpandVariables(relativeFileName);
            // Each subfolder gets a fresh record added to Subdirs before the recursion fills it.
            var rec = new VirtualDirRecord();
            dirRecord.Subdirs.Add(rec);
            CopyDirectory(Path.Combine(fileName, relativeFileName), f, rec);
        }
    }

    public void CopyTemplate (string projectFile, VisualGDB.Wizard.ProjectTemplate template, VirtualDirRecord rec = null)
    {
        // A null template or DirectoryName copies nothing.
        if (template?.DirectoryName == null) return;
        CopyDirectory(projectFile, Path.Combine(TemplateRoot, template.DirectoryName), rec);
    }

    protected static Dictionary<string, string> CreateProjectVariables(string projectName = null)
    {
        var result = new Dictionary<string, string>();
        // Without a project name the dictionary is empty, so PROJECTNAMEBASE references are not
        // given a value.
        if (projectName != null)
        {
            result["PROJECTNAMEBASE"] = projectName;
            result["PROJECTNAMEBASE_CPPID"] = PathUtils.CPPID(projectName, PathUtils.NameKind.CppIdentifier);
        }

        return result;
    }

    internal VisualGDB.Wizard.ProjectTemplate ExpandTemplateCommands(VisualGDB.Wizard.ProjectTemplate t)
    {
        if (t == null)
            return t;

        // Works on a clone. ExpandCommand returns null for a missing command, so absent commands
        // stay absent.
        t = t.Clone();
        t.AlternateBuildCommand = ExpandCommand(t.AlternateBuildCommand);
        t.AlternateBuildCommandRelease = ExpandCommand(t.AlternateBuildCommandRelease);
        t.AlternateCleanCommand = ExpandCommand(t.AlternateCleanCommand);
        t.AlternateCleanCommandRelease = ExpandCommand(t.AlternateCleanCommandRelease);
        return t;
    }
}

class LinuxProjectTemplates : ProjectTemplateBase
{
    public const string LinuxTemplateFolder = @"ProjectTemplates\Linux";

    public string RootDirectory => TemplateRoot;
    public object Tag { get; internal set; }

    /// <summary>
    /// Templates are read from ProjectTemplates\Linux, resolved relative to the assembly.
    /// </summary>
    public LinuxProjectTemplates(string projectName) : base(CreateProjectVariables(projectName), HostHelpers.GetAssemblyRelativePath(LinuxTemplateFolder))
    {
    }
}

class WindowsProjectTemplates : ProjectTemplateBase
{
    public const string WindowsTemplateFolder = @"ProjectTemplates\Windows";

    public WindowsProjectTemplates(string projectName) : base(CreateProjectVariables(projectName), HostHelpers.GetAssemblyRelativePath(WindowsTemplateFolder))
    {
    }
}

class KernelModuleProjectTemplates : ProjectTemplateBase
{
    /// <summary>
    /// Unlike the Linux and Windows sets, this root comes from the caller's visualGDBDir, under
    /// Common\KernelModuleProjectTemplates.
    /// </summary>
    public KernelModuleProjectTemplates(string visualGDBDir, string projectName) : base(CreateProjectVariables(projectName), Path.Combine(visualGDBDir, @"Common\KernelModuleProjectTemplates"))
    {
    }
}
