/*
 * Stores item paths in the project's own settings and saves them through the project's
 * configuration update. The context folder is the directory of the project's saved settings file,
 * and stored paths are compared after being combined with it.
 */
using System.IO;
using System.Linq;
using MeldeTia.Tools;

namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
    internal abstract class ProjectScopedItem<_ProjectType> : ProjectItemBase where _ProjectType : ProjectBase
    {
        protected readonly _ProjectType project;
        public ProjectScopedItem(_ProjectType project) : base(new DebugContext(Path.GetDirectoryName(project.ProjectSettings2.SavedFileName), ItemSortOrder.c))
        {
            this.project = project;
        }

        protected override void SaveChanges()
        {
            project.RequestConfigurationFileUpdate();
        }

        protected override System.Collections.Generic.IEnumerable<string> ItemPaths
        {
            get { return StoredPaths; }
        }

        protected override bool ApplyPathChange(string oldPath, string newPath)
        {
            var _ProjectDir = this.Context.FolderPath;
            if (oldPath == null) //Insert
            {
                // Inserts append the new path and drop exact string duplicates, so adding the same
                // relative path twice keeps one entry. An insert always saves and reports success.
                StoredPaths = StoredPaths.EnsureNotNull().AppendSlow(newPath).Distinct().ToArray();
                SaveChanges();
                return true;
            }

            // Matching combines both sides with the project folder and compares them with
            // ArePathsEqual. With folder C:\p, a stored entry src\a.c matches oldPath src\a.c, and
            // only the first match is changed.
            for (var ix = 0; ix < StoredPaths.Length; ix++)
                if (PathUtils.ArePathsEqual(Path.Combine(_ProjectDir, StoredPaths[ix]), Path.Combine(_ProjectDir, oldPath)))
                {
                    if (newPath != null)
                        StoredPaths[ix] = newPath;
                    else
                        StoredPaths = StoredPaths.Where(p => p != StoredPaths[ix]).ToArray();

                    SaveChanges();
                    return true;
                }

            // When nothing matches, no save happens and the caller sees false.
            return false;
        }

        protected abstract string[] StoredPaths { get; set; }
    }
}
