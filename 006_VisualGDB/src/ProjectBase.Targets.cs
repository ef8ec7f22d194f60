using System;
using System.IO;

internal abstract partial class ProjectBase : ITargetAdapter<ProjectModel.BuildTarget>
{
    CMakeEditManager _EditManager;

    /// <summary>
    /// Writes changes of the project's CMake targets into its files. It is made by CreateModel when
    /// first asked for.
    /// </summary>
    public CMakeEditManager EditManager => _EditManager ?? (_EditManager = CreateModel());

    /// <summary>
    /// Projects that keep no CMake targets have nothing to edit them with.
    /// </summary>
    protected virtual CMakeEditManager CreateModel() => throw new NotSupportedException(GetType().Name + " keeps no CMake targets");

    /// <summary>
    /// The built-in settings of the project's C (or, with cxx, C++) compiler. Projects that pick
    /// no toolchain of their own have no compiler to ask.
    /// </summary>
    public virtual BSPEngine.RawGCCSpecs DetectCompilerSpecs(ProjectContext3 context, ToolchainContext toolchain, bool cxx) => throw new NotSupportedException(GetType().Name + " picks no toolchain of its own");

    ITargetWriter<ProjectModel.BuildTarget> ITargetAdapter<ProjectModel.BuildTarget>.Handler => EditManager;

    /// <summary>
    /// The directory that the target's sources are in, or the named file or folder in it.
    /// </summary>
    public virtual string GetTargetName(ProjectModel.BuildTarget target, string name, bool qualified)
    {
        if (string.IsNullOrEmpty(name))
            return target.SourceDirectory;
        return Path.Combine(target.SourceDirectory, name);
    }

    /// <summary>
    /// Adds a virtual folder to the target's folder tree of the given kind, under
    /// <paramref name="parent"/> or at the tree's root. Without a name the user is asked for one.
    /// Returns the folder, or null when the target has no such tree or the user cancelled.
    /// </summary>
    public virtual VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder AddVirtualFolder(INamedResource target, FolderType type, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder parent, string name)
    {
        if (!TryGetVirtualFolder(target, type, out var root, true) || root == null)
            return null;
        if (string.IsNullOrEmpty(name))
            name = VisualGDB.Common_GUI.WPF.StringInputWindow.Run("Add Virtual Folder", "Please enter the name of the new virtual folder", "Name:", "New Folder");
        if (string.IsNullOrEmpty(name))
            return null;
        var folder = (parent ?? root).CreateFolderRecursively(name);
        RequestConfigurationFileUpdate();
        RefreshTree(false);
        return folder;
    }

    /// <summary>The file dialog filter for the project's source files ("Name|masks" pairs).</summary>
    public virtual string SourceFileFilter => "C/C++ Source Files|*.c;*.cpp;*.cc;*.cxx|Header Files|*.h;*.hpp;*.hh|Assembly Files|*.s;*.S";

    /// <summary>
    /// Whether files can be added to the target: a target of the code model whose sources have a
    /// directory to go in.
    /// </summary>
    public virtual bool IsTargetEditable(INamedResource target)
    {
        return target is ProjectModel.BuildTarget buildTarget && GetTargetName(buildTarget, null, false) != null;
    }
}
