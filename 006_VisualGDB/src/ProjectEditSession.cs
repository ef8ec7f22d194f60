using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// Edit context of a project that is not a Visual Studio project (a .vgdbcmake or .vkrnlproj
/// file): the wizards add files and folders to it as to a VS project, and it keeps them as a tree
/// of virtual folders, from which the project's source list and virtual folder settings are made.
/// Paths are kept as given, relative to the project's directory unless rooted.
/// </summary>
public class ProjectEditSession : IProjectEditContext, IDisposable
{
	readonly string _ProjectPath;
	readonly string _SourceDirectory;
	readonly Folder _Root = new Folder(null);

	/// <summary>Package information the wizard recorded (BSP and toolchain IDs and versions).</summary>
	public ProjectPackageInformation PackageInformation { get; private set; }

	/// <summary>Set when the wizard asked for the project to be updated once it is opened.</summary>
	public bool UpdateRequested { get; private set; }

	/// <summary>
	/// One virtual folder: its files and subfolders in the order they were added.
	/// </summary>
	class Folder : IProjectFolderEditContext
	{
		public readonly string Name;
		public readonly List<FlexibleFileReference> Files = new List<FlexibleFileReference>();
		public readonly List<Folder> Subfolders = new List<Folder>();

		public Folder(string name)
		{
			Name = name;
		}

		public void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false)
		{
			if (!Files.Any(f => SamePath(f.ExpandedFullPath, relativePath)))
				Files.Add(new FlexibleFileReference(relativePath));
		}

		public void AddFileByFullPath(string fullPath, AdvancedFileConfiguration cfg = null)
		{
			if (!Files.Any(f => SamePath(f.ExpandedFullPath, fullPath)))
				Files.Add(new FlexibleFileReference(fullPath) { AdditionalConfiguration = cfg });
		}

		public IProjectFolderEditContext AddFolder(string folderName, string filter = null)
		{
			Folder existing = Subfolders.FirstOrDefault(f => string.Equals(f.Name, folderName, StringComparison.InvariantCultureIgnoreCase));
			if (existing != null)
				return existing;
			Folder folder = new Folder(folderName);
			Subfolders.Add(folder);
			return folder;
		}

		public void RemoveFileByName(string relativePath)
		{
			Files.RemoveAll(f => SamePath(f.ExpandedFullPath, relativePath));
		}

		public void RemoveSubfolderByName(string name)
		{
			Subfolders.RemoveAll(f => string.Equals(f.Name, name, StringComparison.InvariantCultureIgnoreCase));
		}

		public void ReplaceContents(FlexibleFileReference[] files)
		{
			Files.Clear();
			Subfolders.Clear();
			Files.AddRange(files ?? new FlexibleFileReference[0]);
		}

		public IEnumerable<FlexibleFileReference> AllFiles => Files.Concat(Subfolders.SelectMany(s => s.AllFiles));

		public bool ReplaceFile(string oldPath, string newPath)
		{
			int index = Files.FindIndex(f => SamePath(f.ExpandedFullPath, oldPath));
			if (index != -1)
			{
				Files[index] = new FlexibleFileReference(newPath);
				return true;
			}
			return Subfolders.Any(s => s.ReplaceFile(oldPath, newPath));
		}
	}

	static bool SamePath(string a, string b)
	{
		return string.Equals(a?.Replace('/', '\\'), b?.Replace('/', '\\'), StringComparison.InvariantCultureIgnoreCase);
	}

	/// <param name="projectPath">The project file the session edits.</param>
	/// <param name="sourceDirectory">The directory the sources are kept in when it is not the
	/// project's own (the wizard's alternative source directory); null or empty for the project
	/// directory.</param>
	public ProjectEditSession(string projectPath, string sourceDirectory)
	{
		_ProjectPath = projectPath ?? throw new ArgumentNullException(nameof(projectPath));
		_SourceDirectory = sourceDirectory;
	}

	public string FullProjectPath => _ProjectPath;

	/// <summary>Directory that relative file paths start from: the source directory, else the project's.</summary>
	public string BaseDirectory => string.IsNullOrEmpty(_SourceDirectory) ? Path.GetDirectoryName(_ProjectPath) : _SourceDirectory;

	/// <summary>Every file of the project, in folder order.</summary>
	public IEnumerable<FlexibleFileReference> SourceFiles => _Root.AllFiles;

	/// <summary>Sources and headers are not split into filters: both go to the root.</summary>
	public SourceAndHeaderFolders CategorizedFolders => new SourceAndHeaderFolders(_Root, _Root);

	public IProjectFolderEditContext RootFolder => _Root;

	public void AddFile(string relativePath) => _Root.AddFile(relativePath);

	public bool ContainsFileWithName(string fileName)
	{
		return SourceFiles.Any(f => string.Equals(Path.GetFileName(f.ExpandedFullPath), fileName, StringComparison.InvariantCultureIgnoreCase));
	}

	public void ReplaceFile(string oldRelativePath, string newRelativePath)
	{
		if (!_Root.ReplaceFile(oldRelativePath, newRelativePath))
			throw new Exception(oldRelativePath + " is not a part of " + Path.GetFileName(_ProjectPath));
	}

	public void SetPackageInformation(ProjectPackageInformation info) => PackageInformation = info;

	public void RequestOfflineUpdate() => UpdateRequested = true;

	/// <summary>
	/// The folder tree as the virtual source folders of a CMake target. With a mapping, files
	/// under a mapped directory are written through its variable (e.g. ${PROJ_LOCATION}/a.c).
	/// </summary>
	public VirtualSourceFolder ConvertVSFolder(PathMapping mapping)
	{
		return Convert(_Root, mapping);
	}

	VirtualSourceFolder Convert(Folder folder, PathMapping mapping)
	{
		VirtualSourceFolder result = new VirtualSourceFolder { Name = folder.Name };
		foreach (FlexibleFileReference file in folder.Files)
		{
			string path = file.ExpandedFullPath;
			if (mapping != null)
			{
				string full = Path.IsPathRooted(path) ? path : Path.GetFullPath(Path.Combine(BaseDirectory, path));
				path = mapping.ResolveVariablePath(full) ?? path;
			}
			result.Files.Add(path.Replace('\\', '/'));
		}
		foreach (Folder sub in folder.Subfolders)
			result.Subfolders.Add(Convert(sub, mapping));
		return result;
	}

	/// <summary>Nothing is written on disposal; the wizard saves the project file itself.</summary>
	public void Dispose()
	{
	}
}
