/*
 * Collects pending edits to a C++ project's file and folder layout and applies them together when
 * the instance is disposed. Callers describe the desired state through three ProjectFolder trees
 * (a root tree plus source and header trees), can set package information or force a rewrite, and
 * each edit raises a small, large or structure counter. Dispose then picks a path. For a few small
 * edits it syncs through the live VCProject object model with ProjectFilterSync: a dry run first
 * counts the actions, then a second pass does the work. Otherwise it rewrites the .vcxproj and
 * .filters XML with MsbuildProjectWriter, or the .vcproj XML with LegacyProjectWriter, and saves
 * with a retry prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Xml;
using System.Xml.Schema;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.VCProjectEngine;
using MeldeTia.Tools;
using GalleRio;
using MeldeTia.IO;
using VisualGDB.WPF;

internal class ProjectEditContext : IProjectEditContext, IDisposable
{
	/// <summary>
	/// Dispose reads the small and large counters. Small changes are compared with the fast-import
	/// threshold, and any large change stops Dispose from returning early.
	/// </summary>
	private int _NumSmallChanges;
	private int _NumLargeChanges;
	private int _NumStructureChanges;
	readonly string _FullPathToVcxproj;
	ProjectWrapper _VcxProject;

	SourceAndHeaderFolders m_CategorizedFolders;
	IProjectFolderEditContext m_RootFolder;
	string m_FullProjectPath;
	readonly string _VcxprojFolder;
	ProjectPackageInformation? _NewPackageInformation;
	bool _ForceOfflineMode;
	/// <summary>
	/// Holds folders whose replaced contents include at least one entry with an unexpanded path
	/// form. Before keeping the fast path, Dispose checks these folders against the live project.
	/// </summary>
	HashSet<ProjectFolder> _FoldersToCheck = new HashSet<ProjectFolder>();
	/// <summary>
	/// Index of bare file names, without directories, used by ContainsFileWithName. The set uses
	/// the default ordinal comparer, so "Main.c" and "main.c" are different keys.
	/// </summary>
	HashSet<string> _FilesInProject = new HashSet<string>();

	/// <summary>
	/// FullProjectPath comes from the wrapper, not from the vcxproj argument. Its directory becomes
	/// the base that every FileEntry uses to turn relative paths into full ones and back. The three
	/// root folders have no parent, so Resolve maps them by their FolderKind.
	/// </summary>
	public ProjectEditContext(ProjectWrapper proj, string vcxproj)
	{
		_FullPathToVcxproj = vcxproj;
		FullProjectPath = proj.GetFullPath();
		_VcxprojFolder = Path.GetDirectoryName(FullProjectPath);
		_VcxProject = proj;
		RootFolder = new ProjectFolder(this, ProjectFolder.FolderKind.Root);
		CategorizedFolders = new SourceAndHeaderFolders(new ProjectFolder(this, ProjectFolder.FolderKind.Sources), new ProjectFolder(this, ProjectFolder.FolderKind.Headers));
	}

	public SourceAndHeaderFolders CategorizedFolders
	{
		get { return m_CategorizedFolders; }
		private set { m_CategorizedFolders = value; }
	}

	public IProjectFolderEditContext RootFolder
	{
		get { return m_RootFolder; }
		private set { m_RootFolder = value; }
	}

	public string FullProjectPath
	{
		get { return m_FullProjectPath; }
		private set { m_FullProjectPath = value; }
	}

	/// <summary>
	/// The file goes into the root folder with no item type and stays in the build. Entries are
	/// keyed by file name, so a second root file with the same name replaces the first pending
	/// entry.
	/// </summary>
	public void AddFile(string fileName)
	{
		RootFolder.AddFile(fileName, null, false);
	}

	/// <summary>
	/// The index is filled from the live project on the first call only and is never refreshed, so
	/// files queued through this context later are not seen here.
	/// </summary>
	bool _FilesInProjectIndexed;
	public bool ContainsFileWithName(string name)
	{
		if(!_FilesInProjectIndexed)
		{
			_FilesInProjectIndexed = true;
			foreach (VCFile file in _VcxProject.Files)
				_FilesInProject.Add(Path.GetFileName(file.FullPath));
		}

		return _FilesInProject.Contains(name);
	}

	/// <summary>
	/// Renames the first live project file whose RelativePath matches, ignoring case under the
	/// invariant culture. The change is made at once rather than queued, and no counter moves.
	/// Nothing happens when no file matches.
	/// </summary>
	public void ReplaceFile(string oldFilePath, string newFilePath)
	{
		foreach (VCFile file in _VcxProject.Files)
		{
			if (StringComparer.InvariantCultureIgnoreCase.Compare(file.RelativePath, oldFilePath) == 0)
			{
				file.RelativePath = newFilePath;
				break;
			}
		}
	}

	/// <summary>
	/// Repeats the save while it throws UnauthorizedAccessException and the user chooses retry.
	/// Declining throws OperationCanceledException, which ends Dispose. Other exceptions pass
	/// through unchanged.
	/// </summary>
	static void SafeSave(Action<string> method,string filePath)
	{
		while (true)
		{
			try
			{
				method(filePath);
				break;
			}
			catch (UnauthorizedAccessException ex)
			{
				if (ErrorReporter2.AskRetry("Failed to save " + filePath + ": " + ex.Message))
					continue;
				else
					throw new OperationCanceledException();
			}
		}
	}

	/// <summary>
	/// Returns true when any checked folder cannot be resolved, differs from the live project, or
	/// when checking has taken more than 300 ms; a true result sends Dispose to the XML rewrite.
	/// For example, a folder holding a.c with include path "$(BSP_ROOT)\a.c" matches only when the
	/// live VCFile's UnexpandedRelativePath is exactly that string, compared case-sensitively.
	/// </summary>
	private bool CheckForChangesInExistingFolders()
	{
		StopWatch sw = new StopWatch();
		// Shared by all Resolve calls in this check, so each parent chain is resolved against the
		// object model only once.
		Dictionary<ProjectFolder, ProjectFolder.FolderContents> _FilterInfos = new Dictionary<ProjectFolder, ProjectFolder.FolderContents>();

		foreach (ProjectFolder folder in _FoldersToCheck)
		{
			ProjectFolder.FolderContents filter = folder.Resolve(_FilterInfos);
			if (filter == null)
				return true;
			if(sw.ElapsedMilliseconds() > 300)
				return true;

			// The live files are keyed by VCFile.Name and the pending files by file name, so
			// counts and keys can be compared directly.
			Dictionary<string, VCFile> realFiles = filter.GetFiles();
			if (sw.ElapsedMilliseconds() > 300)
				return true;

			if (realFiles.Count != folder.files.Count)
				return true;

			foreach(var wantedFile in folder.files)
			{
				VCFile existingFile;
				if(!realFiles.TryGetValue(wantedFile.Key, out existingFile))
					return true;//Missing file

				if (existingFile.UnexpandedRelativePath != wantedFile.Value.IncludePath)
					return true;
			}

			// Only folders that passed every test get here. ProcessFolder later skips the file
			// work for them but still walks their subfolders.
			folder.isUpToDate = true;
		}

		return false;
	}

	public void Dispose()
	{
		// Nothing is written unless there is at least one counted change or new package
		// information.
		if (_NumLargeChanges == 0 && _NumSmallChanges == 0 && !_NewPackageInformation.HasValue)
			return;

		// More small changes than the configured threshold choose the rewrite. With a threshold of
		// 50, for example, 51 AddFile calls use the XML writers.
		bool useSlowMethod = _NumSmallChanges > ServiceLocator.Instance.GetSettings().Common.GUI.FastFileImportThreshold;

		if(_NewPackageInformation.HasValue)
		{
			try
			{
				var p = _NewPackageInformation.Value;
				// The fields are joined with '|' in the same order as the macro expression below,
				// so one string comparison covers all five values.
				string newPackageSettings = string.Join("|", p.ToolchainID, p.ToolchainVersion, p.BSP_ID, p.BSP_VERSION, p.RelativeBSPPath);
				// Evaluates the macros in the first configuration. If there is no configuration or
				// no evaluator the result is null, which never equals the joined string, so the
				// rewrite is chosen.
				string currentSettings = _VcxProject.GetConfigurations().FirstOrDefault()?.GetMacroEvaluator()?.ExpandMacros("$(ToolchainID)|$(ToolchainVersion)|$(BSP_ID)|$(BSP_VERSION)|$(RelativeBSPPath)");
				if (newPackageSettings != currentSettings)
					useSlowMethod = true;
			}
			catch
			{
				// Any failure while reading the current settings also falls back to the rewrite.
				useSlowMethod = true;
			}
		}

		if (_ForceOfflineMode)
			useSlowMethod = true;

		// The folder check runs only while the fast path is still chosen. More than 15 folders
		// skip the check and go straight to the rewrite.
		if (_FoldersToCheck.Count > 0 && !useSlowMethod)
		{
			if (_FoldersToCheck.Count > 15)
				useSlowMethod = true;
			else
			{
				try
				{
					if (CheckForChangesInExistingFolders())
						useSlowMethod = true;
				}
				catch
				{
					useSlowMethod = true;
				}
			}
		}

		if (useSlowMethod)
		{
			string projectPath = FullProjectPath;
			// The extension test ignores case. Any extension other than .vcxproj or .vcproj throws
			// before anything is written.
			if (projectPath.EndsWith(".vcxproj", StringComparison.InvariantCultureIgnoreCase))
			{
				using (_VcxProject.ExtendTypingUndo())
				{
					MsbuildProjectWriter method = new MsbuildProjectWriter(projectPath);
					method.ApplyChanges(this);
				}
			}
			else if (projectPath.EndsWith(".vcproj", StringComparison.InvariantCultureIgnoreCase))
			{
				using (_VcxProject.ExtendTypingUndo())
				{
					LegacyProjectWriter method = new LegacyProjectWriter(projectPath);
					method.ApplyChanges(this);
				}
			}
			else
				throw new Exception("Unsupported project file extension for " + projectPath);
		}
		else
		{
			// The dry run changes nothing in the project; it only advances progress.Progress for
			// each step. The second instance starts its counter at zero and climbs toward that
			// total as it does the real work.
			ProjectFilterSync ctx = new ProjectFilterSync(_VcxProject.NativeProject, _VcxProject.GetFullPath(), true);
			ctx.SyncProject(this);
			SourceAddingProgressWindow window = null;
			int totalActions = ctx.progress.Progress;
			ctx.progress.Maximum = totalActions;
			ctx = new ProjectFilterSync(_VcxProject.NativeProject, _VcxProject.GetFullPath(), false);
			// Above 10 counted actions the sync runs inside a modal progress window. It starts
			// only once the window has rendered. Each progress change pumps WinForms messages so
			// the window repaints during the synchronous work, and finally closes the window even
			// if the sync throws.
			if (totalActions > 10)
			{
				window = new VisualGDB.WPF.SourceAddingProgressWindow() { DataContext = ctx.progress };
				ctx.progress.Maximum = totalActions;
				ctx.progress.PropertyChanged += (s, e) => { System.Windows.Forms.Application.DoEvents(); };
				window.ContentRendered += (s, e) =>
				{
					try
					{
						ctx.SyncProject(this);
					}
					finally
					{
						window.Close();
					}
				};
				ServiceLocator.ShowModalWindow(window);
			}
			else
				ctx.SyncProject(this);
		}
	}

	public override string ToString()
	{
		return string.Format("({0} large and {1} small changes pending)", _NumLargeChanges, _NumSmallChanges);
	}

	/// <summary>
	/// Only stored here. Dispose compares it with the project's current macros, and
	/// MsbuildProjectWriter writes it.
	/// </summary>
	public void SetPackageInformation(ProjectPackageInformation info)
	{
		_NewPackageInformation = info;
	}

	/// <summary>
	/// Takes effect only when Dispose finds pending changes. It then forces the XML rewrite path.
	/// </summary>
	public void RequestOfflineUpdate()
	{
		_ForceOfflineMode = true;
	}

	/// <summary>
	/// Records the desired state of one folder. Files are keyed by file name and subfolders by
	/// relative path, both ignoring case. A removal is stored as a replacement entry with isRemoved
	/// set, not as a deletion. Subfolders keep their parent and relativePath so that Resolve can
	/// find the matching live filter.
	/// </summary>
	private class ProjectFolder : IProjectFolderEditContext
	{
		public readonly Dictionary<string, FileEntry> files = new Dictionary<string, FileEntry>(StringComparer.InvariantCultureIgnoreCase);
		public readonly Dictionary<string, ProjectFolder> subfolders = new Dictionary<string, ProjectFolder>(StringComparer.InvariantCultureIgnoreCase);
		private readonly ProjectEditContext owner;
		/// <summary>
		/// Set only by CheckForChangesInExistingFolders, for folders already identical to the live
		/// project.
		/// </summary>
		public bool isUpToDate;
		/// <summary>
		/// Set through AddFolder's mappedFilter. ProjectFilterSync copies it into the Filter
		/// property of a filter it creates.
		/// </summary>
		public string customName;
		/// <summary>
		/// Set by ReplaceContents. Writers then drop files of the existing filter that the new list
		/// does not contain.
		/// </summary>
		public bool isRemoved, replacedContents;
		private readonly string relativePath;
		private readonly ProjectFolder parent;
		private FolderKind _FolderType;
		public ProjectFolder(ProjectEditContext owner, ProjectFolder parent, string relativePath)
		{
			this.owner = owner;this.parent = parent;this.relativePath = relativePath;
		}
		public ProjectFolder(ProjectEditContext owner, FolderKind type)
			: this(owner, null, null)
		{
			this._FolderType = type;
		}

		/// <summary>
		/// Counts one small change even when it replaces an entry of the same name. A null itemType
		/// lets the writer infer the type from the extension.
		/// </summary>
		public void AddFile(string path, string itemType = null, bool excludeFromBuild = false)
		{
			owner._NumSmallChanges++;
			this.files[Path.GetFileName(path)] = new FileEntry(path, owner._VcxprojFolder) { itemType = itemType, excludedFromBuild = excludeFromBuild };
		}

		/// <summary>
		/// Same keying as AddFile, but keeps the advanced per-configuration settings and leaves the
		/// item type to be inferred.
		/// </summary>
		public void AddFileByFullPath(string path, AdvancedFileConfiguration advancedConfiguration=null)
		{
			owner._NumSmallChanges++;
			this.files[Path.GetFileName(path)] = new FileEntry(path, owner._VcxprojFolder){configuration = advancedConfiguration};
		}

		/// <summary>
		/// Returns the subfolder already recorded under the same path, ignoring case, and only
		/// updates customName when one is given; both counters still increase. A subfolder earlier
		/// removed by RemoveSubfolderByName is returned as it is, still flagged removed.
		/// </summary>
		public IProjectFolderEditContext AddFolder(string relativePath, string mappedFilter = null)
		{
			owner._NumSmallChanges++;
			owner._NumStructureChanges++;
			ProjectFolder existingFolder;
			if (!this.subfolders.TryGetValue(relativePath, out existingFolder))
				this.subfolders[relativePath] = existingFolder = new ProjectFolder(owner, this, relativePath);
			if (mappedFilter != null)
				existingFolder.customName = mappedFilter;
			return existingFolder;
		}

		/// <summary>
		/// Overwrites any pending entry of that name with a removal marker. relativeName is forced
		/// to the name as passed, so a rooted path such as "C:\p\a.c" stays rooted instead of being
		/// made relative.
		/// </summary>
		public void RemoveFileByName(string name)
		{
			files[Path.GetFileName(name)] = new FileEntry(name, owner._VcxprojFolder) { isRemoved = true, relativeName = name };
			owner._NumSmallChanges++;
		}

		/// <summary>
		/// Replaces the whole subfolder record, discarding its pending edits. It counts as a large
		/// change, so Dispose cannot return early.
		/// </summary>
		public void RemoveSubfolderByName(string name)
		{
			subfolders[name] = new ProjectFolder(owner, this, name) { isRemoved = true };
			owner._NumLargeChanges++;
			owner._NumStructureChanges++;
		}

		/// <summary>
		/// Clears pending file entries first, so earlier AddFile calls in this folder are dropped;
		/// subfolders are kept. Any entry with an unexpanded form puts this folder on the owner's
		/// check list.
		/// </summary>
		public void ReplaceContents(FlexibleFileReference[] paths)
		{
			files.Clear();
			replacedContents = true;
			foreach (var path in paths)
			{
				string itemType = null;
				// ".S" is matched ignoring case, so ".s" files are also compiled.
				if (path.ExpandedFullPath.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
					itemType = "ClCompile";
				var newFile=new FileEntry(path.ExpandedFullPath, owner._VcxprojFolder) { itemType = itemType, unexpandedForm = path.UnexpandedFormIfRelevant, configuration = path.AdditionalConfiguration};
				if (newFile.unexpandedForm != null)
					owner._FoldersToCheck.Add(this);
				files[Path.GetFileName(path.ExpandedFullPath)]= newFile;
			}
			owner._NumLargeChanges++;
		}

		/// <summary>
		/// Walks up to a root folder, then back down by relativePath through each level's
		/// Subfolders map. Returns null when any level is missing. Every result, including null, is
		/// cached per folder, so siblings share their parents' lookups.
		/// </summary>
		internal FolderContents Resolve(Dictionary<ProjectFolder, FolderContents> fastCache)
		{
			FolderContents info;
			if (fastCache.TryGetValue(this, out info))
				return info;

			if (this.parent != null)
			{
				var info1 = parent.Resolve(fastCache);
				if (info1 == null)
					return null;
				var map = info1.Subfolders;
				// A null map means listing the subfilters failed; the folder is then treated as
				// missing.
				info = (map == null) ? null : map.GetOrDefault(relativePath);
			}
			else
			{
				try
				{
					switch (this._FolderType)
					{
						case FolderKind.Sources:
							info = FolderContents.FromFilter(ProjectFilterSync.FindSourcesFilter(owner._VcxProject.NativeProject, null));
							break;
						case FolderKind.Headers:
							info = FolderContents.FromFilter(ProjectFilterSync.FindHeadersFilter(owner._VcxProject.NativeProject, null));
							break;
						case FolderKind.Root:
							info = new FolderContents.ProjectFolderContents(owner._VcxProject.NativeProject);
							break;
					}
				}
				catch
				{
				}
			}
			// An Unspecified root, or a root whose lookup threw, is cached as null, so callers
			// report a change.
			fastCache[this] = info;
			return info;
		}

		/// <summary>
		/// fullPath is always absolute, and relativeName is relative to the project directory. For
		/// example, "src\a.c" with base "C:\proj" gives fullPath "C:\proj\src\a.c" and relativeName
		/// "src\a.c".
		/// </summary>
		public class FileEntry
		{
			public bool excludedFromBuild;
			public string relativeName;
			public string fullPath;
			public string itemType;
			public AdvancedFileConfiguration configuration;
			public bool isRemoved;
			public string unexpandedForm;

			/// <summary>
			/// Used for .vcproj File elements. "src\a.c" becomes ".\src\a.c", while "..\x.c" and
			/// rooted paths are returned unchanged.
			/// </summary>
			public string DotRelativePath
			{
				get
				{
					if (relativeName.StartsWith(".\\") || relativeName.StartsWith("..\\") || Path.IsPathRooted(relativeName))
						return relativeName;
					return ".\\" + relativeName;
				}
			}

			/// <summary>
			/// An unexpanded form, such as one with macros, takes precedence. The MSBuild writer
			/// uses this value as the Include attribute and lookup key, and the change check
			/// compares it too.
			/// </summary>
			public string IncludePath
			{
				get { return unexpandedForm ?? relativeName; }
			}

			/// <summary>
			/// Rooted paths are made relative through PathUtils; other paths are combined with the
			/// base directory and kept as they were given.
			/// </summary>
			public FileEntry(string path, string baseDirectory)
			{
				if (Path.IsPathRooted(path))
				{
					fullPath = path;
					relativeName = PathUtils.MakeRelativePath(baseDirectory, path, false);
					return;
				}
				fullPath = Path.Combine(baseDirectory, path);
				relativeName = path;
			}
		}

		/// <summary>
		/// Read-only view of one live filter, or of the project root, used only by the change
		/// check.
		/// </summary>
		public abstract class FolderContents
		{
			public abstract Dictionary<string, FolderContents> Subfolders
			{
				get;
			}

			public abstract Dictionary<string, VCFile> GetFiles();

			internal static FolderContents FromFilter(VCFilter f)
			{
				if (f == null)
					return null;
				return new FilterFolderContents(f);
			}

			public class FilterFolderContents : FolderContents
			{
				private Dictionary<string, FolderContents> _SubFilters;
				readonly VCFilter FilterObject;

				public FilterFolderContents(VCFilter filter)
				{
					FilterObject = filter;
				}

				/// <summary>
				/// Built lazily. If building throws, _SubFilters stays null and the next access
				/// tries again.
				/// </summary>
				public override Dictionary<string, FolderContents> Subfolders
				{
					get
					{
						if (_SubFilters == null)
							try
							{
								this._SubFilters = ((IVCCollection)FilterObject.Filters).OfType<VCFilter>().ToOverridingDictionary<string, FolderContents, VCFilter>(filter => filter.Name, filter => new FilterFolderContents(filter));
							}
							catch
							{
								//May fail if these are unavailable
							}
						return _SubFilters;
					}
				}

				/// <summary>
				/// Built afresh on each call and keyed by VCFile.Name.
				/// </summary>
				public override Dictionary<string, VCFile> GetFiles()
				{
					return ((IVCCollection)FilterObject.Files).OfType<VCFile>().ToOverridingDictionary(f => f.Name);
				}
			}

			public class ProjectFolderContents : FolderContents
			{
				private VCProject Project;
				private Dictionary<string, FolderContents> _SubFilters;
				public ProjectFolderContents(VCProject project)
				{
					this.Project = project;
				}
				public override Dictionary<string, FolderContents> Subfolders
				{
					get
					{
						if (_SubFilters == null)
							try
							{
								this._SubFilters = ((IVCCollection)Project.Filters).OfType<VCFilter>().ToOverridingDictionary<string, FolderContents, VCFilter>(filter => filter.Name, filter => new FilterFolderContents(filter));
							}
							catch
							{
								//May fail if these are unavailable
							}
						return _SubFilters;
					}
				}

				public override Dictionary<string, VCFile> GetFiles()
				{
					return ((IVCCollection)Project.Files).OfType<VCFile>().ToOverridingDictionary(f => f.Name);
				}
			}
		}

		public enum FolderKind
		{
			Unspecified = 0,
			Sources = 1,
			Headers = 2,
			Root = 3
		}
	}

	/// <summary>
	/// Applies the edits through the VCProject object model. In dry-run mode every branch that
	/// would change the project is skipped, but progress still advances, and that count becomes the
	/// progress maximum of the real pass.
	/// </summary>
	private class ProjectFilterSync
	{
		VCFilter _SourceFilter;
		VCFilter _HeaderFilter;
		readonly VCProject _Project;

		bool _DryRun;
		readonly string _ProjectFolder;

		/// <summary>
		/// Bound as the DataContext of the progress window, whose bar follows Progress against
		/// Maximum.
		/// </summary>
		public SourceAddingProgressWindow.ProgressContext progress = new SourceAddingProgressWindow.ProgressContext();

		public ProjectFilterSync(VCProject project, string projectPath, bool dryRun)
		{
			_Project = project;
			_ProjectFolder = Path.GetDirectoryName(projectPath);
			_DryRun = dryRun;
			var allFilters = ((IVCCollection)project.Filters).OfType<VCFilter>().ToArray();
			_SourceFilter = FindSourcesFilter(project, allFilters);
			_HeaderFilter = FindHeadersFilter(project, allFilters);
		}

		/// <summary>
		/// Picks the first filter whose extension list contains "cpp" as a substring, such as
		/// "cpp;c;cc". Otherwise it picks the first filter whose lower-cased name contains "source
		/// files", and returns null if neither exists. Passing allFilters avoids listing the
		/// filters again.
		/// </summary>
		public static VCFilter FindSourcesFilter(VCProject proj, VCFilter[] allFilters = null)
		{
			allFilters = allFilters ?? ((IVCCollection)proj.Filters).OfType<VCFilter>().ToArray();
			var candidate = allFilters.FirstOrDefault(f => f.Filter.Contains("cpp"));
			if (candidate == null)
				candidate = allFilters.FirstOrDefault(f => f.Name.ToLower().Contains("source files"));
			return candidate;
		}

		public static VCFilter FindHeadersFilter(VCProject proj, VCFilter[] allFilters = null)
		{
			allFilters = allFilters ?? ((IVCCollection)proj.Filters).OfType<VCFilter>().ToArray();
			// Same search as FindSourcesFilter, with "hpp" and "header files".
			var candidate = allFilters.FirstOrDefault(f => f.Filter.Contains("hpp"));
			if (candidate == null)
				candidate = allFilters.FirstOrDefault(f => f.Name.ToLower().Contains("header files"));
			return candidate;
		}

		/// <summary>
		/// A null folder is ignored. Subfolders are processed after the file work whether or not
		/// this folder was removed or already up to date.
		/// </summary>
		private void ProcessFolder(ProjectFolder folder, VCFilter existingFilter)
		{
			if (folder == null)
				return;

			// In a dry run the removal is only counted.
			if(folder.isRemoved)
			{
				if (!_DryRun && existingFilter != null)
					existingFilter.Remove();
				progress.Progress++;
			}
			else if(!folder.isUpToDate)
			{
				ExistingFile existingFileTmp;
				// Keys are normalized by turning backslashes into slashes and then calling
				// Path.GetFullPath, and compared ignoring case, so "C:\P\a.c" and "c:/p/a.c"
				// match.
				Dictionary<string, ExistingFile> existingFiles = new Dictionary<string, ExistingFile>(StringComparer.InvariantCultureIgnoreCase);
				if (existingFilter != null)
					foreach (VCFile file in ((IVCCollection)existingFilter.Files).OfType<VCFile>())
					{
						string fullPath = Path.GetFullPath(file.FullPath.Replace('\\', '/'));
						existingFiles[fullPath] = new ExistingFile(file);
					}
				foreach (var file in folder.files.Values)
				{
					progress.Progress++;
					progress.CurrentFileName = Path.GetFileName(file.relativeName);
					if (!_DryRun)
					{
						// A file already in the filter is marked matched and not added again.
						if (existingFiles.TryGetValue(Path.GetFullPath(file.fullPath.Replace('\\', '/')), out existingFileTmp))
						{
							existingFileTmp.matched = true;
							continue;
						}

						try
						{
							VCFile vcFile = null;
							// The relative name is tried first; if the object model rejects it,
							// the full path is used. A failure on both is reported and the loop
							// moves on to the next file.
							try
							{
								if (existingFilter != null)
									vcFile = (VCFile)existingFilter.AddFile(file.relativeName);
								else
									vcFile = (VCFile)_Project.AddFile(file.relativeName);
							}
							catch
							{
								if (existingFilter != null)
									vcFile = (VCFile)existingFilter.AddFile(file.fullPath);
								else
									vcFile = (VCFile)_Project.AddFile(file.fullPath);
							}
							ModifyImportedVcProjectFile(vcFile, file);
						}
						catch (Exception ex)
						{
							Diagnostics2.Default.ReportError(ex, "Failed to add " + file.relativeName);
						}
					}
				}

				// In a dry run nothing is matched, so every existing file is counted here.
				if (folder.replacedContents)
				{
					foreach (var file in existingFiles.Values)
					{
						if (!file.matched)
						{
							progress.Progress++;
							if (!_DryRun)
								file.fileObject.Remove();
						}
					}
				}
			}

			// Subfolder names are compared to filter names with ==, which is ordinal and
			// case-sensitive, unlike the dictionaries.
			foreach (var pair in folder.subfolders)
			{
				var subfolder = pair.Value;
				VCFilter existingSubfolder;
				if (subfolder.isRemoved)
				{
					progress.Progress++;
					if (!_DryRun)
					{
						IVCCollection coll;
						if (existingFilter != null)
							coll = (IVCCollection)existingFilter.Filters;
						else
							coll = (IVCCollection)_Project.Filters;
						existingSubfolder = coll.OfType<VCFilter>().FirstOrDefault(f => f.Name == pair.Key);
						if (existingSubfolder != null)
							existingSubfolder.Remove();
					}
					continue;
				}

				// At the root the lookup is among the project's top-level filters.
				if (existingFilter != null)
					existingSubfolder = ((IVCCollection)existingFilter.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == pair.Key);
				else
					existingSubfolder = ((IVCCollection)_Project.Filters).OfType<VCFilter>().FirstOrDefault(f => f.Name == pair.Key);

				// In a dry run a missing filter stays null, and the recursion then treats the
				// subfolder as having no filter.
				if (existingSubfolder == null && !_DryRun)
				{
					if (existingFilter != null)
					{
						existingSubfolder = (VCFilter)existingFilter.AddFilter(pair.Key);
						if (subfolder.customName != null)
							existingSubfolder.Filter = subfolder.customName;
					}
					else
					{
						existingSubfolder = (VCFilter)_Project.AddFilter(pair.Key);
						if (subfolder.customName != null)
							existingSubfolder.Filter = subfolder.customName;
					}
				}
				ProcessFolder(subfolder, existingSubfolder);
			}
		}

		/// <summary>
		/// The item type changes only when one was requested and it differs. Exclusion is applied
		/// to every file configuration.
		/// </summary>
		private void ModifyImportedVcProjectFile(VCFile vcFile, ProjectFolder.FileEntry file)
		{
			if (!string.IsNullOrEmpty(file.itemType) && file.itemType != vcFile.ItemType)
				vcFile.ItemType = file.itemType;
			if (file.excludedFromBuild)
			{
				try
				{
					IVCCollection configurations = (IVCCollection)vcFile.FileConfigurations;
					// The collection is indexed from 1, so the loop runs from 1 to Count
					// inclusive.
					for (int i = 1; i <= configurations.Count; i++)
					{
						VCFileConfiguration config = (VCFileConfiguration)configurations.Item(i);
						config.ExcludedFromBuild = true;
					}
				}
				catch (Exception ex)
				{
					Diagnostics2.Default.ReportError(ex, "Failed to exclude " + file.relativeName + " from build");
				}
			}
		}

		/// <summary>
		/// Sources and headers go to their located filters; the root tree uses null, which means
		/// the project's top level.
		/// </summary>
		public void SyncProject(ProjectEditContext context)
		{
			ProcessFolder((ProjectFolder)context.CategorizedFolders.Sources, this._SourceFilter);
			ProcessFolder((ProjectFolder)context.CategorizedFolders.Headers, this._HeaderFilter);
			ProcessFolder((ProjectFolder)context.RootFolder, null);
		}

		/// <summary>
		/// matched marks a live file that the desired list still contains, so that a replaced
		/// folder keeps it.
		/// </summary>
		private class ExistingFile
		{
			public bool matched;
			public readonly VCFile fileObject;
			public ExistingFile(VCFile file)
			{
				this.fileObject = file;
			}
		}
	}

	/// <summary>
	/// Rewrites the .vcxproj XML and, when it exists, the .filters XML. The constructor indexes the
	/// existing items and filters; ApplyChanges marks, adds and removes entries and then saves.
	/// Items are keyed by their Include value, ignoring case.
	/// </summary>
	private class MsbuildProjectWriter
	{
		string _ProjectPath;
		readonly XmlDocument _Project, _ProjectFilter;
		XmlNamespaceManager _NsMan1;
		XmlNamespaceManager _NsMan2;
		Dictionary<string, ProjectItem2> _AddedFiles;
		/// <summary>
		/// ItemGroup in the .filters document where new Filter elements are appended.
		/// </summary>
		readonly XmlElement _FileGroupForSourcesAndHeaders;
		/// <summary>
		/// Project ItemGroup that receives new items. It is the parent of the first ClCompile or
		/// ClInclude element, or a new ItemGroup when there is none.
		/// </summary>
		readonly XmlElement _FileGroupForFileAssignments;
		/// <summary>
		/// ItemGroup in the .filters document that receives file-to-filter assignments.
		/// </summary>
		readonly XmlElement _FileGroupForFilters;
		Dictionary<string, FilterEntry> _AddedFilters;
		Dictionary<string, FilterEntry> _FiltersByTheirNamespace;
		readonly FilterEntry _PresumedCppFilter;
		readonly FilterEntry _PresumedHeaderFilter;
		List<ProjectItem2> _XmlPackageFiles;
		List<FilterEntry> _XmlPackageFilters;
		const string NamespaceUri = "http://schemas.microsoft.com/developer/msbuild/2003";
		const string VisualGDBPackageDefinitionsFilter = "VisualGDBPackageDefinitions";
		const string VisualGDBFindComponentsGroup = "VisualGDBFindComponents";

		public MsbuildProjectWriter(string pathToVcxproj)
		{
			this._AddedFiles = new Dictionary<string, ProjectItem2>(StringComparer.InvariantCultureIgnoreCase);
			this._AddedFilters = new Dictionary<string, FilterEntry>(StringComparer.InvariantCultureIgnoreCase);
			this._FiltersByTheirNamespace = new Dictionary<string, FilterEntry>(StringComparer.InvariantCultureIgnoreCase);
			this._XmlPackageFiles = new List<ProjectItem2>();
			this._XmlPackageFilters = new List<FilterEntry>();

			_ProjectPath = pathToVcxproj;
			// With XmlResolver set to null, loading does not resolve external DTDs or entities.
			_Project = new XmlDocument { XmlResolver = null };
			_Project.Load(pathToVcxproj);
			_NsMan1 = new XmlNamespaceManager(_Project.NameTable);
			_NsMan1.AddNamespace("x", "http://schemas.microsoft.com/developer/msbuild/2003");
			string vcxprojFilters = pathToVcxproj + ".filters";
			if (File.Exists(vcxprojFilters))
			{
				_ProjectFilter = new XmlDocument { XmlResolver = null };
				_ProjectFilter.Load(vcxprojFilters);
				_NsMan2 = new XmlNamespaceManager(_Project.NameTable);
				_NsMan2.AddNamespace("x", "http://schemas.microsoft.com/developer/msbuild/2003");
			}

			// Every child of every ItemGroup with a non-empty Include is indexed, whatever its
			// element name.
			foreach (XmlElement file in this._Project.DocumentElement.SelectNodes("x:ItemGroup/*", _NsMan1))
			{
				string relativePath = file.GetAttribute("Include");
				if (!string.IsNullOrEmpty(relativePath))
				{
					var item = new ProjectItem2(file);
					_AddedFiles[relativePath] = item;
					_XmlPackageFiles.Add(item);
				}

				if (_FileGroupForFileAssignments == null)
				{
					if (file.Name == "ClCompile" || file.Name == "ClInclude")
						_FileGroupForFileAssignments = file.ParentNode as XmlElement;
				}
			}
			if (_FileGroupForFileAssignments == null)
				_FileGroupForFileAssignments = this._Project.DocumentElement.AppendChild(_Project.CreateElement("ItemGroup", NamespaceUri)) as XmlElement;

			if (this._ProjectFilter != null)
			{
				foreach (XmlElement filter in this._ProjectFilter.DocumentElement.SelectNodes("x:ItemGroup/x:Filter", _NsMan2))
				{
					string fullPath = filter.GetAttribute("Include");
					if (!string.IsNullOrEmpty(fullPath))
					{
						// The Extensions text is split on ';' into tags, for example "cpp;c;cc".
						// The list is null when that element is absent.
						var rFilter = new FilterEntry(fullPath, filter, filter.SelectSingleNode("x:Extensions", _NsMan2)?.InnerXml?.Split(';')?.ToList());
						_AddedFilters[fullPath] = rFilter;
						_XmlPackageFilters.Add(rFilter);

						if (_FileGroupForSourcesAndHeaders == null)
							_FileGroupForSourcesAndHeaders = filter.ParentNode as XmlElement;
					}
				}
				if (_FileGroupForSourcesAndHeaders == null)
					_FileGroupForSourcesAndHeaders = this._ProjectFilter.DocumentElement.AppendChild(_ProjectFilter.CreateElement("ItemGroup", NamespaceUri)) as XmlElement;

				foreach (var filter in _AddedFilters.Values.ToArray())
				{
					int idx = filter.name.LastIndexOf('\\');
					if (idx != -1)
					{
						string parent = filter.name.Substring(0, idx);
						FilterEntry parentInfo;
						if (!_AddedFilters.TryGetValue(parent, out parentInfo))
						{
							var newFilter = _FileGroupForSourcesAndHeaders.AppendChild(_ProjectFilter.CreateElement("Filter", NamespaceUri)) as XmlElement;
							newFilter.SetAttribute("Include", parent);
							newFilter.AppendChild(_ProjectFilter.CreateElement("UniqueIdentifier", NamespaceUri)).InnerText = "{" + Guid.NewGuid().ToString() + "}";
							_AddedFilters[parent] = parentInfo = new FilterEntry(parent, newFilter, null);
						}
						parentInfo.childFilters[filter.name.Substring(idx + 1)] = filter;
					}
					else
						_FiltersByTheirNamespace[filter.name] = filter;
				}

				// Only .filters items that also exist in the project are tracked. Each one is
				// listed under its filter by file name.
				foreach (XmlElement file in _ProjectFilter.DocumentElement.SelectNodes("x:ItemGroup/*", _NsMan2))
				{
					if (file.Name == "Filter")
						continue;
					string relativePath = file.GetAttribute("Include");
					ProjectItem2 pf;
					if (!string.IsNullOrEmpty(relativePath) && this._AddedFiles.TryGetValue(relativePath, out pf))
					{
						pf.filterElement = file;
						var fnameNode = file.SelectSingleNode("x:Filter", _NsMan2) as XmlElement;
						string fname = (fnameNode != null) ? fnameNode.InnerText : null;
						FilterEntry info;
						if (!string.IsNullOrEmpty(fname) && _AddedFilters.TryGetValue(fname, out info))
						{
							info.itemsByName[Path.GetFileName(relativePath)] = pf;
							if (_FileGroupForFilters == null)
								_FileGroupForFilters = file.ParentNode as XmlElement;
						}
					}
				}
				if (_FileGroupForFilters == null)
					_FileGroupForFilters = this._ProjectFilter.DocumentElement.AppendChild(_ProjectFilter.CreateElement("ItemGroup", NamespaceUri)) as XmlElement;

				// Tags must match exactly as list elements, unlike the substring test of the
				// object-model path. Otherwise the name must equal "source files", ignoring case.
				// Both presumed filters stay null without a .filters file.
				_PresumedCppFilter = _AddedFilters.Values.FirstOrDefault(f => f.MatchesTag("cpp")) ?? _AddedFilters.Values.FirstOrDefault(f => f.name.ToLower() == "source files");
				_PresumedHeaderFilter = _AddedFilters.Values.FirstOrDefault(f => f.MatchesTag("hpp")) ?? _AddedFilters.Values.FirstOrDefault(f => f.name.ToLower() == "header files");
			}
		}

		/// <summary>
		/// Walks the three trees, then removes items marked for removal that nothing marked
		/// present, since present wins when both apply. It then removes deleted filters, writes
		/// package properties, and saves the project before the filters file.
		/// </summary>
		public void ApplyChanges(ProjectEditContext context)
		{
			AssignFilesToFilter((ProjectFolder)context.CategorizedFolders.Sources, _PresumedCppFilter);
			AssignFilesToFilter((ProjectFolder)context.CategorizedFolders.Headers, _PresumedHeaderFilter);
			AssignFilesToFilter((ProjectFolder)context.RootFolder, null);
			foreach(var file in _XmlPackageFiles)
			{
				// An item's entry in the .filters document goes away together with the item.
				if(file.markedForRemoval && !file.isPresent)
				{
					file.element.ParentNode.RemoveChild(file.element);
					file.filterElement?.ParentNode?.RemoveChild(file.filterElement);
				}
			}

			foreach(var filter in _XmlPackageFilters)
			{
				if(filter.isDeleted)
					filter.element?.ParentNode?.RemoveChild(filter.element);
			}

			if(context._NewPackageInformation.HasValue)
			{
				var package = context._NewPackageInformation.Value;
				// The PropertyGroup carrying the package label is placed just before the
				// Microsoft.Cpp.props import. If neither the group nor the import exists, this
				// throws before saving.
				var import = _Project.DocumentElement.SelectNodes("x:Import", _NsMan1).OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("Project") == @"$(VCTargetsPath)\Microsoft.Cpp.props");
				var props = _Project.DocumentElement.SelectNodes("x:PropertyGroup", _NsMan1).OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("Label") == VisualGDBPackageDefinitionsFilter);
				var importProps = _Project.DocumentElement.SelectNodes("x:ImportGroup", _NsMan1).OfType<XmlElement>().FirstOrDefault(n => n.GetAttribute("Label") == VisualGDBFindComponentsGroup);

				if(props == null)
				{
					if (import == null)
						throw new Exception(@"Missing ""<Import Project=""$(VCTargetsPath)\Microsoft.Cpp.props"" />"" node in " + _ProjectPath);
					props = _Project.CreateElement("PropertyGroup", NamespaceUri);
					props.SetAttribute("Label", VisualGDBPackageDefinitionsFilter);
					_Project.DocumentElement.InsertBefore(props, import);
				}

				if (importProps == null)
				{
					importProps = _Project.CreateElement("ImportGroup", NamespaceUri);
					importProps.SetAttribute("Label", VisualGDBFindComponentsGroup);
					_Project.DocumentElement.InsertAfter(importProps, props);
				}

				// Both groups are emptied and refilled, so earlier values disappear. Empty package
				// fields are skipped by AppendTag.
				while (importProps.HasChildNodes)
					importProps.RemoveChild(importProps.FirstChild);

				XmlElement imp = _Project.CreateElement("Import", NamespaceUri);
				imp.SetAttribute("Project", @"$(LOCALAPPDATA)\VisualGDB\FindComponents.props");
				importProps.AppendChild(imp);

				while (props.HasChildNodes)
					props.RemoveChild(props.FirstChild);

				AppendTag(props, "ToolchainID", package.ToolchainID);
				AppendTag(props, "ToolchainVersion", package.ToolchainVersion);
				AppendTag(props, "BSP_ID", package.BSP_ID);
				AppendTag(props, "BSP_VERSION", package.BSP_VERSION);
				AppendTag(props, "InPlaceBSPSubdir", package.InPlaceBSPSubdir);
				AppendTag(props, "RelativeBSPPath", package.RelativeBSPPath);
			}

			SafeSave(_Project.Save, _ProjectPath);

			if (_ProjectFilter != null)
				SafeSave(_ProjectFilter.Save, _ProjectPath + ".filters");
		}

		/// <summary>
		/// Null or empty values produce no element at all.
		/// </summary>
		private void AppendTag(XmlElement gr, string tag, string value)
		{
			if (value.IsNullOrEmpty())
				return;
			var newTag = gr.OwnerDocument.CreateElement(tag, NamespaceUri);
			newTag.InnerText = value??"";
			gr.AppendChild(newTag);
		}

		/// <summary>
		/// Mirrors one ProjectFolder onto one filter entry and recurses into subfolders. A null
		/// filter means the item gets no .filters assignment.
		/// </summary>
		private void AssignFilesToFilter(ProjectFolder folder, FilterEntry filter)
		{
			if (folder == null)
				return;

			Dictionary<string, bool> shouldBeIncludedInBuild = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			// Source extensions map to true and header extensions to false, and the header pass
			// runs second, so it wins for an extension that is in both lists. With "c;cpp" and
			// "h;hpp", "a.cpp" becomes ClCompile and "a.h" becomes ClInclude. An unlisted "x.S"
			// becomes ClCompile, "lib.a" becomes Library, and anything else becomes None.
			string[] extensions = (ServiceLocator.Instance.GetSettings().Common.Files.SourceExtensionsToImport ?? "").Split(';');
			foreach (string ext in extensions)
				shouldBeIncludedInBuild[ext] = true;
			extensions = (ServiceLocator.Instance.GetSettings().Common.Files.HeaderExtensionsToImport ?? "").Split(';');
			foreach (string ext in extensions)
				shouldBeIncludedInBuild[ext] = false;

			if(folder.isRemoved)
			{
				filter?.MarkDeleted();
				return;
			}

			foreach (var pair in folder.files)
			{
				ProjectItem2 existingProjectFile;

				// An existing item keeps its element, its type and its current filter assignment,
				// and is only marked. An item already marked for removal falls through, so adding
				// it again revives it with a new filter entry.
				if (this._AddedFiles.TryGetValue(pair.Value.IncludePath, out existingProjectFile) && !existingProjectFile.markedForRemoval)
				{
					if (pair.Value.isRemoved)
						existingProjectFile.markedForRemoval = true;
					else
						existingProjectFile.isPresent = true;
					continue;
				}

				// Removing a file that the project does not contain does nothing.
				if (pair.Value.isRemoved)
					continue;

				string itemType = pair.Value.itemType;
				if (itemType == null)
				{
					bool preferClCompile;
					if (shouldBeIncludedInBuild.TryGetValue(Path.GetExtension(pair.Key).TrimStart('.'), out preferClCompile))
						itemType = preferClCompile ? "ClCompile" : "ClInclude";
					else if (pair.Key.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
						itemType = "ClCompile";
					else if (pair.Key.EndsWith(".A", StringComparison.InvariantCultureIgnoreCase) || pair.Key.EndsWith(".LIB", StringComparison.InvariantCultureIgnoreCase) || pair.Key.EndsWith(".O", StringComparison.InvariantCultureIgnoreCase))
						itemType = "Library";
					else
						itemType = "None";
				}

				// New items are appended to the ItemGroup chosen in the constructor.
				if (existingProjectFile == null)
				{
					var file = _FileGroupForFileAssignments.AppendChild(_Project.CreateElement(itemType, NamespaceUri)) as XmlElement;
					existingProjectFile = new ProjectItem2(file);
				}
				existingProjectFile.isPresent = true;
				existingProjectFile.element.SetAttribute("Include", pair.Value.IncludePath);
				_XmlPackageFiles.Add(existingProjectFile);
				_AddedFiles[pair.Value.IncludePath] = existingProjectFile;

				// Each setting becomes a child element named after the setting. A configuration
				// name is turned into a Condition on the configuration/platform pair; "Debug", for
				// example, targets "Debug" with the platform fixed in the string.
				if(pair.Value.configuration?.Settings!=null)
				{
					foreach(var setting in pair.Value.configuration.Settings)
					{
						string condition = null;
						if (setting.ConfigurationName!=null)
							condition = "'$(Configuration)|$(Platform)'=='" + setting.ConfigurationName + "|VisualGDB'";

						// Searches for a child with the same name and Condition before creating a
						// new one.
						var node = existingProjectFile.element.SelectNodes(setting.SettingName).OfType<XmlElement>().FirstOrDefault(e => (e.GetAttribute("Condition") ?? "") == (condition ?? ""));
						if(node==null)
						{
							node = existingProjectFile.element.OwnerDocument.CreateElement(setting.SettingName, NamespaceUri);
							existingProjectFile.element.AppendChild(node);
						}

						node.InnerText = setting.SettingValue;
						if (condition != null)
							node.SetAttribute("Condition", condition);
					}
				}

				// Needs both a filter and a .filters document; files in the root tree get no
				// assignment.
				if (filter != null && this._ProjectFilter!=null)
				{
					existingProjectFile.filterElement = _FileGroupForFilters.AppendChild(this._ProjectFilter.CreateElement(itemType, NamespaceUri)) as XmlElement;
					existingProjectFile.filterElement.SetAttribute("Include", pair.Value.IncludePath);
					existingProjectFile.filterElement.AppendChild(this._ProjectFilter.CreateElement("Filter", NamespaceUri)).InnerText = filter.name;
				}
			}
			// Items that the filter already held but the new list lacks are marked for removal.
			if (folder.replacedContents && filter != null)
			{
				foreach (var file in filter.itemsByName.Values)
				{
					if (!file.isPresent)
						file.markedForRemoval = true;
				}
			}

			foreach (var pair in folder.subfolders)
			{
				var subfolder = pair.Value;
				// At the root, subfolders are looked up among all filters by full name; deeper
				// down, by the last segment under the parent.
				Dictionary<string, FilterEntry> subfilters = (filter == null) ? _AddedFilters : filter.childFilters;
				FilterEntry existingFilter;
				if (subfilters.TryGetValue(pair.Key, out existingFilter))
				{
					if (existingFilter.isDeleted)
						existingFilter = null;
				}
				if(subfolder.isRemoved)
				{
					existingFilter?.MarkDeleted();
					continue;
				}

				// Without a .filters document no filter is created, and the subfolder's files are
				// added to the project without assignments. A new filter's full name joins parent
				// and key, so "Source Files" and "drivers" give "Source Files\drivers".
				if(this._ProjectFilter!=null && existingFilter==null)
				{
					string fullName;
					if (filter == null)
						fullName = pair.Key;
					else
						fullName = filter.name + "\\" + pair.Key;

					existingFilter = new FilterEntry(fullName, _FileGroupForSourcesAndHeaders.AppendChild(this._ProjectFilter.CreateElement("Filter", NamespaceUri)) as XmlElement, null);
					existingFilter.element.SetAttribute("Include", fullName);
					existingFilter.element.AppendChild(this._ProjectFilter.CreateElement("UniqueIdentifier", NamespaceUri)).InnerXml = string.Format("{{{0}}}", Guid.NewGuid());
					this._XmlPackageFilters.Add(existingFilter);
					this._AddedFilters[fullName] = existingFilter;
					if (filter != null)
						filter.childFilters[pair.Key] = existingFilter;
				}
				AssignFilesToFilter(subfolder, existingFilter);
			}
		}

		/// <summary>
		/// One Filter element of the .filters document. MarkDeleted spreads to every child filter
		/// and marks every contained item for removal.
		/// </summary>
		class FilterEntry
		{
			public readonly XmlElement element;
			public readonly string name;
			public readonly List<string> filterTags;
			public bool isDeleted;

			/// <summary>
			/// Matches whole list elements, case-sensitively; a null list matches nothing.
			/// </summary>
			public bool MatchesTag(string tag) => !((filterTags?.IndexOf(tag) ?? -1) == -1);
			public Dictionary<string, FilterEntry> childFilters = new Dictionary<string, FilterEntry>(StringComparer.InvariantCultureIgnoreCase);
			public Dictionary<string, ProjectItem2> itemsByName = new Dictionary<string, ProjectItem2>(StringComparer.InvariantCultureIgnoreCase);

			public FilterEntry(string fullName, XmlElement vcxprojFilterNode, List<string> extensions)
			{
				this.element = vcxprojFilterNode;
				this.name = fullName;
				this.filterTags = extensions;
			}
			public void MarkDeleted()
			{
				isDeleted = true;
				foreach (var filter in this.childFilters.Values)
					filter.MarkDeleted();
				foreach (var file in this.itemsByName.Values)
					file.markedForRemoval = true;
			}
		}

		/// <summary>
		/// element lives in the project and filterElement in the .filters document.
		/// markedForRemoval together with isPresent decides at the end whether the item is removed.
		/// </summary>
		class ProjectItem2
		{
			public XmlElement filterElement;
			public bool markedForRemoval;
			public bool isPresent;
			public readonly XmlElement element;

			public ProjectItem2(XmlElement xmlNode)
			{
				this.element = xmlNode;
			}
		}
	}

	/// <summary>
	/// Rewrites a .vcproj, where Filter elements nest under Files and File elements carry
	/// RelativePath. It mirrors that nesting in a LegacyFilter tree and writes one file, with no
	/// separate filters document.
	/// </summary>
	private class LegacyProjectWriter
	{
		string _ProjectPath;
		readonly XmlDocument _Project;
		readonly XmlElement _FilesNode;
		readonly LegacyFilter _PresumedCppFilter;
		readonly LegacyFilter _PresumedHeaderFilter;
		LegacyFilter _RootFilter;
		List<LegacyFilter> _XmlPackageFilters = new List<LegacyFilter>();
		List<LegacyFile> _XmlPackageFiles = new List<LegacyFile>();

		public LegacyProjectWriter(string pathToVcproj)
		{
			_ProjectPath = pathToVcproj;
			_Project = new XmlDocument { XmlResolver = null };
			_Project.Load(pathToVcproj);

			// Looked up without a namespace. The constructor throws when the node is missing.
			_FilesNode = _Project.DocumentElement.SelectSingleNode("Files") as XmlElement;
			if (_FilesNode == null)
				throw new Exception("Failed to locate the file list node in " + pathToVcproj);

			// The root filter has a null name. The source and header filters are chosen only among
			// its direct children, and ApplyChanges falls back to the root when none is found.
			_RootFilter = RebuildFilter(_FilesNode, null);

			var allFilters = _RootFilter.childFilters.Values;
			var preferred = allFilters.FirstOrDefault(f => f.MatchesExtension("cpp"));
			if (preferred == null)
				preferred = allFilters.FirstOrDefault(f => f.name.ToLower() == "source files");
			_PresumedCppFilter = preferred;

			preferred = allFilters.FirstOrDefault(f => f.MatchesExtension("hpp"));
			if (preferred == null)
				preferred = allFilters.FirstOrDefault(f => f.name.ToLower() == "header files");
			_PresumedHeaderFilter = preferred;
		}

		/// <summary>
		/// Recursive. Every file and subfilter is also added to the flat lists that ApplyChanges
		/// checks for removal.
		/// </summary>
		private LegacyFilter RebuildFilter(XmlElement source, string name)
		{
			// A missing Filter attribute reads as an empty string, giving a one-element list that
			// matches no extension.
			var filter = new LegacyFilter(source, name, source.GetAttribute("Filter")?.Split(';')?.ToList());

			foreach (XmlElement file in source.SelectNodes("File"))
			{
				string relativePath = file.GetAttribute("RelativePath");
				if (!string.IsNullOrEmpty(relativePath))
				{
					var cleanedUpPath = relativePath;
					// The ".\" prefix is stripped, so entries are keyed by the plain relative
					// name.
					if(cleanedUpPath.StartsWith(".\\"))//double-quoting is intentional
						cleanedUpPath=cleanedUpPath.Substring(2);

					var rFile = new LegacyFile(file);
					_XmlPackageFiles.Add(rFile);
					filter.files[cleanedUpPath] = rFile;
				}
			}
			foreach (XmlElement subFilter in source.SelectNodes("Filter"))
			{
				string fullName = subFilter.GetAttribute("Name");
				if (!string.IsNullOrEmpty(fullName))
				{
					var subresult = RebuildFilter(subFilter, fullName);
					_XmlPackageFilters.Add(subresult);
					filter.childFilters[fullName] = subresult;
				}
			}
			return filter;
		}

		/// <summary>
		/// Same order as the MSBuild writer: trees first, then removals, then a single save.
		/// </summary>
		public void ApplyChanges(ProjectEditContext context)
		{
			AssignFilesToFilter((ProjectFolder)context.CategorizedFolders.Sources, _PresumedCppFilter ?? _RootFilter);
			AssignFilesToFilter((ProjectFolder)context.CategorizedFolders.Headers, _PresumedHeaderFilter ?? _RootFilter);
			AssignFilesToFilter((ProjectFolder)context.RootFolder, _RootFilter);
			foreach (var file in _XmlPackageFiles)
			{
				if (file.isRemoved && !file.isPresent)
					file.element.ParentNode.RemoveChild(file.element);
			}

			foreach (var filter in _XmlPackageFilters)
			{
				if (filter.isDeleted)
					filter.element?.ParentNode?.RemoveChild(filter.element);
			}

			SafeSave(_Project.Save, _ProjectPath);
		}

		/// <summary>
		/// Existing files are matched by relativeName against keys that have no ".\" prefix. For
		/// example, "src\a.c" finds ".\src\a.c", and new files are written with the prefix.
		/// </summary>
		private void AssignFilesToFilter(ProjectFolder folder, LegacyFilter filter)
		{
			if (folder == null)
				return;

			if (folder.isRemoved)
			{
				filter.MarkDeleted();
				return;
			}

			foreach (var pair in folder.files)
			{
				LegacyFile existingProjectFile;

				// A file only counts as existing when it is in this filter; a file with the same
				// path in another filter gets a new element here.
				if (filter.files.TryGetValue(pair.Value.relativeName, out existingProjectFile) && !existingProjectFile.isRemoved)
				{
					if (pair.Value.isRemoved)
						existingProjectFile.isRemoved = true;
					else
						existingProjectFile.isPresent = true;
					continue;
				}

				if (pair.Value.isRemoved)
					continue;

				if (existingProjectFile == null)
					existingProjectFile = new LegacyFile(filter.element.AppendChild(_Project.CreateElement("File")) as XmlElement);
				existingProjectFile.isPresent = true;
				existingProjectFile.element.SetAttribute("RelativePath", pair.Value.DotRelativePath);
				_XmlPackageFiles.Add(existingProjectFile);
				filter.files[pair.Value.relativeName] = existingProjectFile;
			}
			// Existing files of the filter that were not kept are flagged for removal.
			if (folder.replacedContents)
			{
				foreach (var file in filter.files.Values)
				{
					if (!file.isPresent)
						file.isRemoved = true;
				}
			}
			foreach (var pair in folder.subfolders)
			{
				var subfolder = pair.Value;
				LegacyFilter existingFilter;
				if (filter.childFilters.TryGetValue(pair.Key, out existingFilter))
				{
					if (existingFilter.isDeleted)
						existingFilter = null;
				}
				if (subfolder.isRemoved)
				{
					if (existingFilter != null)
						existingFilter.MarkDeleted();
					continue;
				}

				// New filters get only a Name attribute, with no extension list.
				if (existingFilter == null)
				{
					existingFilter = new LegacyFilter(filter.element.AppendChild(_Project.CreateElement("Filter")) as XmlElement, pair.Key, null);
					existingFilter.element.SetAttribute("Name", pair.Key);
					this._XmlPackageFilters.Add(existingFilter);
					filter.childFilters[pair.Key] = existingFilter;
				}
				AssignFilesToFilter(subfolder, existingFilter);
			}
		}

		/// <summary>
		/// Plays the same role as FilterEntry: marking a filter deleted also deletes its children
		/// and flags its files for removal.
		/// </summary>
		class LegacyFilter
		{
			public XmlElement element;
			public bool isDeleted;
			public readonly List<string> extensions;
			public readonly string name;
			public bool MatchesExtension(string szExt) => !((extensions?.IndexOf(szExt) ?? -1) == -1);

			public Dictionary<string, LegacyFilter> childFilters = new Dictionary<string, LegacyFilter>(StringComparer.InvariantCultureIgnoreCase);
			public Dictionary<string, LegacyFile> files = new Dictionary<string, LegacyFile>(StringComparer.InvariantCultureIgnoreCase);

			public LegacyFilter(XmlElement representation, string fullName, List<string> extensions)
			{
				this.name = fullName;
				this.element = representation;
				this.extensions = extensions;
			}
			public void MarkDeleted()
			{
				isDeleted = true;
				foreach (var filter in this.childFilters.Values)
					filter.MarkDeleted();
				foreach (var file in this.files.Values)
					file.isRemoved = true;
			}
		}

		/// <summary>
		/// A file stays in the project when isPresent is set, even if isRemoved is also set.
		/// </summary>
		class LegacyFile
		{
			public bool isRemoved;
			public XmlElement element;
			internal bool isPresent;

			public LegacyFile(XmlElement xmlNode)
			{
				this.element = xmlNode;
			}
		}
	}
}
