/*
 * Runs a symbol search over one or more projects in steps, with the caller polling GetNextResult
 * until it reports IsComplete. The constructor starts the search on the given project. Each poll
 * either reports progress or harvests the finished search into one SymbolGroupState per filter,
 * then may start the same search on the next project from a list that the ProjectSearchMode picks.
 * Cancel may run while a poll is in progress, so both swap the current search object under _Lock.
 * Once no project is left, each filter state's Finish writes the gathered matches and locations
 * back into its SymbolGroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class GlobalSymbolSearch
{
	/// <summary>
	/// Search in flight, or null once its results have been harvested or Cancel has disposed it;
	/// reassigned only under _Lock.
	/// </summary>
	GraphModel.StatusProtocol _Symbols;
	bool _Finished;
	readonly SymbolGroupState[] _Filters;
	readonly JalsaVioBackend _Backend;
	readonly SearchMode _SearchMode;
	/// <summary>
	/// Built on first use by EnsureProjectList; _NextProjectIndex points one past the project whose
	/// search is running.
	/// </summary>
	List<string> _ProjectList;
	int _NextProjectIndex;
	readonly CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode _Mode;
	JalsaVioBackend _CurrentProject;
	/// <summary>
	/// Project that owns the search in _Symbols; CreateMatch stamps it as the Source of each match,
	/// so it must not be cleared until harvesting ends.
	/// </summary>
	JalsaVioBackend _Api;
	public JalsaVioBackend CurrentProject => _CurrentProject;

	private object _Lock = new object();
	public GlobalSymbolSearch(JalsaVioBackend project, CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode mode, SearchMode searchMode, params SymbolGroup[] filters)
	{
		// _Filters and _SearchMode are assigned before StartSearch because it reads both.
		_Filters = filters.Select(x => new SymbolGroupState(x)).ToArray();
		_Backend = project;
		_SearchMode = searchMode;
		_Symbols = StartSearch(project);
		_Api = project;
		_Mode = mode;
	}

	public GlobalSymbolSearch(JalsaVioBackend project, CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode mode, params SymbolGroup[] filters) : this(project, mode, default(SearchMode), filters)
	{

	}

	void EnsureProjectList()
	{
		if (_ProjectList != null)
			return;

		_ProjectList = new List<string>();

		string[] projects = null;

		switch (_Mode)
		{
			case CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.EntireSolution:
				projects = _Backend.HostInstance.projectManager.GetProjectPaths();
				break;
			case CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.ReferencedProjects:
				projects = _Backend.GetSearchPaths();
				break;
			case CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode.CurrentProject:
				break;
		}
		if (projects != null)
			_ProjectList.AddRange(projects);
		// The starting project has already been searched by the constructor, so its path is
		// dropped; CurrentProject mode leaves the list empty.
		_ProjectList.Remove(_Backend.ProjectFilePath);
	}

	GraphModel.StatusProtocol StartSearch(JalsaVioBackend project)
	{
		_CurrentProject = project;
		var searchRes = project.SearchSymbols(_SearchMode, _Filters.Select(x => x.Group));
		// Throwing here means a failed start in the constructor yields no object, and a failed
		// start of a later project surfaces from GetNextResult.
		if (searchRes == null)
			throw new Exception("Failed to start global symbol search operation");
		return searchRes;
	}

	public SearchProgress GetNextResult(int maxItems)
	{
		if (!_Finished)
		{
			var syms = _Symbols;
			if (syms != null)
			{
				// This call runs outside the lock; the identity check below catches a Cancel or a
				// switch to another project that happened meanwhile, and returns an empty,
				// incomplete progress.
				var isReady = syms.d(maxItems);
				lock (_Lock)
				{
					if (_Symbols != syms)
						return new SearchProgress();
					if (!isReady)
						return new SearchProgress(syms.b(), ProgressPrefix);

					for (int i = 0; i < _Filters.Length; i++)
					{
						var cur = _Filters[i];
						// Results are fetched by filter position i, so filter order must match the
						// order passed to SearchSymbols.
						var info = syms.f(i, out var noMoreResults);
						if (info != null)
							cur.Matches.AddRange(info.Select(x => CreateMatch(x)));
						if (noMoreResults)
							cur.Group.NeedsRefresh = true;

						if (cur.Group.Definition.Kind == CodeMapLinkKind.Enum)
						{
							var arr = syms.m(i);
							// The array holds 12-byte records of three 32-bit ints, FileId at
							// offset 0, Line at 4, Column at 8; an array whose length is not a
							// multiple of 12 is skipped as a whole, and the dictionary keys
							// collapse duplicate locations.
							if (arr != null && arr.Length % 12 == 0)
							{
								for (int offs = 0; offs < arr.Length; offs += 12)
								{
									var item = new SymbolLocation
									{
										Column = BitConverter.ToInt32(arr, offs + 8),
										Line = BitConverter.ToInt32(arr, offs + 4),
										FileId = (FileHandle)BitConverter.ToInt32(arr, offs + 0)
									};
									cur.Locations[item] = true;
								}
							}
						}
					}

					((IDisposableService)syms).Dispose();
					_Symbols = null;
					_Api = null;
				}
			}
			// Other projects are searched unless every filter is a type-kind group with at least
			// one match.
			if (_Filters.FirstOrDefault(x => !x.Group.IsTypeKind || x.Matches.Count == 0) != null)
			{
				EnsureProjectList();
				while (_NextProjectIndex < _ProjectList.Count)
				{
					// The index is advanced before the lookup so ProgressPrefix names this
					// project; paths that don't resolve to a JalsaVioBackend are skipped.
					var proj = _Backend.HostInstance.projectManager.GetProjectConfig(_ProjectList[_NextProjectIndex++], false) as JalsaVioBackend;
					if (proj != null)
					{
						var symbols = StartSearch(proj);
						lock (_Lock)
						{
							this._Symbols = symbols;
							this._Api = proj;
						}
						// Returns right after starting; this project's results are collected on a
						// later call.
						return new SearchProgress(_Symbols.b(), ProgressPrefix);
					}
				}
			}

			_Finished = true;
		}

		// This also runs on every call after the search has finished, so Results and Locations are
		// rebuilt each time.
		foreach (var filter in _Filters)
			filter.Finish();

		return new SearchProgress
		{
			IsComplete = true,
		};
	}

	public void Cancel()
	{
		lock (_Lock)
		{
			if (_Symbols != null)
			{
				try
				{
					_Symbols.h();
					((IDisposableService)_Symbols).Dispose();
				}
				catch
				{
				}
				_Symbols = null;
				_Finished = true;
			}
		}
	}

	public string ProgressPrefix
	{
		get
		{
			// Example: with two projects and _NextProjectIndex 1, the first path, say
			// "C:\src\Core.vcxproj", gives "(Core) "; before any project is taken the index is 0
			// and the prefix is empty.
			var i = _NextProjectIndex - 1;
			if (_ProjectList == null || i < 0 || i >= _ProjectList.Count)
				return "";
			return "(" + System.IO.Path.GetFileNameWithoutExtension(_ProjectList[i]) + ") ";
		}
	}

	SymbolMatch CreateMatch(GraphModel.ParentSymbol symbol)
	{
		return new SymbolMatch { Symbol = symbol, Source = _Api };
	}

	public struct SymbolDefinition
	{
		public GraphModel.NodeIdentity Symbol;
		public CodeMapLinkKind Kind;
		public GraphModel.GraphNode[] Matches;

		public SymbolGroup CreateGroup(GraphModel.ResolvedSymbol[] filters = null)
		{
			return new SymbolGroup(this, filters);
		}
	}

	public class SymbolGroup
	{
		public SymbolDefinition Definition;
		public GraphModel.ResolvedSymbol[] Filters;
		public SymbolMatch[] Results;
		public IEnumerable<SymbolLocation> Locations;
		public bool NeedsRefresh;

		public SymbolGroup(SymbolDefinition definition, GraphModel.ResolvedSymbol[] filters = null)
		{
			Definition = definition;
			Filters = filters;
		}

		public bool IsTypeKind { get { return Definition.Kind == CodeMapLinkKind.Type; } }

		public bool IsEnumKind { get { return Definition.Kind == CodeMapLinkKind.Enum; } }
	}

	class SymbolMatchComparer : IEqualityComparer<SymbolMatch>
	{
		public bool Equals(SymbolMatch x, SymbolMatch y)
		{
			// Equality looks only at Symbol, so the Distinct call in Finish keeps the first match
			// of a symbol found in several projects.
			return x.Symbol.Equals((object)y.Symbol);
		}

		public int GetHashCode(SymbolMatch obj)
		{
			return obj.Symbol.GetHashCode();
		}
	}

	class SymbolGroupState
	{
		public SymbolGroup Group;
		public List<SymbolMatch> Matches = new List<SymbolMatch>();
		public Dictionary<SymbolLocation, bool> Locations = new Dictionary<SymbolLocation, bool>();

		public SymbolGroupState(SymbolGroup group)
		{
			Group = group;
		}

		public void Finish()
		{
			// With no real matches, each filter symbol of the group becomes a match with a null
			// Source, so Results is not left empty when filters exist.
			if (Matches.Count == 0)
			{
				foreach (var decl in MeldeTia.Tools.DataExtensions.EnsureNotNull(Group.Filters))
				{
					Matches.Add(new SymbolMatch
					{
						Symbol = new GraphModel.ParentSymbol { b = decl.d, d = decl.a },
						Source = null,
					});
				}
			}

			Group.Results = Matches.Distinct(new SymbolMatchComparer()).ToArray();
			Group.Locations = Locations.Keys;
		}
	}

	public struct SearchProgress
	{
		public bool IsComplete;
		public GraphModel.StatusProtocol.SearchStatus Status;
		public double Progress;
		public string Text;
		public string Detail;

		public SearchProgress(GraphModel.StatusProtocol.SearchStatus status, string prefix)
		{
			Status = status;
			IsComplete = false;
			// Example: a=200, e=50 gives 0.25; a=0 or e≥a gives -1, meaning no known fraction.
			if (status.a != 0 && status.e < status.a)
				Progress = (double)status.e / status.a;
			else
				Progress = -1;
			Text = null;

			switch (status.b)
			{
				case CppEngine.SymbolSearchPhase.ReadingCache:
					Text = "Reading cache...";
					break;
				case CppEngine.SymbolSearchPhase.ParsingSource:
					if (string.IsNullOrEmpty(status.d))
						Text = "Building files...";
					else
						Text = "Building " + System.IO.Path.GetFileName(status.d) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.UpdatingCache:
					if (string.IsNullOrEmpty(status.d))
						Text = "Updating cache...";
					else
						Text = "Caching " + System.IO.Path.GetFileName(status.d) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.Finalizing:
					if (string.IsNullOrEmpty(status.d))
						Text = "Finalizing...";
					else
						Text = "Checking " + System.IO.Path.GetFileName(status.d) + " ...";
					break;
				case CppEngine.SymbolSearchPhase.ScanningFileSystem:
					Text = status.d ?? "Updating global file table";
					break;
				default:
					Text = "Loading...";
					break;
			}

			Detail = PathUtilities.l(status.c);
		}
	}

	public struct SymbolLocation
	{
		public int Column;
		public int Line;
		public FileHandle FileId;
	}

	public struct SymbolMatch
	{
		public GraphModel.ParentSymbol Symbol;
		public JalsaVioBackend Source;
	}
}
