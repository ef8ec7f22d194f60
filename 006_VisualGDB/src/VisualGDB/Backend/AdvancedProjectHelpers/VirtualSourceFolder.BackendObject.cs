using System.Collections.Generic;
using System.Linq;

namespace VisualGDB.Backend.AdvancedProjectHelpers
{
	public partial class VirtualSourceFolder
	{
		/// <summary>What the folder holds (a plain folder, the unit tests...), as the tree's commands check it.</summary>
		internal virtual ProjectBase.FolderType Type => ProjectBase.FolderType.Folder;

		/// <summary>
		/// A virtual folder as a node source of the project tree: the folder with the tree sources of
		/// its subfolders and of the files it lists. Its children are the subfolders first, then
		/// the files, in the order the folder keeps them.
		/// </summary>
		internal class BackendObject<_ProjectType, _IconIndexType, _TargetType> : BuildRequest3
			where _IconIndexType : struct
			where _TargetType : INamedResource
		{
			public readonly _ProjectType Project;
			public readonly _TargetType Target;
			public readonly VirtualSourceFolder Folder;
			/// <summary>The folder holding this one; null for the root.</summary>
			public readonly BackendObject<_ProjectType, _IconIndexType, _TargetType> Parent;
			public readonly BackendObject<_ProjectType, _IconIndexType, _TargetType>[] Subfolders;
			public readonly SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode[] Files;
			readonly string _Prefix;

			internal BackendObject(_ProjectType project, _TargetType target, VirtualSourceFolder folder, BackendObject<_ProjectType, _IconIndexType, _TargetType> parent,
				Dictionary<string, SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode> entriesByPath, string prefix)
			{
				Project = project;
				Target = target;
				Folder = folder;
				Parent = parent;
				_Prefix = prefix;
				Subfolders = (folder.Subfolders ?? new List<VirtualSourceFolder>())
					.Where(f => f != null)
					.Select(f => new BackendObject<_ProjectType, _IconIndexType, _TargetType>(project, target, f, this, entriesByPath, prefix))
					.ToArray();

				// A listed file takes the tree entry of the same path out of the dictionary; listed
				// files without an entry are not shown.
				var files = new List<SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode>();
				foreach (var path in folder.Files ?? new List<string>())
				{
					SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode entry;
					if (path != null && entriesByPath != null && entriesByPath.TryGetValue(path, out entry))
					{
						entriesByPath.Remove(path);
						files.Add(entry);
					}
				}
				Files = files.ToArray();
			}

			/// <summary>The root of the folder tree this folder belongs to.</summary>
			public BackendObject<_ProjectType, _IconIndexType, _TargetType> RootFolder => Parent == null ? this : Parent.RootFolder;

			public BuildRequest3[] Children => Subfolders.Cast<BuildRequest3>().Concat(Files).ToArray();

			/// <summary>"vfolder:" with the target, the prefix given for the tree and the names of the folders down to this one.</summary>
			public string UniqueID
			{
				get
				{
					if (Parent != null)
						return Parent.UniqueID + "/" + Folder.Name;
					return "vfolder:" + Target?.Title + ":" + (_Prefix ?? Folder.Name ?? "");
				}
			}

			public override string ToString() => UniqueID;
		}

		/// <summary>
		/// The tree sources of this folder and its subfolders for <paramref name="target"/>. Every
		/// file entry the folders list is taken out of <paramref name="entriesByPath"/>, so what is left
		/// there afterwards belongs to no folder.
		/// </summary>
		internal BackendObject<_ProjectType, _IconIndexType, _TargetType> CreateBackendObjectRecursively<_ProjectType, _IconIndexType, _TargetType>(_ProjectType project, _TargetType target,
			Dictionary<string, SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode> entriesByPath, string prefix)
			where _IconIndexType : struct
			where _TargetType : INamedResource
		{
			return new BackendObject<_ProjectType, _IconIndexType, _TargetType>(project, target, this, null, entriesByPath, prefix);
		}

		/// <summary>
		/// Renames <paramref name="path"/> to <paramref name="newPath"/> in this folder and all
		/// subfolders, or removes it everywhere when <paramref name="newPath"/> is null. Paths
		/// compare as PathComparer does.
		/// </summary>
		public void RemoveOrRenameAllReferencesToFileRecursively(string path, string newPath = null)
		{
			if (Files != null)
			{
				for (int i = Files.Count - 1; i >= 0; i--)
				{
					if (!PathComparer.Instance.Equals(Files[i], path))
						continue;
					if (newPath == null)
						Files.RemoveAt(i);
					else
						Files[i] = newPath;
				}
			}
			if (Subfolders != null)
				foreach (var sub in Subfolders)
					sub?.RemoveOrRenameAllReferencesToFileRecursively(path, newPath);
		}
	}
}
