/*
 * A tree item for a linker script reference (ProjectReference), where e marks a custom script.
 * Refresh takes its path and label from the script path c. OpenFile sets the read-only attribute
 * on a non-custom script from a loaded BSP before opening it in the editor. ResetToDefault and
 * Rename write the "ld.script" setting of the host's target through ScriptWriter.b and then call
 * the project's h3.
 */
using System.IO;
using MeldeTia.Tools;

class LinkerScriptItem : ProjectItemBase, IFileSource<ProjectModel.BuildTarget>, IEditableItem
{
    private ProjectReference _Script;

    public ProjectReference Script
    {
        get { return _Script; }
        private set { _Script = value; }
    }

    public LinkerScriptItem(EmbeddedCMakeProject project, ProjectReference extension) : base(project, false)
    {
        // Script is assigned before Refresh. The icon and command handler are set once, and
        // Refresh does not change them.
        Script = extension;
        Refresh(extension);
        c_6 = ProjectHost.ImageIndex.Script;
        d_4 = new ScriptCommands(this);
    }

    public ProjectModel.BuildTarget Target
    {
        get { return Script.b; }
    }

    public override bool Refresh(object aValue)
    {
        ProjectReference ext = aValue as ProjectReference;
        if (ext != null)
        {
            Script = ext;
            // The path is kept both as given and normalized. The label is derived from c by
            // PathNames.a.
            v = new FilePath(ext.c, PathUtils.NormalizePath(ext.c), false);
            c1 = PathNames.a(ext.c);
            return true;
        }
        return false;
    }

    public EmbeddedTargetNode Services
    {
        get { return ((EmbeddedCMakeProject)ccw).Host; }
    }

    public NodeKind Kind
    {
        get
        {
            // A non-custom script reports ImageBSPReference; a custom one reports
            // ImageDeclaredButNotUsed.
            if (!Script.e)
                return NodeKind.ImageBSPReference;
            return NodeKind.ImageDeclaredButNotUsed;
        }
    }

    public string DisplayName
    {
        get { return Script.a; }
    }

    public bool IsCustom
    {
        get { return Script.e; }
    }

    public void ResetToDefault(bool destroy)
    {
        // Non-custom scripts are left alone. For a custom one, the setting is cleared by writing
        // an empty string, and the file is deleted only when destroy is true.
        if (!Script.e)
            return;
        ScriptWriter.b(Services.u(Script.b).o("ld.script", true), "");
        if (destroy)
            File.Delete(Script.c);
        ccw.h3();
    }

    private static bool IsBspScript(ProjectModel.BuildTarget owner)
    {
        // ManagedConfiguration is tested first, so it returns false even if it would also match
        // LoadedConfiguration. A missing or non-ConfigurationBase owner gives false.
        ProjectConfigurations.ConfigurationBase ext = owner?.h1 as ProjectConfigurations.ConfigurationBase;
        if (ext != null)
        {
            TargetHost h1 = ext.b?.h1;
            if (h1 is ProjectConfigurations.ManagedConfiguration)
                return false;
            else
                return (h1 is ProjectConfigurations.LoadedConfiguration);
        }
        return false;
    }

    public override bool OpenFile()
        {
            // Only non-custom scripts that exist and belong to a loaded BSP get the read-only
            // attribute, added to their other attributes. The file is opened in every case and the
            // method returns true.
            if (!Script.e && File.Exists(Script.c))
            {
                if (IsBspScript(Script.b))
                {
                    if (File.Exists(Script.c))
                    {
                        FileAttributes attr = File.GetAttributes(Script.c);

                        if ((attr & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                            File.SetAttributes(Script.c, attr | FileAttributes.ReadOnly);
                    }
                }
            }

            IdeHost.h2.a1.g1_2(PathUtils.NormalizePath(Script.c), -1, -1, EditorFlags.Auto);
            return true;
        }

    public void Rename(string newName)
    {
        // The setting is written before the file is moved. If File.Move throws, the setting
        // already holds the new name.
        ScriptWriter.b(Services.u(Script.b).o("ld.script", true), newName);
        string newPath = PathNames.k(Script.c, newName);
        File.Move(Script.c, newPath);
        // The project is told about the old and new paths before Script.c changes. Refresh then
        // rebuilds the label and path from the new location.
        ccw.p2(Script.c, newPath);
        Script.c = newPath;
        Refresh(Script);
        ccw.h3();
    }

    public void OnLabelChanged(string sectionName)
    {
    }

    public override PropertyBag GetProperties()
    {
        PropertyBag2 properties = new PropertyBag2(new BrowseObject(this), a_4, "Linker Script Properties");
        return properties;
    }

    public class BrowseObject
    {
        private readonly LinkerScriptItem _Item;

        public BrowseObject(LinkerScriptItem embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }

        public string Path
        {
            get { return _Item.Script?.c; }
        }

        public bool IsDefault
        {
            // True when Script is null or not custom.
            get { return _Item.Script?.e != true; }
        }
    }

    private class ScriptCommands : CommandHandlerBase
    {
        private readonly LinkerScriptItem _Item;

        public ScriptCommands(LinkerScriptItem item)
        {
            _Item = item;
        }

        public object CommandId
        {
            get { return ItemCommand.LinkerScriptMenu; }
        }

        public void Execute(CommandContext sender, object command)
        {
            // Edit asks the host to handle the script's target. The command is enabled only for
            // non-custom scripts.
            if (command is ItemCommand c)
                if (c == ItemCommand.Edit)
                    _Item.Services.q(_Item.Script.b);
        }

        public bool? CanExecute(object command)
        {
            if (command is ItemCommand c)
                if (c == ItemCommand.Edit)
                    return !_Item.Script.e;

            return null;
        }
    }
}
