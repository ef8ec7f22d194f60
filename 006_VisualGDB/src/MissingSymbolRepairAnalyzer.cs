/*
 * Finds libraries that could define the symbols a build reported as undefined, and offers fixes
 * that add those libraries to the project's linker settings. RegisterUndefinedSymbols must be
 * called for each error set first: it works out the directories the linker already searches and
 * records them in a per-host index that projects on the same host share. CreateAnalysisActions
 * then marks nested directories as aliases of their ancestors, lists the rest, and fills each
 * symbol's AvailableFixes from the host's existing symbol cache file. If any symbol is still
 * unresolved, it returns search actions. These scan libraries, using objdump on a remote host or
 * reading object files locally, merge the symbols into a cache file and run the matching again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF;
using VisualGDBExtensibility;

internal class MissingSymbolRepairAnalyzer
{
	/// <summary>
	/// Shared caches: toolchain contexts keyed by host and toolchain location, and directory
	/// listings keyed by host name and path. LibrarySearchAction also reads it through m_Parent.
	/// </summary>
	AdvancedBuildRepairController.Cache m_Cache;
	readonly ManualResetEvent m_EndEvent;
	/// <summary>
	/// Holds one request per registered error set that yielded at least one search directory.
	/// </summary>
	readonly List<SymbolSearchRequest> m_Requirements = new List<SymbolSearchRequest>();
	/// <summary>
	/// Keyed by host name alone (empty when there is no host), so SearchDirectory objects for the
	/// same path are shared by every request on that host.
	/// </summary>
	Dictionary<string, HostLibraryIndex> m_LibrariesByHostAndToolchain = new Dictionary<string, HostLibraryIndex>();

	public MissingSymbolRepairAnalyzer(AdvancedBuildRepairController.Cache cache, ManualResetEvent endEvent)
	{
		m_Cache = cache ?? throw new ArgumentNullException(nameof(cache));
		m_EndEvent = endEvent;
	}

	public event Action<BasicStatusMessage> StatusChanged;

	/// <summary>
	/// Returns without recording anything when there are no undefined symbols, no toolchain, or the
	/// subsystem does not implement IDebugStateReader.
	/// </summary>
	public void RegisterUndefinedSymbols(FixableBuildErrors errors)
	{
		if (errors.UndefinedSymbols.IsNullOrEmpty())
			return;

		var toolchain = errors.Context?.Toolchain2;
		if (toolchain == null)
			return;

		var reader = errors.Context.Subsystem as IDebugStateReader;
		if (reader == null)
			return;

		var inputs = reader.ReadValue(errors.Project, errors.SpecificTargetName);
		// An empty string is turned into null so that the single null check below covers both
		// cases.
		if (inputs.StableSourceLocation == "")
			inputs.StableSourceLocation = null;

		// Falls back to the toolchain's sysroot as the root that '='-prefixed directories are
		// resolved against.
		if (inputs.StableSourceLocation == null)
		{
			var sysroot = toolchain.BSPToolchain?.Toolchain?.RelativeSysrootPath;
			if (sysroot != null)
				inputs.StableSourceLocation = PathHelper.CombineUnixPaths(toolchain.Location, sysroot);
		}

		var host = errors.Context.DefaultRemoteHost;
		string hostName = host?.HostName ?? "";
		var key = new AdvancedBuildRepairController.Cache.HostDirectoryKey { Host = hostName, Location = toolchain.Location };
		// The compiler is probed only once per host and toolchain location pair; later
		// registrations reuse the cached context.
		var toolchainContext = m_Cache.ToolchainCache.GetOrInsert(key, k => QueryToolchainContext(host, toolchain, errors.Context.CommandTransformer));
		var helpers = new BuildHelpers();

		// Toolchain directories come first, then the project's own, with nulls removed. The same
		// array becomes the request's ExcludedDirectories: directories already on the link path,
		// which a fix never needs to add.
		string[] libraryDirs = toolchainContext.LibraryDirectories.EnsureNotNull().Concat(inputs.LibraryDirectories.EnsureNotNull()).WhereNotNullArray();
		// The index is created on first use for a host, and its symbol cache file lives in a
		// per-host directory obtained from BuildHelpers.
		var index = m_LibrariesByHostAndToolchain.GetOrInsert(hostName, h => new HostLibraryIndex(host, helpers.GetEntryPath(HostFormatter.GetIdentity(host), true)));
		var request = new SymbolSearchRequest(errors, index, inputs, libraryDirs);

		foreach (var dir in libraryDirs)
		{
			if (dir == null)
				continue;

			string path = dir;
			// A leading '=' means relative to the sysroot. For example, "=/usr/lib" with root
			// "/sysroot" becomes "/sysroot/usr/lib". Such entries are skipped when no root is
			// known.
			if (path.StartsWith("="))
			{
				if (string.IsNullOrEmpty(inputs.StableSourceLocation))
					continue;
				path = inputs.StableSourceLocation + path.Substring(1);
			}

			// Paths use forward slashes and have no trailing slash, so one directory always maps
			// to the same key in index.Directories.
			path = PathHelper.GetFullSanitizedUnixPath(path.Replace('\\', '/')).TrimEnd('/');
			request.Directories.Add(index.Directories.GetOrInsert(path, p => new SearchDirectory(p)));
		}

		// A request with no usable directory is dropped, so its symbols get no fixes and do not
		// trigger search actions.
		if (request.Directories.Count > 0)
			m_Requirements.Add(request);
	}

	/// <summary>
	/// One library directory on a host. Alias is set when the directory lies under another indexed
	/// directory, and Listing holds its recursive listing once it has been queried.
	/// </summary>
	class SearchDirectory
	{
		public DirectoryAlias Alias;
		public RemoteFileSet Listing;
		public readonly string Path;

		public SearchDirectory(string path)
		{
			Path = path;
		}

		public override string ToString()
		{
			string result = Path;
			if (Alias != null)
				result = result + " => " + Alias.Target.Path;
			if (Listing != null)
				result += " [queried]";
			return result;
		}

		/// <summary>
		/// Components are the path segments leading from Target down to the aliased directory.
		/// </summary>
		public class DirectoryAlias
		{
			public SearchDirectory Target;
			public string[] Components;

			public DirectoryAlias(SearchDirectory target, string[] components)
			{
				Target = target;
				Components = components;
			}

			public override string ToString() => string.Join("/", Components);
		}
	}

	/// <summary>
	/// Per-host state: every indexed search directory plus the path of the persistent symbol cache
	/// file for that host.
	/// </summary>
	class HostLibraryIndex
	{
		public RemoteHostSettings Host;
		public readonly string DataFilePath;
		public bool IsRemote => RemoteHostSettings.IsValid(Host);
		public Dictionary<string, SearchDirectory> Directories = new Dictionary<string, SearchDirectory>();

		public HostLibraryIndex(RemoteHostSettings host, string directory)
		{
			Host = host;
			DataFilePath = Path.Combine(directory, "KnownLibraries.dat");
		}
	}

	/// <summary>
	/// Ties one error set to its host index, its linker inputs and the directories that were
	/// indexed for it.
	/// </summary>
	class SymbolSearchRequest
	{
		public readonly FixableBuildErrors Errors;
		public HostLibraryIndex Index;
		public readonly LinkerInputs ProjectInfo;
		public readonly HashSet<string> ExcludedDirectories;
		public readonly List<SearchDirectory> Directories = new List<SearchDirectory>();

		public SymbolSearchRequest(FixableBuildErrors errors, HostLibraryIndex index, LinkerInputs projectInfo, string[] excludedDirectories)
		{
			Errors = errors;
			Index = index;
			ProjectInfo = projectInfo;
			// Normalized the same way as the search directories, so the containing directory of a
			// found library can be tested against this set directly.
			ExcludedDirectories = excludedDirectories.Select(x => PathHelper.GetFullSanitizedUnixPath(x).Replace('\\', '/').TrimEnd('/')).ToHashSet(null);
		}

		/// <summary>
		/// Rewrites paths under the sysroot in place into '=' form. For example, with root
		/// "/sysroot", "/sysroot/usr/lib" is tested against the prefix "/sysroot/" and becomes
		/// "=/usr/lib". The root itself does not match because of the appended slash.
		/// </summary>
		public void RebaseDirectories(List<string> paths)
		{
			if (!string.IsNullOrEmpty(ProjectInfo.StableSourceLocation))
			{
				var root = PathHelper.GetFullSanitizedUnixPath(ProjectInfo.StableSourceLocation).Replace('\\', '/') + "/";

				for (int i = 0; i < paths.Count; i++)
					if (paths[i].StartsWith(root))
						paths[i] = "=" + paths[i].Substring(ProjectInfo.StableSourceLocation.Length);
			}
		}
	}

	/// <summary>
	/// One suggestion. It is either a library name, optionally with the directory to add
	/// (RequiredBy), or, through ExplicitName, a full path for files not named lib*.so or lib*.a.
	/// </summary>
	public struct LibraryReference
	{
		public string Name;
		public string RequiredBy;
		public string ExplicitName;

		public override string ToString()
		{
			if (ExplicitName != null)
				return "Add an explicit reference to '" + ExplicitName + "'";

			if (RequiredBy != null)
				return "Add a reference to the '" + Name + "' library from '" + RequiredBy + "'.";

			return "Add a reference to the '" + Name + "' library.";
		}
	}

	class ReferenceFixAction : FixableBuildErrors.FixAction
	{
		readonly SymbolSearchRequest Request;
		public readonly LibraryReference Reference;

		public ReferenceFixAction(SymbolSearchRequest request, LibraryReference reference) : base(reference)
		{
			Request = request;
			Reference = reference;
		}

		public override string ToString() => Reference.ToString();

		public override FixableBuildErrors.FixDetail[] ComputeDetails() => new FixableBuildErrors.FixDetail[0];

		/// <summary>
		/// Gathers every selected action that belongs to the same request and removes them from
		/// originalActions, so they are applied once as a single combined linker change.
		/// </summary>
		internal override void Apply(ProjectContext4 context, IProjectConfiguration configuration, HashSet<FixableBuildErrors.FixAction> originalActions)
		{
			var libraryNames = new List<string>();
			var libraryDirs = new List<string>();
			var explicitLibraries = new List<string>();

			foreach (var a in originalActions.OfType<ReferenceFixAction>().ToArray())
				if (a.Request == Request)
				{
					originalActions.Remove(a);

					var reference = a.Reference;

					if (reference.Name != null)
						libraryNames.Add(reference.Name);

					if (reference.RequiredBy != null)
						libraryDirs.Add(reference.RequiredBy);

					if (reference.ExplicitName != null)
						explicitLibraries.Add(reference.ExplicitName);
				}

			// Directories already on the link path are removed before rebasing, because afterwards
			// they may be in '=' form and would no longer match.
			libraryDirs = libraryDirs.Except(Request.ExcludedDirectories).ToList();
			Request.RebaseDirectories(libraryDirs);
			Request.RebaseDirectories(explicitLibraries);

			// Distinct drops duplicates that arise when several symbols point to the same library
			// or directory.
			var addedLibs = LinkerSettings.Create(explicitLibraries.Distinct().ToArray(),
				libraryDirs.Distinct().Except(Request.ExcludedDirectories).ToArray(),
				libraryNames.Distinct().ToArray());

			// The new linker settings are recorded against the specific target first, and the
			// ProjectContext3 below then applies the pending changes to the given configuration.
			Request.Errors.Context.UpdateRecords(addedLibs, Request.Errors.SpecificTargetName);

			using (var dlg = new ProjectContext3(Request.Errors.Context.ProjectSettings2, Request.Errors.Context, Request.Errors.Context.BuildInfo as IDELevelProjectInfoForPropertyEditing, false, null, DeploymentStage.Build, null))
				dlg.ApplyPendingChanges(configuration, null);
		}
	}

	class RemoteSearchTarget
	{
		public RemoteHostSettings Host;
		public string Directory;
	}

	/// <summary>
	/// Sorting by lowercase path puts a directory just before its subdirectories. For example, in
	/// "/usr/lib", "/usr/lib/arm", "/usr/lib/arm/x", "/usr/local/lib", the two nested paths get
	/// aliases to "/usr/lib", and the inner loop stops at "/usr/local/lib". An already aliased
	/// directory is never used as a target, so nested aliases point to the outer directory.
	/// </summary>
	void ComputeLibraryContainers()
	{
		foreach (var info in m_LibrariesByHostAndToolchain.Values)
		{
			var sorted = info.Directories.Values.OrderBy(x => x.Path.ToLower()).ToArray();
			for (int i = 0; i < sorted.Length; i++)
				if (sorted[i].Alias == null)
					for (int j = i + 1; j < sorted.Length; j++)
					{
						// Stops at the first later path that is not beneath sorted[i].
						if (!PathHelper.IsSubPathOf(sorted[j].Path, sorted[i].Path, true))
							break;

						var commonPath = PathHelper.GetRelativePath(sorted[i].Path, sorted[j].Path, true);
						sorted[j].Alias = new SearchDirectory.DirectoryAlias(sorted[i], commonPath.Split('/'));
					}
		}
	}

	/// <summary>
	/// Only non-aliased directories are listed, because a listing is recursive and already covers
	/// the aliased subdirectories beneath it. A failed query is logged and leaves Listing null;
	/// RunSynchronously lists such a directory again.
	/// </summary>
	void EnumerateFilesInRemoteDirs()
	{
		foreach (var info in m_LibrariesByHostAndToolchain.Values)
		{
			using (var session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(info.Host, AccessFlags8.None, null))
				foreach (var dir in info.Directories.Values)
					if (dir.Alias == null)
					{
						try
						{
							StatusChanged?.Invoke(new BasicStatusMessage("Searching in " + dir.Path + "...", -1));

							var allRemoteDirs = m_Cache.RemoteDirectoryCache.GetOrInsertNew(info.Host?.HostName ?? "");

							// Listings are shared through m_Cache by host name and path, so
							// another analyzer or search action reuses them instead of querying
							// again.
							dir.Listing = allRemoteDirs.QueriedRemoteDirs.GetOrInsert(dir.Path, p => session.QueryDirectory(p, null, OverwriteMode.Default, null));
						}
						catch (Exception ex)
						{
							Logger.ExceptionLogger.LogException(ex, "failed to query the contents of " + dir.Path);
						}
					}
		}
	}

	enum LibraryNameOptions
	{
		None,
		StripVersionSuffix,
		KeepUnknownNames,
	}

	/// <summary>
	/// Examples: "libfoo-1.2.so.3" gives "foo-1.2", or "foo" with StripVersionSuffix; "libm.a"
	/// gives "m"; "crt1.o" gives null, or "crt1.o" with KeepUnknownNames. ".so" is searched before
	/// ".a".
	/// </summary>
	static string GetSimpleLibraryName(string path, LibraryNameOptions options)
	{
		var n = PathHelper.GetFileName(path);
		var idx = n.IndexOf(".so");
		if (idx == -1)
			idx = n.IndexOf(".a");
		if (!n.StartsWith("lib") || idx == -1)
		{
			if ((options & LibraryNameOptions.KeepUnknownNames) != 0)
				return n;
			else
				return null;
		}
		var res = n.Substring(3, idx - 3);
		if ((options & LibraryNameOptions.StripVersionSuffix) != 0)
		{
			idx = res.IndexOf('-');
			if (idx != -1)
				res = res.Substring(0, idx);
		}
		return res;
	}

	/// <summary>
	/// Total counts symbols that had providers in the cache. Found counts those among them that had
	/// no fixes before this pass.
	/// </summary>
	public struct SearchSummary
	{
		public int Total;
		public int Found;
	}

	/// <summary>
	/// Requests are grouped by host index so each cache file is opened once. With a target, only
	/// groups on the target's host are processed, and target.Directory names the cache file used
	/// instead of the host's data file.
	/// </summary>
	SearchSummary GuessReferences(RemoteSearchTarget target = null)
	{
		var stats = new SearchSummary();
		foreach (var grp in m_Requirements.GroupBy(x => x.Index))
		{
			string cachePath = grp.Key.DataFilePath;
			if (target != null)
			{
				if (!RemoteHostSettings.AreEqual(target.Host, grp.Key.Host))
					continue;
				if (target.Directory != null)
					cachePath = target.Directory;
			}

			using (var cache = SymbolCache.TryOpen(cachePath))
			{
				foreach (var request in grp)
				{
					foreach (var undefRec in request.Errors.UndefinedSymbols.EnsureNotNull())
					{
						// A null cache from TryOpen yields no providers, so every symbol in the
						// group has its fixes reset to null.
						var providers = cache?.FindContainers(undefRec.Name);
						if (providers != null)
						{
							// A semicolon-separated list from the settings. It is compared against
							// library names with the version suffix stripped.
							var blackListed = HostHelpers.AppServices.AppSettings.Common.Build.SkippedLibrariesForSymbolSearch?.Split(';').ToHashSet(null) ?? new HashSet<string>();

							stats.Total++;
							if (undefRec.AvailableFixes.IsNullOrEmpty())
								stats.Found++;

							List<ReferenceFixAction> remediations = new List<ReferenceFixAction>();

							// Providers are grouped by simple library name. Skipped libraries are
							// dropped only if some other group remains, so a symbol found only in
							// skipped libraries still gets suggestions.
							IEnumerable<IGrouping<string, SymbolCache.SymbolContainerEntry>> situable = providers.GroupBy(x => GetSimpleLibraryName(x.ResolvedPath, LibraryNameOptions.StripVersionSuffix));
							var nonSkippedGroups = situable.Where(x => !blackListed.Contains(x.Key)).ToArray();
							if (nonSkippedGroups.Length != 0)
								situable = nonSkippedGroups;

							foreach (var sym in situable)
							{
								// A null key means the files are not named lib*.so or lib*.a and
								// cannot be referenced by name, so each one is offered by its full
								// path.
								if (sym.Key == null)
								{
									foreach (var match in sym)
										remediations.Add(new ReferenceFixAction(request, new LibraryReference { ExplicitName = match.ResolvedPath }));
									continue;
								}

								List<LibraryReference> candidates = new List<LibraryReference>();

								foreach (var match in sym)
								{
									var containingDir = PathHelper.GetUnixContainingDirectory(PathHelper.GetFullSanitizedUnixPath(match.ResolvedPath)).Replace('\\', '/');
									LibraryReference candidate = new LibraryReference { Name = GetSimpleLibraryName(match.ResolvedPath, LibraryNameOptions.None) };
									// If the library's directory is already on the link path,
									// RequiredBy stays null and the fix only adds the name.
									if (!request.ExcludedDirectories.Contains(containingDir))
										candidate.RequiredBy = containingDir;
									candidates.Add(candidate);
								}

								// Libraries that need no new directory are preferred when any
								// exist.
								var direct = candidates.Where(x => x.RequiredBy == null).ToList();
								if (direct.Count > 0)
									candidates = direct;

								// One fix per library group, using the shortest name; for example,
								// "foo" is chosen over "foo-1.2".
								remediations.Add(new ReferenceFixAction(request, candidates.OrderBy(x => PathHelper.GetFileName(x.Name).Length).First()));
							}

							undefRec.AvailableFixes = remediations.ToArray();
						}
						else
							undefRec.AvailableFixes = null;
					}
				}
			}
		}
		return stats;
	}

	/// <summary>
	/// Probes the compiler for its C++ specs to learn its built-in library search paths. On any
	/// exception it logs the error and returns a context with no directories, so registration
	/// continues with the project's own directories only.
	/// </summary>
	AdvancedBuildRepairController.Cache.CachedToolchainContext QueryToolchainContext(RemoteHostSettings host, ManagedToolchain toolchain, VariableManager variables)
	{
		try
		{
			using (var session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
			{
				var compiler = new CompilerProbe(session, null, variables, toolchain, new BSPEngine.ToolFlags(), null, null, null, null, true);
				var specs = compiler.ParseSpecs("c++");
				return new AdvancedBuildRepairController.Cache.CachedToolchainContext
				{
					LibraryDirectories = specs?.RawLibraryPaths?.ToArray()
				};
			}
		}
		catch (Exception ex)
		{
			Logger.ErrorLog2.LogException(ex, "failed to test toolchain");
			return new AdvancedBuildRepairController.Cache.CachedToolchainContext();
		}
	}

	public IAdvancedBuildErrorAnalysisAction[] CreateAnalysisActions()
	{
		// Aliases must exist before listing so that nested directories are skipped.
		// GuessReferences then resolves what it can from each host's existing cache file.
		ComputeLibraryContainers();
		EnumerateFilesInRemoteDirs();
		GuessReferences();

		List<IAdvancedBuildErrorAnalysisAction> actions = new List<IAdvancedBuildErrorAnalysisAction>();
		// A host is collected only when one of its requests still has a symbol without fixes.
		HashSet<HostLibraryIndex> uniqueHosts = new HashSet<HostLibraryIndex>();
		foreach (var req in m_Requirements)
		{
			foreach (var undef in req.Errors.UndefinedSymbols.EnsureNotNull())
				if (undef.AvailableFixes.IsNullOrEmpty())
					uniqueHosts.Add(req.Index);
		}

		// For each such host, adds a scan of all its indexed directories into the persistent cache
		// file. Then come one browse-folder action per host and the help link.
		foreach (var host in uniqueHosts)
			actions.Add(new LibrarySearchAction(this, host.DataFilePath, host.Host, host.Directories.Values));

		if (uniqueHosts.Count > 0)
		{
			foreach (var host in uniqueHosts)
				actions.Add(new LibrarySearchAction(this, host.Host));

			actions.Add(new TroubleshootingAction());
		}

		return actions.ToArray();
	}

	/// <summary>
	/// The first 16 bytes decide between a single object file and an archive; for an archive, the
	/// symbols of all valid members are combined. Returns null for a short or unrecognized file or
	/// an invalid object. Only visible, non-empty names with the matching binding are kept, and
	/// "_Z" names are demangled when a demangler exists.
	/// </summary>
	static string[] ReadLibrarySymbols(string path, NameDemangler demangler)
	{
		var stream = new BufferedStream(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		byte[] header = new byte[16];
		if (stream.Read(header, 0, header.Length) != header.Length)
		{
			stream.Dispose();
			return null;
		}

		List<SymbolEntry> symbols = null;
		if (ObjectFile.IsObjectFileHeader(header))
		{
			using (var objectFile = new ObjectFile(stream, ObjectFile.LoadOptions.SymbolsOnly, true, null))
			{
				if (!objectFile.IsValid)
					return null;
				symbols = objectFile.ReadSymbols(ReadOptions.Raw);
			}
		}
		else if (ArchiveReader.IsArchiveHeader(header))
		{
			using (var archive = new ArchiveReader(stream))
			{
				if (archive.IsArchive)
				{
					symbols = new List<SymbolEntry>();
					foreach (var member in archive.Members)
						using (var objectFile = new ObjectFile(member.OpenStream(), ObjectFile.LoadOptions.SymbolsOnly, true, null))
						{
							if (!objectFile.IsValid)
								continue;
							symbols.AddRange(objectFile.ReadSymbols(ReadOptions.Raw).EnsureNotNull());
						}
				}
			}
		}
		else
			stream.Dispose();

		if (symbols == null)
			return null;

		List<string> result = new List<string>();
		foreach (var symbol in symbols)
		{
			if (symbol.Visibility != 0 && symbol.Binding == SeverityLevel.Info && !string.IsNullOrEmpty(symbol.Name))
			{
				string name = symbol.Name;
				if (name.StartsWith("_Z"))
					name = demangler?.Demangle(name) ?? name;
				result.Add(name);
			}
		}
		return result.ToArray();
	}

	/// <summary>
	/// Has two modes. With m_Dirs, it scans fixed directories into the host's persistent cache
	/// file. Without them, it asks for a folder and uses a temporary cache file that is disposed
	/// after the run.
	/// </summary>
	class LibrarySearchAction : NotifyPropertyChangedImpl, IAdvancedBuildErrorAnalysisAction
	{
		BasicStatusMessage m_Status;
		public BasicStatusMessage Status { get { return m_Status; } private set { m_Status = value; OnPropertyChanged(nameof(Status)); } }

		public string Title => m_Title;

		public AdvancedBuildRepairActionIcon Icon => m_Icon;

		RemoteHostSettings m_Host;
		readonly MissingSymbolRepairAnalyzer m_Parent;
		readonly string m_CachePath;
		readonly IEnumerable<SearchDirectory> m_Dirs;
		readonly string m_Title;
		readonly AdvancedBuildRepairActionIcon m_Icon;
		bool m_Canceled;
		readonly ManualResetEvent m_Stop = new ManualResetEvent(false);

		public LibrarySearchAction(MissingSymbolRepairAnalyzer parent, string cachePath, RemoteHostSettings host, IEnumerable<SearchDirectory> dirs)
		{
			m_Host = host;
			m_Parent = parent;
			m_CachePath = cachePath;
			m_Dirs = dirs;

			string hostDesc = "";
			if (RemoteHostSettings.IsValid(host))
				hostDesc = " on " + host.HostName;

			if (m_Dirs != null)
			{
				m_Title = "Search common library directories" + hostDesc + " for definitions of missing symbols";
				m_Icon = AdvancedBuildRepairActionIcon.Find;
			}
			else
			{
				m_Title = "Search a specific directory" + hostDesc + " for definitions of missing symbols";
				m_Icon = AdvancedBuildRepairActionIcon.BrowseFolder;
			}
		}

		public LibrarySearchAction(MissingSymbolRepairAnalyzer parent, RemoteHostSettings host)
			: this(parent, null, host, null)
		{ }

		/// <summary>
		/// The returned value reaches RunSynchronously as UserAction. Closing the folder dialog
		/// without a choice throws OperationCanceledException.
		/// </summary>
		public object AskForDetailsIfNeeded()
		{
			Status = null;
			if (m_Dirs == null)
			{
				var str = HostHelpers.BrowseRemoteOrLocalFolder(m_Host, new FolderBrowseRequest { Title = "Select a folder to search for libraries" });
				if (str == null)
					throw new OperationCanceledException();
				else
					return new[] { new SearchDirectory(str) };
			}

			return null;
		}

		/// <summary>
		/// m_Canceled is checked by the local scanning loop, and m_Stop wakes the wait on the
		/// remote objdump process.
		/// </summary>
		public void Cancel()
		{
			m_Canceled = true;
			m_Stop.Set();
		}

		/// <summary>
		/// Examples: "libc.a" and "libm.so" give true; "libfoo.so.6" gives true because the text
		/// from the first dot, ".so.6", contains ".so."; "libfoo.so6" and "notes.txt" give false.
		/// </summary>
		static bool MayContainSymbols(string s)
		{
			if (s.EndsWith(".a") || s.EndsWith(".so"))
				return true;
			int dot = s.IndexOf('.');
			if (dot == -1)
				return false;
			var ext = s.Substring(dot);
			if (ext.Contains(".so."))
				return true;
			return false;
		}

		public void RunSynchronously(object UserAction)
		{
			HostHelpers.TempFileHandle tempCache = null;
			try
			{
				m_Canceled = false;
				m_Stop.Reset();
				List<SymbolQueryItem> toCheck = new List<SymbolQueryItem>();

				string singleDir = null;

				var dirs = m_Dirs;
				if (dirs == null)
					if (UserAction is IEnumerable<SearchDirectory> dirList)
					{
						dirs = dirList;
						singleDir = dirList.FirstOrDefault()?.Path;
					}

				string cachePath = m_CachePath;
				if (cachePath == null)
				{
					tempCache = HostHelpers.CreateTempFile();
					cachePath = tempCache.FilePath;
				}

				using (var cache = SymbolCache.TryOpen(cachePath))
				{
					// Every library already known to the cache, keyed by path. Newly seen files
					// are added with a fresh entry.
					var already = new Dictionary<string, SymbolCache.SymbolContainerEntry>();
					if (cache != null)
						foreach (var lib in cache.Containers)
							if (lib.Path != null)
								already[lib.Path] = lib;
					Dictionary<string, List<string>> renamings = new Dictionary<string, List<string>>();

					foreach (var dir in dirs.EnsureNotNull())
					{
						// Directories without a listing (a browsed folder or a failed earlier
						// query) are listed now. Aliased ones are skipped because their ancestor's
						// listing covers them.
						if (dir.Listing == null)
						{
							if (dir.Alias != null)
								continue;

							using (var session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(m_Host, AccessFlags8.None, null))
							{
								var allRemoteDirs = m_Parent.m_Cache.RemoteDirectoryCache.GetOrInsertNew(m_Host?.HostName ?? "");

								Status = new BasicStatusMessage("Listing " + dir.Path + "...", -1);
								dir.Listing = allRemoteDirs.QueriedRemoteDirs.GetOrInsert(dir.Path, p => session.QueryDirectory(p, null, OverwriteMode.Default, null));
							}
						}

						foreach (var containedDir in dir.Listing.Root.Descendants)
						{
							var subdir = PathHelper.CombineUnixPaths(dir.Path, containedDir.FullPath);

							foreach (var f in containedDir.Files)
								if (MayContainSymbols(f.Name))
								{
									var p = PathHelper.CombineUnixPaths(subdir, f.Name);
									if (!already.TryGetValue(p, out var qr))
										already[p] = qr = new SymbolCache.SymbolContainerEntry { Path = p };

									// Only files whose size or timestamp differ from the cached
									// entry are scanned again.
									if (qr.Size != f.Size || qr.Timestamp != f.TimeOffset)
										toCheck.Add(new SymbolQueryItem { Entry = f, Library = qr });
								}

							// Symlinks are recorded as a map from resolved target to link paths,
							// so a library can be referred to by a shorter link name.
							foreach (var link in containedDir.Links)
							{
								if (link.Target != null)
								{
									var realLink = PathHelper.GetFullSanitizedUnixPath(PathHelper.CombineUnixPaths(subdir, link.Target));
									renamings.GetOrInsertNew(realLink).Add(PathHelper.CombineUnixPaths(subdir, link.Name));
								}
							}
						}
					}

					// For example, "/usr/lib/libfoo.so.1.2" with a link "/usr/lib/libfoo.so" gets
					// RedirectPath "/usr/lib/libfoo.so", because that file name is shorter.
					foreach (var lib in already.Values)
						if (renamings.TryGetValue(lib.Path, out var names))
						{
							var shortest = names.OrderBy(x => PathHelper.GetFileName(x).Length).FirstOrDefault();
							if (shortest != null && PathHelper.GetFileName(shortest).Length < PathHelper.GetFileName(lib.Path).Length)
								lib.RedirectPath = shortest;
						}
				}

				var summary = new SearchSummary();
				// Scanning and the follow-up matching happen only when some file is new or
				// changed. Otherwise Found stays zero.
				if (toCheck.Count > 0)
				{
					var demangler = NameDemangler.Create();
					using (var symbolFile = HostHelpers.CreateTempFile())
					{
						using (var outputFile = new StreamWriter(symbolFile.FilePath))
						using (var session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(m_Host, AccessFlags8.None, null))
						{
							// Both paths write the same text format to the temp file: a line with
							// the item's index followed by tab-indented symbol names.
							// MergeIntoCache pairs that text with the toCheck entries.
							if (session.IsLocal)
								EnumerateSymbolsInFilesManualy(toCheck, demangler, outputFile);
							else
								EnumerateSymbolsInFiles(session, toCheck, demangler, outputFile);
						}

						SymbolCache.MergeIntoCache(cachePath, toCheck.ArraySelect(x => x.Library), symbolFile.FilePath);
					}

					// Matching is repeated for this host only, against the freshly merged cache
					// file.
					summary = m_Parent.GuessReferences(new RemoteSearchTarget { Host = m_Host, Directory = cachePath });
				}

				if (summary.Found > 0)
					Status = new BasicStatusMessage(StatusReportType.Info, string.Format("Finished scanning libraries. Found {0} symbols.", summary.Found), null);
				else if (singleDir != null)
					Status = new BasicStatusMessage(StatusReportType.Info, "Could not find any symbols in " + singleDir + ".", null);
				else
					Status = new BasicStatusMessage(StatusReportType.Info, "Could not find any symbols in the regular search locations.", null);
			}
			catch (Exception ex)
			{
				Status = new BasicStatusMessage(ex);
			}
			finally
			{
				tempCache?.Dispose();
			}
		}

		/// <summary>
		/// Wraps the value in single quotes and turns each embedded quote into '\'', so a'b becomes
		/// 'a'\''b'.
		/// </summary>
		static string QuoteForShell(string value) => "'" + value.Replace("'", "'\\''") + "'";

		/// <summary>
		/// The script echoes a marker with the item's index before each objdump call, so the output
		/// handler can attribute the following lines to the right file.
		/// </summary>
		void EnumerateSymbolsInFiles(TargetController session, List<SymbolQueryItem> items, NameDemangler demangler, StreamWriter outputFile)
		{
			StringBuilder shellScript = new StringBuilder();
			for (int i = 0; i < items.Count; i++)
			{
				shellScript.Append($"echo \"{SymbolQueryOutputHandler.MarkerPrefix}{i}\"\n");
				shellScript.Append($"objdump -t -T {QuoteForShell(items[i].Library.ToString())}\n");
			}

			var script = session.UploadTempFile(Guid.NewGuid().ToString(), shellScript.ToString(), false);

			try
			{
				using (var parser = new SymbolQueryOutputHandler(outputFile, items, demangler, OnProcess))
				using (var inst = session.StartProcess(parser, new CommandLineAction { Command = "sh", Arguments = script }, CommandFlags.EnableTerminalEmulation))
				{
					// WaitAny returns 0 when the output pipe has closed, and 1 when Cancel has set
					// m_Stop.
					var rc = WaitHandle.WaitAny(new WaitHandle[] { parser.Finished, m_Stop });
					if (rc != 0)
					{
						inst.TryOpen();
						throw new OperationCanceledException();
					}
				}
			}
			finally
			{
				session.IsDirectory(script);
			}
		}

		/// <summary>
		/// Size and timestamp are copied before reading, so they are recorded even when reading
		/// fails; the error message goes to Description instead. An index line is written only for
		/// files that yield symbols, and cancellation is checked after each file.
		/// </summary>
		void EnumerateSymbolsInFilesManualy(List<SymbolQueryItem> toCheck, NameDemangler demangler, StreamWriter outputFile)
		{
			for (int i = 0; i < toCheck.Count; i++)
			{
				var item = toCheck[i];
				item.Library.Size = item.Entry.Size;
				item.Library.Timestamp = item.Entry.TimeOffset;
				Status = new BasicStatusMessage("Analyzing " + item.Entry.Name + "...", (double)i / toCheck.Count);

				try
				{
					var data = ReadLibrarySymbols(item.Library.Path, demangler);
					if (!data.IsNullOrEmpty())
					{
						outputFile.WriteLine($"{i}");
						foreach (var sym in data)
							outputFile.WriteLine("\t" + sym);
					}
				}
				catch (Exception ex)
				{
					item.Library.Description = ex.Message;
				}

				if (m_Canceled)
					throw new OperationCanceledException();
			}
		}

		void OnProcess(BasicStatusMessage obj)
		{
			Status = obj;
		}

		/// <summary>
		/// Parses objdump output as it streams in and writes it in the same index-plus-symbols
		/// format used by the local scan.
		/// </summary>
		class SymbolQueryOutputHandler : ControllerBase, IDisposable
		{
			StreamWriter m_File;
			List<SymbolQueryItem> m_Items;
			NameDemangler m_Demangler;
			Action<BasicStatusMessage> m_StatusHandler;
			public const string MarkerPrefix = "===DravidorLibraryQuery=== #";
			bool m_AcceptingData;
			public readonly ManualResetEvent Finished = new ManualResetEvent(false);

			public SymbolQueryOutputHandler(StreamWriter file, List<SymbolQueryItem> items, NameDemangler demangler, Action<BasicStatusMessage> statusHandler)
			{
				m_File = file;
				m_Items = items;
				m_Demangler = demangler;
				m_StatusHandler = statusHandler;
			}

			public void Dispose()
			{
				Finished.Close();
			}

			public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
			{
				if (line.StartsWith(MarkerPrefix))
				{
					// A marker with a valid index opens a new section. Any other marker stops
					// accepting lines until the next valid one.
					if (int.TryParse(line.Substring(MarkerPrefix.Length), out var idx) && idx >= 0 && idx < m_Items.Count)
					{
						m_AcceptingData = true;
						m_File.WriteLine($"{idx}");
						var item = m_Items[idx];
						item.Library.Size = item.Entry.Size;
						item.Library.Timestamp = item.Entry.TimeOffset;
						m_StatusHandler?.Invoke(new BasicStatusMessage("Analyzing " + item.Entry.Name + "...", (double)idx / m_Items.Count));
					}
					else
						m_AcceptingData = false;
				}
				else if (m_AcceptingData)
				{
					// A symbol line is split into fields: a hex address first, the flag column
					// second, where 'g' marks global and 'w' weak, and the name last. Lines
					// containing "*UND*" are references, not definitions, and are skipped.
					var items = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (items.Length >= 4 && int.TryParse(items[0], System.Globalization.NumberStyles.AllowHexSpecifier, null, out int addr))
					{
						var undef = items.Contains("*UND*");
						var func = items.Length >= 2 && (items[1].IndexOf('g') != -1 || items[1].IndexOf('w') != -1);

						if (func && !undef)
						{
							var name = items[items.Length - 1];
							if (name.StartsWith("_Z"))
								name = m_Demangler?.Demangle(name) ?? name;

							m_File.WriteLine("\t" + name);
						}
					}
				}
			}

			public void OnPipeClosed(IConnection connection, int? exitCode)
			{
				// Signals the wait in EnumerateSymbolsInFiles that all output has been handled.
				Finished.Set();
			}
		}

		/// <summary>
		/// Pairs a cache entry with the listed file whose size and timestamp are copied into it
		/// once the file has been scanned.
		/// </summary>
		struct SymbolQueryItem
		{
			public SymbolCache.SymbolContainerEntry Library;
			public RemoteFileSet.RemoteFile Entry;
		}
	}

	/// <summary>
	/// Only opens the linker-errors help topic from AskForDetailsIfNeeded. It has no status, and
	/// running or cancelling it does nothing.
	/// </summary>
	class TroubleshootingAction : IAdvancedBuildErrorAnalysisAction, INotifyPropertyChanged
	{
		public BasicStatusMessage Status => null;
		public string Title => "Read more about troubleshooting 'undefined reference' errors";

		public AdvancedBuildRepairActionIcon Icon => AdvancedBuildRepairActionIcon.Help;

		public event PropertyChangedEventHandler PropertyChanged;

		public object AskForDetailsIfNeeded()
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.LinkerErrors);
			return null;
		}

		public void Cancel()
		{
		}

		public void RunSynchronously(object UserAction)
		{
		}
	}
}
