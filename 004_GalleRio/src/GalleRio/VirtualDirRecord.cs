/*
 * Models a virtual directory tree of source and header files and copies it into an editable
 * project. Each node holds its short name, its file records and its child nodes. Counting,
 * exporting and merging all recurse depth-first through Subdirs. Merging either mirrors the tree
 * as subfolders or flattens every file into the starting folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalleRio
{
	public class VirtualDirRecord
	{
		public string ShortName;
		public List<VirtualDirRecord> Subdirs = new List<VirtualDirRecord>();
		public List<FileRecord> SourceFiles = new List<FileRecord>(), HeaderFiles = new List<FileRecord>();

		/// <summary>
		/// True only when this node has no files and no subdirectories of its own.
		/// </summary>
		public bool Empty { get { return Subdirs.Count == 0 && SourceFiles.Count == 0 && HeaderFiles.Count == 0; } }
		public override string ToString()
		{
			return string.Format("{0}: {1} files, {2} dirs", ShortName, SourceFiles.Count + HeaderFiles.Count, Subdirs.Count);
		}

		public int CountFilesRecursively()
		{
			int rv = HeaderFiles.Count + SourceFiles.Count;
			foreach (VirtualDirRecord r in Subdirs)
				rv += r.CountFilesRecursively();
			return rv;
		}

		void ExportFilesRecursively(List<string> files)
		{
			// At each level headers come before sources, followed by each subdirectory in list
			// order.
			foreach (FileRecord rec in HeaderFiles.Concat(SourceFiles))
				files.Add(rec.FSPath);
			foreach (VirtualDirRecord r in Subdirs)
				r.ExportFilesRecursively(files);
		}

		public string[] AllFilesRecursively { get { var rv = new List<string>(); ExportFilesRecursively(rv); return rv.ToArray(); } }

		public class FileRecord
		{
			public string ShortName, FSPath;

			public AdvancedFileConfiguration AdditionalConfiguration;
			public FileRecord(string fsPath)
			{
				FSPath = fsPath;
				// ShortName is the last path segment, so "C:\p\main.c" gives "main.c".
				ShortName = System.IO.Path.GetFileName(fsPath);
			}

			public override string ToString()
			{
				return FSPath;
			}
		}

		public void MergeIntoEditableProject(IProjectEditContext ectx, bool keepTree, bool bypassRootFilters = false)
		{
			SourceAndHeaderFolders folderListForRoot;
			// By default files go to the project's categorized source and header folders.
			// Bypassing the filters sends both kinds of file to the root folder.
			if (!bypassRootFilters)
				folderListForRoot = ectx.CategorizedFolders;
			else
				folderListForRoot = new SourceAndHeaderFolders(ectx.RootFolder, ectx.RootFolder);
			DoMergeIntoEditableDirectoryRecursively(folderListForRoot, keepTree);
		}

		private void DoMergeIntoEditableDirectoryRecursively(SourceAndHeaderFolders folders, bool keepTree)
		{
			foreach (var src in SourceFiles)
				folders.Sources.AddFileByFullPath(src.FSPath, src.AdditionalConfiguration);
			foreach(var src in HeaderFiles)
				folders.Headers.AddFileByFullPath(src.FSPath, src.AdditionalConfiguration);
			foreach (VirtualDirRecord r in Subdirs)
			{
				SourceAndHeaderFolders cur = folders;
				// With keepTree off, subdirectory files land in the current folders and the tree
				// is flattened. With it on, a folder pair is created for each subdirectory, even
				// an empty one.
				if (keepTree)
					cur = folders.MakeSubfolders(r.ShortName);
				r.DoMergeIntoEditableDirectoryRecursively(cur, keepTree);
			}
		}
	}
}
