using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The project's source files and its own project object, as the IntelliSense helpers of the
/// package reach them.
/// </summary>
partial class ProjectHandle
{
    /// <summary>
    /// The object the project system behind the project exposes (the add-in's own project types
    /// put their IntelliSense and build settings accessors there); null when it exposes none.
    /// </summary>
    public object GetCppProject()
    {
        return GetDteProject().Object;
    }

    /// <summary>
    /// The full paths of the project's files whose extension is the given one (".h"), compared
    /// case-insensitively, from the whole item tree of the project; each path once.
    /// </summary>
    public string[] GetFilesForProject(string extension)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectFiles(GetDteProject().ProjectItems, extension, result, seen);
        return result.ToArray();
    }

    static void CollectFiles(EnvDTE.ProjectItems items, string extension, List<string> result, HashSet<string> seen)
    {
        if (items == null)
            return;
        foreach (EnvDTE.ProjectItem item in items)
        {
            short count = 0;
            try
            {
                count = item.FileCount;
            }
            catch
            {
            }
            // FileNames is 1-based.
            for (short i = 1; i <= count; i++)
            {
                string path;
                try
                {
                    path = item.FileNames[i];
                }
                catch
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase) && seen.Add(path))
                    result.Add(path);
            }
            CollectFiles(item.ProjectItems, extension, result, seen);
            if (item.SubProject != null)
                CollectFiles(item.SubProject.ProjectItems, extension, result, seen);
        }
    }
}
