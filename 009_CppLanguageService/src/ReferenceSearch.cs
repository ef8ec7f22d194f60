/*
 * Finds references to a C/C++ symbol on a background thread, choosing a strategy by the symbol's
 * kind. Create picks a subclass. Start runs that subclass's CreateSearch on a dedicated thread,
 * and Wait joins the thread with a timeout and returns a copy of the shared SearchResult. The
 * collector subclasses turn the target into one or more index queries, covering overrides, macro
 * expansions, and class constructors and destructors. Each query runs through a polling loop that
 * publishes progress and honours Cancel, and the found locations are merged into one ReferenceSet.
 * All writes to the result happen under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ZalmeZa;

abstract class ReferenceSearch
{
	protected readonly SourceFileSession host;
	/// <summary>
	/// Created in the constructor and started in Start; a thread can be started only once, so each
	/// instance runs one search.
	/// </summary>
	private Thread scanThread;
	/// <summary>
	/// A struct: its fields are written in place under syncLock, and Wait hands callers a copy.
	/// </summary>
	protected SearchResult result;
	private bool highPriority;
	protected abstract ReferenceSet CreateSearch();
	/// <summary>
	/// Set by Cancel; RunSearchLoop checks it between polls.
	/// </summary>
	protected ManualResetEvent cancelEvent = new ManualResetEvent(false);
	protected object syncLock = new object();
	protected ReferenceSearch(SourceFileSession host)
	{
		this.host = host; scanThread = new Thread(ScanThread);
	}

	public void Start(bool highPriority)
	{
		this.highPriority = highPriority;
		scanThread.Start();
	}

	private void ScanThread()
	{
		try
		{
			var newResult = CreateSearch();
			// Mismatches are computed on the background thread before the result is published, so
			// Wait never sees a half-prepared set.
			newResult.ComputeMismatches(host.CodeEngine);
			lock (syncLock)
			{
				result.Completed = true;
				result.Result = newResult;
			}
		}
		catch (Exception ex)
		{
			lock (syncLock)
				result.Error = ex;
		}
	}

	public void Cancel()
	{
		cancelEvent.Set();
	}

	/// <summary>
	/// Joins for up to timeout milliseconds. A finished thread marks Completed even if it ended
	/// with an error, so callers must also look at Result and Error.
	/// </summary>
	public SearchResult Wait(int timeout)
	{
		bool isCompleted = scanThread.Join(timeout);
		lock (syncLock)
		{
			if (isCompleted)
				result.Completed = true;
			return result;
		}
	}

	/// <summary>
	/// Builds a resolved span from the symbol's index and id alone, with no source range or text.
	/// It then searches declarations, rather than references, across the override hierarchy.
	/// </summary>
	public static ReferenceSearch CreateForDeclaration(SourceFileSession session, ProjectJalsaVioBackend.ResolvedSymbol symbol)
	{
		var span = new TokenSpanIndex.ResolvedSpan(new DebugData.ParseTreeNodes.ParseNode(0, (uint)symbol.Symbol.Index, 0u), default(SourceRange), "", new DebugData.SymbolInfo(symbol.Symbol.Id));
		return new TransitiveReferenceCollector(session, span, true);
	}

	public static ReferenceSearch Create(SourceFileSession session, TokenSpanIndex.ResolvedSpan span, SourceCoordinates location, bool searchAllFiles, out bool isLocalStatic)
	{
		// Only a free function in the narrow pass can count as local static, and only when the
		// session reports IsOrphanSource. In that case, or for an unresolved token, the search
		// starts from the caret location instead of the global index.
		if (!searchAllFiles && span.Token.GetKind() == SymbolKind.Function)
			isLocalStatic = session.IsOrphanSource;
		else
			isLocalStatic = false;

		if (!span.Token.IsResolved() || isLocalStatic)
			return new SourceLocationSearch(session, span, location);

		switch (span.Token.GetKind())
		{
			case SymbolKind.Macro:
				return new PrimaryReferenceCollector(session, span);
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
				return new TransitiveReferenceCollector(session, span, false);
			case SymbolKind.Class:
			case SymbolKind.Struct:
			case SymbolKind.Union:
			case SymbolKind.ClassTemplate:
			case SymbolKind.StructTemplate:
				return new MemberReferenceCollector(session, span);
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
				return new ParentReferenceCollector(session, span);
			default:
				return new ReferenceCollector(session, span);
		}
	}

	private class SourceLocationSearch : ReferenceSearch
	{
		private TokenSpanIndex.ResolvedSpan span;
		private SourceCoordinates location;

		public SourceLocationSearch(SourceFileSession host, TokenSpanIndex.ResolvedSpan span, SourceCoordinates location) : base(host)
		{
			this.span = span;
			this.location = location;
		}

		/// <summary>
		/// Resolves the symbols at the caret and keeps only the first whose id equals the target's;
		/// that symbol's overloads become the references. No match gives an empty set.
		/// </summary>
		protected override ReferenceSet CreateSearch()
		{
			var references = new ReferenceSet();
			var symbols = host.FindEntityReferences(location, CharClassifier.KeywordCategory.Identifier, null, false, CodeCompletionMode.References, ExpressionMode.Full, true, SourceFileSession.ParseTrigger.Default);
			if (symbols != null)
			{
				foreach (var symbol in symbols)
				{
					if (symbol.Symbol.Id == span.Symbol.Id)
					{
						references.AddReferences(span.Symbol.GetFullName(), span.Text, span.Token.GetKind(), symbol.Overloads, highPriority);
						break;
					}
				}
			}
			return references;
		}
	}

	private class ReferenceCollector : ReferenceSearch
	{
		protected readonly TokenSpanIndex.ResolvedSpan target;

		public ReferenceCollector(SourceFileSession host, TokenSpanIndex.ResolvedSpan target) : base(host)
		{
			this.target = target;
		}

		/// <summary>
		/// Default: one references query keyed on the target's location.
		/// </summary>
		protected virtual ReferenceEntry[] CollectReferenceEntries()
		{
			var key = new GlobalSymbolSearch.SearchGroupKey { ProjectId = target.Symbol.GetLocationKey(), Kind = CodeMapRelationKind.References };
			return new[]
			{
				new ReferenceEntry { Query = key, Kind = target.Token.GetKind(), SymbolName = target.Symbol.GetFullName() }
			};
		}

		protected override ReferenceSet CreateSearch()
		{
			var references = new ReferenceSet();
			var entries = CollectReferenceEntries();
			if (entries != null)
			{
				for (int i = 0; i < entries.Length; i++)
				{
					var request = entries[i].Query.CreateRequest(null);
					var search = new GlobalSymbolSearch(host.CodeEngine, host.ServiceObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.RefactoringTitle, new[] { request });
					// An unfinished or cancelled query discards every entry gathered so far and
					// returns null for the whole set.
					if (!RunSearchLoop(search).IsComplete)
						return null;
					references.AddReferences(entries[i].SymbolName, target.Text, entries[i].Kind, CollectionHelpers.Convert(request.Locations, l => l.Location.Resolve()), highPriority);
				}
			}
			return references;
		}

		/// <summary>
		/// Polls in slices of the go-to-definition timeout. Between polls it checks the cancel
		/// event without waiting; if the event is set, it cancels the search and returns the
		/// incomplete progress. Otherwise it publishes the progress for Wait's callers and polls
		/// again.
		/// </summary>
		protected GlobalSymbolSearch.SearchProgress RunSearchLoop(GlobalSymbolSearch search)
		{
			while (true)
			{
				var progress = search.Poll(host.ServiceObject.Settings.Indexing.Search.GoToDefinitionTimeout);
				if (progress.IsComplete)
					return progress;
				if (cancelEvent.WaitOne(0, false))
				{
					search.Cancel();
					return progress;
				}
				lock (syncLock)
				{
					result.Progress = progress;
				}
			}
		}

		public struct ReferenceEntry
		{
			public GlobalSymbolSearch.SearchGroupKey Query;
			public SymbolKind Kind;
			public string SymbolName;

			/// <summary>
			/// Builds a references query for one class member from its symbol; used for
			/// constructors and destructors.
			/// </summary>
			public ReferenceEntry(DebugData.ClassInfo.ClassMember.MemberEntry member, DebugData.SymbolInfo symbol)
			{
				Query = new GlobalSymbolSearch.SearchGroupKey { ProjectId = symbol.GetLocationKey(), Kind = CodeMapRelationKind.References };
				Kind = member.Kind;
				SymbolName = symbol.GetFullName();
			}
		}
	}

	private class PrimaryReferenceCollector : ReferenceCollector
	{
		public PrimaryReferenceCollector(SourceFileSession host, TokenSpanIndex.ResolvedSpan target) : base(host, target)
		{
		}

		protected override ReferenceEntry[] CollectReferenceEntries()
		{
			var entries = base.CollectReferenceEntries();
			// Entries are structs held in an array, so this write changes the stored element.
			// Macros are looked up by their expansions instead of by references.
			if (entries != null)
				entries[0].Query.Kind = CodeMapRelationKind.MacroExpansions;
			return entries;
		}
	}

	private class TransitiveReferenceCollector : ReferenceCollector
	{
		private bool findDeclarations;

		public TransitiveReferenceCollector(SourceFileSession host, TokenSpanIndex.ResolvedSpan target, bool findDeclarations = false) : base(host, target)
		{
			this.findDeclarations = findDeclarations;
		}

		/// <summary>
		/// Breadth-first walk over the override graph: each new key is queried for what it
		/// overrides and for what overrides it, and every hit is queued. For example, a target B
		/// that overrides A and is overridden by C visits B, then A and C. Each of the three is
		/// queried twice, giving three entries.
		/// </summary>
		protected override ReferenceEntry[] CollectReferenceEntries()
		{
			var start = target.Symbol.GetLocationKey();
			var seen = new Dictionary<string, DirectoryMatcher.LocationKey>();
			var queue = new Queue<DirectoryMatcher.LocationKey>();
			queue.Enqueue(start);
			while (queue.Count > 0)
			{
				var key = queue.Dequeue();
				// Keys are marked by Id when visited, so cycles and repeated hits end the walk.
				if (seen.ContainsKey(key.Id))
					continue;

				seen[key.Id] = key;
				for (int pass = 0; pass < 2; pass++)
				{
					var groupKey = new GlobalSymbolSearch.SearchGroupKey
					{
						ProjectId = key,
						Kind = pass == 0 ? CodeMapRelationKind.Overrides : CodeMapRelationKind.OverriddenBy
					};
					var request = groupKey.CreateRequest(null);
					var search = new GlobalSymbolSearch(host.CodeEngine, host.ServiceObject.Settings.Indexing.Search.FindReferencesScope, NavigationLabels.RefactoringTitle, new[] { request });
					if (!RunSearchLoop(search).IsComplete)
						return null;
					if (request.Locations != null)
					{
						foreach (var location in request.Locations)
							queue.Enqueue(location.Location.GetLocationKey());
					}
				}
			}

			// A second pass collapses keys with different Ids but the same unique key into one
			// entry.
			var unique = new Dictionary<string, DirectoryMatcher.LocationKey>();
			foreach (var key in seen.Values)
				unique[key.GetUniqueKey()] = key;

			return CollectionHelpers.ToArray(CollectionHelpers.Select(unique.Values, k => CreateEntry(k)));
		}

		/// <summary>
		/// Each entry is named after its own key; the kind is always taken from the target.
		/// Declarations are searched instead of references when findDeclarations is set.
		/// </summary>
		private ReferenceEntry CreateEntry(DirectoryMatcher.LocationKey key)
		{
			return new ReferenceEntry
			{
				Query = new GlobalSymbolSearch.SearchGroupKey { ProjectId = key, Kind = findDeclarations ? CodeMapRelationKind.Declarations : CodeMapRelationKind.References },
				Kind = target.Token.GetKind(),
				SymbolName = key.GetName()
			};
		}
	}

	private class MemberReferenceCollector : ReferenceCollector
	{
		public MemberReferenceCollector(SourceFileSession host, TokenSpanIndex.ResolvedSpan target) : base(host, target)
		{
		}

		/// <summary>
		/// Reparses the file to read class data. It adds a references entry for the class symbol,
		/// plus one for each constructor and destructor among its members, so those are found with
		/// the class. If nothing is found, it falls back to the single base entry.
		/// </summary>
		protected override ReferenceEntry[] CollectReferenceEntries()
		{
			var entries = new List<ReferenceEntry>();
			// A null handle is allowed here; the using statement then skips disposal, and the null
			// checks below leave the list empty.
			using (var handle = host.ReparseSource(null, null, false, true))
			{
				var insights = handle?.Handle?.Context;
				if (insights != null && insights.rdbInfo != null && insights.rdbInfo.Symbols != null && insights.rdbInfo.Classes != null)
				{
					uint id = FindSymbolId(insights);
					// uint.MaxValue is the "not found" sentinel returned by FindSymbolId.
					if (id != uint.MaxValue)
					{
						DebugData.ClassInfo.ClassMember member;
						DebugData.SymbolInfo symbol;
						if (insights.rdbInfo.Symbols.TryGetValue(id, out symbol))
						{
							entries.Clear();
							entries.Add(new ReferenceEntry
							{
								Query = new GlobalSymbolSearch.SearchGroupKey { ProjectId = symbol.GetLocationKey(), Kind = CodeMapRelationKind.References },
								Kind = target.Token.GetKind(),
								SymbolName = target.Symbol.GetFullName()
							});
						}

						if (insights.rdbInfo.Classes.Members.TryGetValue(id, out member) && member.Entries != null)
						{
							foreach (var entry in member.Entries)
							{
								if (entry.Kind == SymbolKind.Constructor || entry.Kind == SymbolKind.Destructor)
								{
									if (insights.rdbInfo.Symbols.TryGetValue(entry.SymbolId, out symbol))
										entries.Add(new ReferenceEntry(entry, symbol));
								}
							}
						}
					}
				}

				if (entries.Count == 0)
					return base.CollectReferenceEntries();
				return entries.ToArray();
			}
		}

		/// <summary>
		/// Linear scan mapping the target's symbol Id to its key in the reparsed symbol table.
		/// </summary>
		protected virtual uint FindSymbolId(SourceInsights insights)
		{
			uint id = uint.MaxValue;
			foreach (var kv in insights.rdbInfo.Symbols)
			{
				if (kv.Value.Id == target.Symbol.Id)
				{
					id = kv.Key;
					break;
				}
			}
			return id;
		}
	}

	private class ParentReferenceCollector : MemberReferenceCollector
	{
		public ParentReferenceCollector(SourceFileSession host, TokenSpanIndex.ResolvedSpan target) : base(host, target)
		{
		}

		/// <summary>
		/// For a constructor or destructor, maps its key to the key of the class whose member list
		/// contains it, so the member search covers the whole class. If no class matches,
		/// uint.MaxValue makes the base fallback apply.
		/// </summary>
		protected override uint FindSymbolId(SourceInsights insights)
		{
			uint id = base.FindSymbolId(insights);
			if (id == uint.MaxValue)
				return id;

			foreach (var kv in insights.rdbInfo.Classes.Members)
			{
				if (kv.Value.Entries != null)
				{
					foreach (var entry in kv.Value.Entries)
					{
						if (entry.SymbolId == id)
							return kv.Key;
					}
				}
			}
			return uint.MaxValue;
		}
	}

	/// <summary>
	/// Snapshot returned by Wait: completion flag, final set, last polled progress and any failure.
	/// </summary>
	public struct SearchResult
	{
		public bool Completed;
		public ReferenceSet Result;
		public GlobalSymbolSearch.SearchProgress Progress;
		public Exception Error;
	}
}
