/*
 * Checks how a VirtualDirRecord tree of source and header files is merged into an editable
 * project, and how it counts and lists its files. The test doubles write every added file into one
 * shared log as "folder path:file path", so each assertion shows the folder a file ended up in and
 * the order of the adds.
 */
using System;
using System.Collections.Generic;
using GalleRio;
using Xunit;

namespace Core.Tests.GalleRio
{
	public class VirtualDirRecordTests
	{
		/// <summary>
		/// Records each added file under its own path; AddFolder returns a child whose path appends
		/// the name after '/' and shares the same log, and every other edit throws so that any use
		/// of it fails the test.
		/// </summary>
		class Folder : IProjectFolderEditContext
		{
			readonly string _Path;
			readonly List<string> _Log;
			public Folder(string path, List<string> log) { _Path = path; _Log = log; }

			public void AddFileByFullPath(string fullPath, AdvancedFileConfiguration cfg = null) => _Log.Add(_Path + ":" + fullPath);
			public IProjectFolderEditContext AddFolder(string folderName, string filter = null) => new Folder(_Path + "/" + folderName, _Log);
			public void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false) => throw new NotSupportedException();
			public void RemoveFileByName(string relativePath) => throw new NotSupportedException();
			public void RemoveSubfolderByName(string name) => throw new NotSupportedException();
			public void ReplaceContents(FlexibleFileReference[] files) => throw new NotSupportedException();
		}

		/// <summary>
		/// Each access to CategorizedFolders or RootFolder returns a fresh folder named Sources,
		/// Headers or Root, all writing into Log; members that throw make any call to them fail the
		/// test.
		/// </summary>
		class Project : IProjectEditContext
		{
			public readonly List<string> Log = new List<string>();
			public SourceAndHeaderFolders CategorizedFolders => new SourceAndHeaderFolders(new Folder("Sources", Log), new Folder("Headers", Log));
			public IProjectFolderEditContext RootFolder => new Folder("Root", Log);
			public string FullProjectPath => throw new NotSupportedException();
			public void AddFile(string relativePath) => throw new NotSupportedException();
			public bool ContainsFileWithName(string fileName) => throw new NotSupportedException();
			public void ReplaceFile(string oldRelativePath, string newRelativePath) => throw new NotSupportedException();
			public void SetPackageInformation(ProjectPackageInformation info) => throw new NotSupportedException();
			public void RequestOfflineUpdate() => throw new NotSupportedException();
			public void Dispose() { }
		}

		/// <summary>
		/// Tree: "src" holds main.c and main.h, and its subdirectory "drv" holds uart.c; "src"
		/// never shows up in the log, so the root's own files go straight into the category
		/// folders.
		/// </summary>
		static VirtualDirRecord MakeTree()
		{
			var root = new VirtualDirRecord { ShortName = "src" };
			root.SourceFiles.Add(new VirtualDirRecord.FileRecord(@"c:\p\main.c"));
			root.HeaderFiles.Add(new VirtualDirRecord.FileRecord(@"c:\p\main.h"));
			var sub = new VirtualDirRecord { ShortName = "drv" };
			sub.SourceFiles.Add(new VirtualDirRecord.FileRecord(@"c:\p\drv\uart.c"));
			root.Subdirs.Add(sub);
			return root;
		}

		[Fact]
		public void MergeKeepsSubdirectoriesAsFoldersOnlyWhenAsked()
		{
			var tree = new Project();
			MakeTree().MergeIntoEditableProject(tree, true);
			// With subfolders kept, drv becomes a Sources/drv folder; at each level sources are
			// added before headers, and subdirectories come after both.
			Assert.Equal(new[] { @"Sources:c:\p\main.c", @"Headers:c:\p\main.h", @"Sources/drv:c:\p\drv\uart.c" }, tree.Log);

			var flat = new Project();
			MakeTree().MergeIntoEditableProject(flat, false);
			// With subfolders not kept, uart.c is flattened into Sources.
			Assert.Equal(new[] { @"Sources:c:\p\main.c", @"Headers:c:\p\main.h", @"Sources:c:\p\drv\uart.c" }, flat.Log);
		}

		[Fact]
		public void BypassingRootFiltersPutsSourcesAndHeadersIntoTheRootFolder()
		{
			var project = new Project();
			MakeTree().MergeIntoEditableProject(project, false, true);
			// The third argument sends sources and headers alike into Root, and the drv file is
			// flattened because the second argument is false.
			Assert.Equal(new[] { @"Root:c:\p\main.c", @"Root:c:\p\main.h", @"Root:c:\p\drv\uart.c" }, project.Log);
		}

		[Fact]
		public void CountsAndListsFilesOfAllLevels()
		{
			var tree = MakeTree();
			Assert.Equal(3, tree.CountFilesRecursively());
			// Unlike the merge order, this list puts a level's headers before its sources and then
			// the subdirectories.
			Assert.Equal(new[] { @"c:\p\main.h", @"c:\p\main.c", @"c:\p\drv\uart.c" }, tree.AllFilesRecursively);
		}
	}
}
