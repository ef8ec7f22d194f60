/*
 * Keeps a tree of CMake source folders and updates it from a backtrace group. ApplyChanges takes
 * the group's entries whose normalized path equals the folder's own path and, by entry kind,
 * renames the folder, adds a named subfolder, or adds or removes files. ApplyChangesRecursive runs
 * that on a folder before its subfolders, so subfolders the parent added or renamed are visited
 * too. It then drops each subfolder left with a null name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;

public class CMakeSourceFolder : VirtualSourceFolder
{
    public readonly CMakeSourceFolder parent;
    public CMakeSourceFolder(CMakeSourceFolder parent = null) => this.parent = parent;
    /// <summary>
    /// With no parent, or a parent with an empty name, the path is the folder's own name; otherwise
    /// the parent's full path and the child's name are joined, as "src" and "lib" give "src\lib".
    /// </summary>
    public string FullPath => string.IsNullOrEmpty(parent?.Name) ? this.Name : parent.FullPath + "\\" + this.Name;

    protected override VirtualSourceFolder CreateChildWithName(string name) => new CMakeSourceFolder(this) { Name = name };
    internal override ProjectHost.ImageIndex ClosedImage => ProjectHost.ImageIndex.Folder_CMake_Closed;
    internal override ProjectHost.ImageIndex OpenImage => ProjectHost.ImageIndex.Folder_CMake_Open;

    internal void ApplyChanges(ProjectModel.BacktraceGroup externalData)
    {
        // FullPath joins names with backslashes but entries are compared with forward slashes, so
        // "src\lib" is matched as "src/lib".
        string currentPath = this.FullPath?.Replace('\\', '/');

        foreach (var instr in externalData.Entries)
        {
            if (instr.NormalizedPath != currentPath)
                continue;

            switch (instr.Kind)
            {
                case ProjectModel.SourceKind.Library:
                    Name = instr.Label;
                    // The path is recomputed so later entries in the group must match the new
                    // name: renaming "src\lib" to "core" makes them match "src/core".
                    currentPath = this.FullPath?.Replace('\\', '/');
                    break;

                case ProjectModel.SourceKind.Unspecified:
                    Subfolders.Add(CreateChildWithName(instr.Label));
                    break;

                case ProjectModel.SourceKind.Executable:
                    Files.AddRange(instr.Tags.EnsureNotNull());
                    break;

                case ProjectModel.SourceKind.Module:
                    // A null Tags list yields false here, leaving the files untouched.
                    Files.RemoveAll(f => instr.Tags?.Contains(f) == true);
                    break;
            }
        }
    }

    internal void ApplyChangesRecursive(ProjectModel.BacktraceGroup externalData)
    {
        ApplyChanges(externalData);

        for (int i = 0; i < Subfolders.Count; i++)
        {
            (Subfolders[i] as CMakeSourceFolder)?.ApplyChangesRecursive(externalData);
            if (Subfolders[i].Name == null)
                Subfolders.RemoveAt(i--);
        }
    }

    internal override ProjectBase.FolderType Type => ProjectBase.FolderType.Project;
}
