/*
 * Editing contexts for a project's file tree. The disposable project context gives a root folder
 * context, through which files and subfolders are added, removed or replaced.
 */
using System;

namespace GalleRio
{
	public interface IProjectEditContext : IDisposable
	{
		SourceAndHeaderFolders CategorizedFolders { get; }
		IProjectFolderEditContext RootFolder { get; }
		string FullProjectPath { get; }
		void AddFile(string relativePath);
		bool ContainsFileWithName(string fileName);
		void ReplaceFile(string oldRelativePath, string newRelativePath);
		void SetPackageInformation(ProjectPackageInformation info);
		void RequestOfflineUpdate();
	}

	public interface IProjectFolderEditContext
	{
		/// <summary>
		/// By default the file gets no explicit item type and stays included in all configurations.
		/// </summary>
		void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false);
		void AddFileByFullPath(string fullPath, AdvancedFileConfiguration cfg = null);
		IProjectFolderEditContext AddFolder(string folderName, string filter = null);
		void RemoveFileByName(string relativePath);
		void RemoveSubfolderByName(string name);
		void ReplaceContents(FlexibleFileReference[] files);
	}
}
