/*
 * Adds a new CMake build target from a project or folder command, and picks target names that do
 * not clash with existing ones. HandleCommand chooses a start folder and shows a dialog with three
 * target kinds. Each kind carries, in its Tag, a CMake command template and starter source. The
 * chosen location, final name and template then go to the project's CMakeLists model.
 * GetUniqueItemName builds its set of taken names once and then tests candidate names against it.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Common_GUI.WPF;
using MeldeTia.Tools;

class ProjectItemCreator : ProjectItemCallbacks<CMakeProject>, CommandHandlerBase, IItemCommands
{
    /// <summary>
    /// Its Value may be null, in which case HandleCommand falls back to the project settings
    /// directory.
    /// </summary>
    private readonly FilePath _Directory;
    /// <summary>
    /// Built on the first GetUniqueItemName call from the targets present at that moment, with
    /// case-insensitive comparison; null until then.
    /// </summary>
    private HashSet<string> UsedNames;

    /// <summary>
    /// Travels through the dialog as an item's Tag and is cast back after the dialog returns;
    /// TargetCommand is a format string with two placeholders.
    /// </summary>
    private class TemplateInfo
    {
        public string TargetCommand;
        public string DefaultSource;
    }

    public ProjectItemCreator(CMakeProject project, FilePath directory) : base(project)
    {
        _Directory = directory;
    }

    public virtual int SortOrder => 0;

    public virtual void HandleCommand(CommandContext context, object command)
    {
        if (command is ItemActionKind kind && kind == ItemActionKind.AddNewTarget)
        {
            string folder = _Directory.Value ?? ((IProjectHost)project).Settings.Directory;
            // Without a CMake host the folder is made absolute before the dialog, and the chosen
            // location is mapped back with MapLocalPath below.
            if (((IProjectHost)project).CMake == null)
                folder = project.ToAbsolute(folder).Path;
            var buildSystemTypes = new AddNewProjectItemWindow.Item[]
            {
                new AddNewProjectItemWindow.Item() { Name = "Executable", FileNameBase = "Executable", Type = AddNewProjectItemWindow.ItemType.Executable,
                    Tag = new TemplateInfo() { TargetCommand = "add_executable({0} {1})", 
                        DefaultSource = "#include <stdio.h>\n\nint main()\n{\n\tprintf(\"Hello, World\");\n\treturn 0;\n}\n" } },

                new AddNewProjectItemWindow.Item() { Name = "Static Library", FileNameBase = "StaticLibrary", Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
                   Tag = new TemplateInfo() { TargetCommand = "add_library({0} STATIC {1})", 
                       DefaultSource = "#include <stdio.h>\n\nvoid StaticLibraryFunction()\n{\n\tprintf(\"Hello from static library\");\n}\n" } },

                new AddNewProjectItemWindow.Item() { Name = "Shared Library", FileNameBase = "SharedLibrary", Type = AddNewProjectItemWindow.ItemType.SharedLibrary,
                    Tag = new TemplateInfo() { TargetCommand = "add_library({0} SHARED {1})",
                        DefaultSource = "#include <stdio.h>\n\nvoid SharedLibraryFunction()\n{\n\tprintf(\"Hello from shared library\");\n}\n" } }
            };

            var result = AddNewProjectItemWindow.Run(buildSystemTypes, folder, this);
            string location = result.Location;
            if (((IProjectHost)project).CMake == null)
                location = project.MapLocalPath(location);

            var t = (TemplateInfo)result.Item.Tag;
            project.CMakeLists.AddBuildTargetItem(project.ToAbsolute(location), result.FinalName, t.TargetCommand, t.DefaultSource);
        }
    }

    public override string GetUniqueItemName(string parentDirectory, string baseName)
    {
        if (UsedNames == null)
        {
            UsedNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (CMakeTargetItem item in project.Targets)
            {
                string name = PathHelper.PlatformNameToTargetName(item.Caption);
                UsedNames.Add(name);
                // A target named "libfoo" also reserves "foo", so a new base name "foo" counts as
                // taken.
                if (name.StartsWith("lib"))
                    UsedNames.Add(name.Substring(3));
            }
        }

        // Names are compared in their PlatformNameToTargetName form, but the raw name is returned.
        // Example: if "Executable" is taken, the loop tries "Executable2", "Executable3" and so
        // on, up to suffix 9999.
        if (!UsedNames.Contains(PathHelper.PlatformNameToTargetName(baseName)))
            return baseName;
        for (int suffix = 2; suffix < 10000; suffix++)
        {
            string n = baseName + suffix.ToString();
            if (!UsedNames.Contains(PathHelper.PlatformNameToTargetName(n)))
                return n;
        }

        throw new Exception("Failed to compute a unique target name");
    }

    public virtual bool? QueryCommandState(object command)
    {
        // Only AddNewTarget is reported as enabled; any other command gets null.
        if (command is ItemActionKind kind && kind == ItemActionKind.AddNewTarget)
            return true;

        return null;
    }
}
