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
}
