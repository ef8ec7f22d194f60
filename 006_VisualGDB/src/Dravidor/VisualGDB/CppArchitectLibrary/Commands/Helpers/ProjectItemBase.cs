/*
 * Keeps a list of file paths relative to a context folder and exposes them as child nodes.
 * Subclasses own the stored list through ItemPaths and change it only through ApplyPathChange. A
 * null oldPath means insert, a null newPath means remove, and both set means replace.
 * Implementations persist through SaveChanges. AddFiles, RemoveFile and Rename first convert their
 * arguments against Context.FolderPath, then call ApplyPathChange, and report the result in their
 * own way.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;
using VisualKernelCore.ExtractSymbolData;

namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
    internal abstract class ProjectItemBase : IItemBase, BuildRequest3, IItemExpandable, IItemContext
    {
        private readonly DebugContext context;

        public DebugContext Context
        {
            get { return this.context; }
        }

        public ProjectItemBase(DebugContext context)
        {
            this.context = context;
        }

        public virtual bool CanAttach(object target)
        {
            return true;
        }

        /// <summary>
        /// The items are stored under the Context folder, so their paths are paths of this machine
        /// when that folder is a Windows path (a drive or a network share), not a Unix one.
        /// </summary>
        public virtual bool HasNativePath(object item)
        {
            string folder = this.Context?.FolderPath;
            return !string.IsNullOrEmpty(folder) && !folder.StartsWith("/") && System.IO.Path.IsPathRooted(folder);
        }

        /// <summary>
        /// ItemPaths may be null (RemoveFile and Rename test for it), so it goes through
        /// EnsureNotNull before each path is turned into a node by the context.
        /// </summary>
        public IEnumerable<ChildItemNode> GetChildren()
        {
            return ItemPaths.EnsureNotNull().Select(CreateChildNode);
        }

        public void AddFiles(IEnumerable<string> paths)
        {
            // Each path is made relative to the project folder and inserted one at a time. The
            // insert result is ignored, and no ItemChanged event is raised for additions.
            var _ProjectDir = this.Context.FolderPath;
            foreach (var p in paths)
                ApplyPathChange(null, PathUtils.GetRelativePath(_ProjectDir, p, false));
        }

        public event System.EventHandler<StatusEventArgs> ItemChanged;

        public bool RemoveFile(string _Relative)
        {
            if (ItemPaths == null)
                return false;

            // ItemChanged fires only when a stored path actually matched and was removed, and it
            // carries the caller's relative path, not the converted one.
            var full = PathUtils.GetRelativePath(this.Context.FolderPath, _Relative, false);
            if (!ApplyPathChange(full, null))
                return false;

            ItemChanged?.Invoke(this, new StatusEventArgs() {Message = _Relative});
            return true;
        }

        public FileOperation Rename(string _Relative, string newRelativeDir, out string newRelativePath)
        {
            newRelativePath = null;
            if (ItemPaths == null)
                return new FileOperation();
            var _ProjectDir = this.Context.FolderPath;
            var oldFullPath = PathUtils.GetRelativePath(_ProjectDir, _Relative, false);
            // newRelativePath is set before the change is applied, so the caller still receives it
            // when no stored path matched and an empty FileOperation comes back.
            newRelativePath = PathUtils.GetMovedPath(oldFullPath, newRelativeDir);
            if (ApplyPathChange(oldFullPath, newRelativePath))
                return FileOperation.Create(_Relative, newRelativeDir);
            else
                return new FileOperation();
        }

        private ChildItemNode CreateChildNode(string path)
        {
            return this.Context.GetChild(path);
        }

        public abstract int SortOrder { get; }

        public abstract string UniqueID { get; }

        public abstract string DisplayName { get; }

        public abstract ItemIcon Icon { get; }

        public abstract AddNewProjectItemWindow.Item[] Templates { get; }

        protected abstract IEnumerable<string> ItemPaths { get; }

        protected abstract bool ApplyPathChange(string oldPath, string newPath);

        protected abstract void SaveChanges();
    }
}
