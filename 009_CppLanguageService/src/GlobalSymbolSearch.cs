/*
 * Runs a symbol search over the default project first and, when its results are not enough, over
 * further projects one at a time. Requests with equal keys are merged into one SearchGroup.
 * Repeated Poll calls report progress until the running search finishes, then collect its results
 * into the groups and start the next project. A lock guards the current search, so Cancel from
 * another thread can drop it and make a pending Poll return an empty progress. When nothing is
 * left to search, every group copies its deduplicated results into its requests.
 */
using CppEngine;
using CppLanguageService;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class GlobalSymbolSearch
{
	#region Simple fields
	private DirectoryMatcher.EngineSearch _Search;
	private bool _Completed;
	private readonly SearchGroup[] _Groups;
	private readonly ProjectJalsaVioBackend _DefaultProject;
	private readonly SearchFlags _Flags;
	private List<string> _Projects;
	private int _NextProject;
	private CppLanguageServiceSettings.ProjectSearchMode _SearchMode;
	public ProjectJalsaVioBackend SearchRoot { get { return _ActiveProject; } }
	ProjectJalsaVioBackend _ActiveProject, _ResultProject;
	private readonly OperationTitle _Callbacks;
	#endregion

	readonly object SyncRoot = new object();

	public GlobalSymbolSearch(ProjectJalsaVioBackend defaultProject, CppLanguageServiceSettings.ProjectSearchMode mode, SearchFlags flags, OperationTitle callbacks, params SearchRequest[] requests)
	{
		// Requests are grouped by SearchGroupKey equality, so two requests differing only in
		// Sources share one group and one result set.
		_Groups = requests.GroupBy(r => r.Key).Select(g => new SearchGroup(g)).ToArray();
		_DefaultProject = defaultProject;
		_Flags = flags;
		_Callbacks = callbacks;
		// The search starts at once, and Start throws if the engine returns no search object.
		_Search = Start(defaultProject);
		_ResultProject = defaultProject;
		_SearchMode = mode;
	}

	public GlobalSymbolSearch(ProjectJalsaVioBackend defaultProject, CppLanguageServiceSettings.ProjectSearchMode mode, OperationTitle callbacks, params SearchRequest[] requests)
		: this(defaultProject, mode, default(SearchFlags), callbacks, requests)
	{
	}

	private void ListProjectsToScan()
	{
		// Built once; later calls keep both the list and the _NextProject cursor.
		if (_Projects != null)
			return;
		_Projects = new List<string>();
		string[] projects = null;
		switch (_SearchMode)
		{
			case CppLanguageServiceSettings.ProjectSearchMode.EntireSolution:
				projects = _DefaultProject.BackendObject.ProjectManager.GetProjectPaths();
				break;
			case CppLanguageServiceSettings.ProjectSearchMode.ReferencedProjects:
				projects = _DefaultProject.GetDependencies();
				break;
		}
		if (projects != null)
			_Projects.AddRange(projects);
		// The default project was already searched by the constructor, so it is removed. Any mode
		// other than the two handled leaves the list empty.
		_Projects.Remove(_DefaultProject.ProjectPath);
	}

	DirectoryMatcher.EngineSearch Start(ProjectJalsaVioBackend project)
	{
		_ActiveProject = project;
		var search = project.SearchEntities(_Flags, _Groups.Select(g => g.Key), _Callbacks);
		if (search == null)
			throw new Exception("Failed to start global symbol search operation");
		return search;
	}

	public SearchProgress Poll(int maxCount)
	{
		if (!_Completed)
		{
			var search = _Search;
			if (search != null)
			{
				// maxCount is passed straight to WaitForCompletion; a false result means the
				// search is still running, and only progress is returned.
				bool done = search.WaitForCompletion(maxCount);
				lock (SyncRoot)
				{
					// Cancel or a newer search may have replaced _Search while this thread waited
					// outside the lock. The stale result is then dropped and a default, incomplete
					// progress is returned.
					if (_Search != search)
						return default(SearchProgress);

					if (!done)
						return new SearchProgress(search.GetProgress(), CurrentFilePrefix);

					for (int i = 0; i < _Groups.Length; i++)
					{
						var group = _Groups[i];
						// Results are read by group index, which matches the order of the keys
						// passed to SearchEntities in Start.
						var entities = search.GetResults(i, out bool fullSnapshot);
						if (entities != null)
							group.Locations.AddRange(entities.Select(MakeSymbol));
						if (fullSnapshot)
							group.MarkCompleted();

						if (group.Key.Kind == CodeMapRelationKind.CachedRecords)
						{
							var data = search.GetRelationRecords(0);
							// Each record is 12 bytes holding three 32-bit integers: kind at
							// offset 0, start at 4 and length at 8. For example, a 36-byte buffer
							// gives 3 records. A buffer whose length is not a multiple of 12 is
							// skipped entirely.
							if (data != null && data.Length % 12 == 0)
							{
								int count = data.Length / 12;
								for (int j = 0; j < count; j++)
								{
									var record = new SymbolRecord
									{
										Length = BitConverter.ToInt32(data, j * 12 + 8),
										Start = BitConverter.ToInt32(data, j * 12 + 4),
										Kind = (RelationKind)BitConverter.ToInt32(data, j * 12),
									};
									// The dictionary acts as a set, so a record repeated across
									// projects is kept once.
									group.Records[record] = true;
								}
							}
						}
					}
					search.Dispose();
					_Search = null;
					// Locations from this search were already tagged with _ResultProject by
					// MakeSymbol above.
					_ResultProject = null;
				}
			}

			// Further projects are searched only if some group is not a Definition search or has
			// found nothing; a definition lookup that hit in the default project stops here.
			if (_Groups.Any(g => !g.Key.IsPrimary || g.Locations.Count == 0))
			{
				ListProjectsToScan();
				while (_NextProject < _Projects.Count)
				{
					// Paths without a matching engine are skipped, and the cursor advances either
					// way, so each path is tried once.
					var project = _DefaultProject.BackendObject.ProjectManager.GetEngine(_Projects[_NextProject++], false) as ProjectJalsaVioBackend;
					if (project != null)
					{
						var newSearch = Start(project);
						lock (SyncRoot)
						{
							_Search = newSearch;
							_ResultProject = project;
						}
						// Returns right after starting, so the next Poll waits on this project's
						// search.
						return new SearchProgress(_Search.GetProgress(), CurrentFilePrefix);
					}
				}
			}
			_Completed = true;
		}

		// Runs again on every Poll after completion, rebuilding each request's arrays.
		foreach (var group in _Groups)
			group.Prepare();
		return new SearchProgress { IsComplete = true };
	}

	public void Cancel()
	{
		lock (SyncRoot)
		{
			if (_Search != null)
			{
				try
				{
					// Errors while aborting are swallowed. Either way the search is dropped and
					// the object marked complete, so later Poll calls go straight to Prepare.
					_Search.Abort();
					_Search.Dispose();
				}
				catch
				{
				}
				_Search = null;
				_Completed = true;
			}
		}
	}

	public string CurrentFilePrefix
	{
		get
		{
			// Names the project most recently taken from the list; for example, a path ending in
			// MyLib.vcxproj gives "(MyLib) ". The prefix is empty while the default project is
			// being searched.
			int index = _NextProject - 1;
			if (_Projects == null || index < 0 || index >= _Projects.Count)
				return "";
			return "(" + Path.GetFileNameWithoutExtension(_Projects[index]) + ") ";
		}
	}

	private ProjectSymbol MakeSymbol(DirectoryMatcher.SourceEntity entity)
	{
		// Tags each found location with the project whose search produced it.
		return new ProjectSymbol { Location = entity, Project = _ResultProject };
	}

	public struct SearchGroupKey
	{
		public DirectoryMatcher.LocationKey ProjectId;
		public CodeMapRelationKind Kind;
		public DirectoryMatcher.NodeDescriptor[] Filters;

		public SearchRequest CreateRequest(DirectoryMatcher.Occurrence[] sources = null)
		{
			return new SearchRequest(this, sources);
		}

		public override bool Equals(object obj)
		{
			if (obj is SearchGroupKey other)
			{
				if (EqualityComparer<DirectoryMatcher.LocationKey>.Default.Equals(ProjectId, other.ProjectId) && Kind == other.Kind)
				{
					if ((Filters ?? NoFilters).SequenceEqual(other.Filters ?? NoFilters))
						return true;
				}
			}
			return false;
		}

		public override int GetHashCode()
		{
			unchecked
			{
				// Filters are left out of the hash, which stays consistent with Equals because
				// equal keys always share ProjectId and Kind.
				return (1527952402 * -1521134295 + ProjectId.GetHashCode()) * -1521134295 + Kind.GetHashCode();
			}
		}

		public bool HasCache { get { return Kind == CodeMapRelationKind.CachedRecords; } }
		public bool IsPrimary { get { return Kind == CodeMapRelationKind.Definition; } }

		private static readonly DirectoryMatcher.NodeDescriptor[] NoFilters = new DirectoryMatcher.NodeDescriptor[0];
	}

	public class SearchRequest
	{
		/// <summary>
		/// Key and Sources are inputs; Locations, Records and IsDone are filled in by the search.
		/// </summary>
		public SearchGroupKey Key;
		public DirectoryMatcher.Occurrence[] Sources;
		public ProjectSymbol[] Locations;
		public IEnumerable<SymbolRecord> Records;
		public bool IsDone;
		public Action OnChanged;

		public SearchRequest(SearchGroupKey key, DirectoryMatcher.Occurrence[] sources = null)
		{
			Key = key;
			Sources = sources;
		}
	}

	private class SymbolLocationComparer : IEqualityComparer<ProjectSymbol>
	{
		/// <summary>
		/// Only Location is compared, so the same location found through different projects counts
		/// once.
		/// </summary>
		public bool Equals(ProjectSymbol x, ProjectSymbol y)
		{
			return x.Location.Equals((object)y.Location);
		}

		public int GetHashCode(ProjectSymbol obj)
		{
			return obj.Location.GetHashCode();
		}
	}

	private class SearchGroup
	{
		private readonly SearchRequest[] _Requests;
		public SearchGroupKey Key { get { return _Requests[0].Key; } }
		public List<ProjectSymbol> Locations = new List<ProjectSymbol>();
		public Dictionary<SymbolRecord, bool> Records = new Dictionary<SymbolRecord, bool>();

		public SearchGroup(IEnumerable<SearchRequest> requests)
		{
			_Requests = requests.ToArray();
		}

		public void Prepare()
		{
			foreach (var request in _Requests)
			{
				// When the search found nothing, the request Sources become the results, with no
				// project. Once the first request has added them, later requests in the group
				// reuse them instead of adding their own.
				if (Locations.Count == 0)
				{
					foreach (var source in request.Sources.EnsureNotNull())
						Locations.Add(new ProjectSymbol { Location = new DirectoryMatcher.SourceEntity { FilePath = source.File, Offset = source.Offset }, Project = null });
				}
				// Each request gets its own deduplicated array, while Records is the dictionary's
				// live key collection.
				request.Locations = Locations.Distinct(new SymbolLocationComparer()).ToArray();
				request.Records = Records.Keys;
			}
		}

		public void MarkCompleted()
		{
			foreach (var request in _Requests)
				request.IsDone = true;
		}
	}

	public struct SearchProgress
	{
		public bool IsComplete;
		public DirectoryMatcher.EngineSearch.SearchProgress Progress;
		public double Fraction;
		public string Message;
		public string Details;

		public SearchProgress(DirectoryMatcher.EngineSearch.SearchProgress progress, string prefix)
		{
			Progress = progress;
			IsComplete = false;
			// Fraction is progress.d divided by progress.a; for example, 3 and 12 give 0.25. A
			// zero progress.a, or a progress.d not below it, gives -1.
			if (progress.a != 0 && progress.d < progress.a)
				Fraction = (double)progress.d / progress.a;
			else
				Fraction = -1;
			Message = null;
			switch (progress.b)
			{
				case SymbolSearchPhase.sspAccessingCache:
					Message = "Reading cache...";
					break;
				case SymbolSearchPhase.sspBuildingFiles:
					if (string.IsNullOrEmpty(progress.e))
						Message = "Building files...";
					else
						Message = "Building " + Path.GetFileName(progress.e) + " ...";
					break;
				case SymbolSearchPhase.sspUpdatingCache:
					if (string.IsNullOrEmpty(progress.e))
						Message = "Updating cache...";
					else
						Message = "Caching " + Path.GetFileName(progress.e) + " ...";
					break;
				case SymbolSearchPhase.sspCheckingNonCachedFiles:
					if (string.IsNullOrEmpty(progress.e))
						Message = "Finalizing...";
					else
						Message = "Checking " + Path.GetFileName(progress.e) + " ...";
					break;
				case SymbolSearchPhase.sspUpdatingGFT:
					// In this phase progress.e, when set, is the whole message rather than a file
					// name.
					Message = progress.e ?? "Updating global file table";
					break;
				default:
					Message = "Loading...";
					break;
			}
			// Every branch above sets a non-null message, so the project prefix is always added.
			if (Message != null)
				Message = prefix + Message;
			Details = PathUtilities.GetFileName(progress.c);
		}
	}

	public struct SymbolRecord
	{
		public int Length;
		public int Start;
		public RelationKind Kind;
	}

	public struct ProjectSymbol
	{
		public DirectoryMatcher.SourceEntity Location;
		public ProjectJalsaVioBackend Project;
	}
}
