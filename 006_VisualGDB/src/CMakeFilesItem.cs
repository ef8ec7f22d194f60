/*
 * Builds the "CMake Files" group node from a CMake server build-files reply. It lists the sources
 * of each build-file group that is neither a CMake file nor temporary. The tree children and
 * GetFileEntries both go through PopulateSourceFiles. A reply without a source directory therefore
 * yields null in both cases, and GetChildItems passes that null on instead of mapping it.
 */
using System.Collections.Generic;
using System.Linq;
using Dravidor;
using MeldeTia;
using MeldeTia.Tools;
using v01 = CMakeServerClient;

class CMakeFilesItem : GroupItem<v01.Message.Reply.BuildFiles>
{
	public CMakeFilesItem(ze1 owner, v01.Message.Reply.BuildFiles list) : base(owner, "CMake Files", ProjectHost.ImageIndex.Folder_CMake_Closed, ProjectHost.ImageIndex.Folder_CMake_Open, list)
	{
		AccessStrategy = new ProjectPath("cmake://cmake_files");
	}

	protected override string GetProjectLabel(v01.Message.Reply.BuildFiles list) => _owner.ProjectSubsystem?.ProjectName;
	TreeItemRecord[] PopulateSourceFiles(v01.Message.Reply.BuildFiles files)
	{
		if (files?.sourceDirectory == null)
			return null;

		// Each source gets its item path from the reply's source directory together with the
		// owner's project directory.
		var projectDir = new MakefileLocation(files.sourceDirectory, _owner.ProjectDirectory);

		return files.buildFiles.EnsureNotNull().Where(g => !g.isCMake && !g.isTemporary).SelectMany(
			g => g.sources.Select(s => new TreeItemRecord(projectDir.GetItemPath(s), this) {Image = ProjectHost.ImageIndex.File_Generic})).ToArray();
	}

	protected override IEnumerable<BuildRequest3> GetChildItems(v01.Message.Reply.BuildFiles files)
	{
		var sources = PopulateSourceFiles(files);
		if (sources == null)
			return null;

		return Map(sources, null, _owner.SyncManager, null);
	}

	public TreeItemRecord[] GetFileEntries()
	{
		return PopulateSourceFiles(_RepresentedItem);
	}
}
