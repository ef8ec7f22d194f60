/*
 * Finds every reference to a resolved symbol on a worker thread and collects them into a
 * RenameSession for renaming. Create picks a subclass from the symbol's kind and whether it is
 * indexed, and each subclass supplies BuildResults, which the thread launched by Start runs once.
 * The thread and its callers share Result, guarded by SyncRoot: the thread writes progress,
 * results or an exception, and WaitForResult hands back a copy. Cancel only sets CancelEvent,
 * which global queries poll between batches; a cancelled query makes BuildResults return null.
 * Start must be called before WaitForResult, since joining an unstarted thread throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa;

abstract class ReferenceSearchBase
{
	/// <summary>
	/// The session whose parser backend, settings and document every search reads.
	/// </summary>
	protected readonly SourceFileSession Context;
	System.Threading.Thread mThread;
	/// <summary>
	/// Struct shared with callers; its fields are written under SyncRoot, and readers receive a
	/// copy.
	/// </summary>
	protected SearchOutcome Result;
	/// <summary>
	/// Handed on to RenameSession.AddReferences by every subclass.
	/// </summary>
	bool mbLegacyStatusBar;

	/// <summary>
	/// Runs on the worker thread; returns the collected references, or null when a global query did
	/// not complete.
	/// </summary>
	protected abstract RenameSession BuildResults();
	/// <summary>
	/// Signalled by Cancel and not reset here, so once set every later query of this search stops
	/// at its next poll.
	/// </summary>
	protected System.Threading.ManualResetEvent CancelEvent = new System.Threading.ManualResetEvent(false);
	protected object SyncRoot = new object();

	protected ReferenceSearchBase(SourceFileSession context)
	{
		Context = context;
		// Created here but started only by Start, so one search object runs its work once.
		mThread = new System.Threading.Thread(ThreadRoutine);
	}

	public void Start(bool legacyStatusBar)
	{
		mbLegacyStatusBar = legacyStatusBar;
		mThread.Start();
	}

	void ThreadRoutine()
	{
		// Any exception from BuildResults or MarkMismatches is stored in Result.Error instead of
		// escaping the thread.
		try
		{
			var search = BuildResults();
			// Mismatches are marked against the parser backend before the results become visible
			// to callers.
			search.MarkMismatches(Context.ParserBackend);
			lock (SyncRoot)
			{
				Result.Succeeded = true;
				Result.Results = search;
			}
		}
		catch (Exception x)
		{
			lock (SyncRoot)
				Result.Error = x;
		}
	}

	public void Cancel() { CancelEvent.Set(); }

	/// <summary>
	/// Join returns true if the thread ended within the timeout, and the outcome is then flagged as
	/// succeeded; the returned copy of Result may also carry a partial Response published by
	/// ExecuteQuery.
	/// </summary>
	public SearchOutcome WaitForResult(int millisecondsTimeout)
	{
		var threadRet = mThread.Join(millisecondsTimeout);
		lock (SyncRoot)
		{
			if (threadRet) //the thread finished
				Result.Succeeded = true;
			return Result;
		}
	}

	/// <summary>
	/// Builds an entry from a completion candidate, with an empty span and text, and runs an
	/// inheritance search whose targets ask for definition links instead of references.
	/// </summary>
	public static ReferenceSearchBase CreateFromSymbol(SourceFileSession session, JalsaVioBackend.CompletionCandidate candidate)
	{
		var entry = new CodeSpanResolver.SpanEntry(new CallGraph.Nodes.SymbolRef(0, (uint)candidate.Item.Kind, 0u), default(SourceSpan), "", new CallGraph.IdentifierName(candidate.Item.Key, (string)null));
		return new InheritanceSearch(session, entry, true);
	}

	/// <summary>
	/// Chooses the search for a span entry. bAlone is set only when searchAllFiles is false, the
	/// symbol is a static function and the session is unowned; such a symbol goes to FileSearch,
	/// and PerformRename can retry with searchAllFiles true. Symbols that are not indexed also go
	/// to FileSearch.
	/// </summary>
	public static ReferenceSearchBase Create(SourceFileSession session, CodeSpanResolver.SpanEntry entry, SourceCoordinates position, bool searchAllFiles, out bool bAlone)
	{
		if (!searchAllFiles && entry.Node.GetKind() == SymbolKind.StaticFunction)
			bAlone = session.IsUnowned;
		else
			bAlone = false;

		if (!entry.Node.IsIndexed() | bAlone)
			return new FileSearch(session, entry, position);

		switch (entry.Node.GetKind())
		{
			case SymbolKind.Macro:
				return new DirectReferenceSearch(session, entry);
			case SymbolKind.Method:
			case SymbolKind.VirtualMethod:
				return new InheritanceSearch(session, entry, false);
			case SymbolKind.Class:
			case SymbolKind.Struct:
				return new MemberReferenceSearch(session, entry);
			case SymbolKind.Constructor:
			case SymbolKind.Destructor:
				return new OverloadReferenceSearch(session, entry);
			default:
				return new ReferenceSearch(session, entry);
		}
	}

	/// <summary>
	/// Searches the current file only, through the session's nearby-reference lookup at the given
	/// position, without the global index.
	/// </summary>
	class FileSearch : ReferenceSearchBase
	{
		CodeSpanResolver.SpanEntry entry;
		SourceCoordinates position;

		public FileSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry, SourceCoordinates position)
			: base(session)
		{
			this.entry = entry;
			this.position = position;
		}

		protected override RenameSession BuildResults()
		{
			var results = new RenameSession();
			JalsaVioBackend.CompletionCandidate[] candidates = Context.FindNearbyReferences(position, Tokenizer.TokenKind.Identifier, null, false, ResolveMode.AllCandidates, SearchOptions.All, true, SourceFileSession.ParseMode.Default);
			if (candidates != null)
			{
				foreach (var candidate in candidates)
				{
					// Only the first candidate whose key matches the resolved symbol is added;
					// with no match or no candidates the session stays empty.
					if (candidate.Item.Key == entry.Resolved.Key)
					{
						results.AddReferences(entry.Resolved.GetName(), entry.Text, entry.Node.GetKind(), candidate.Parameters, mbLegacyStatusBar);
						break;
					}
				}
			}
			return results;
		}
	}

	/// <summary>
	/// Runs one global index query per target and adds each target's matches under that target's
	/// own name and kind.
	/// </summary>
	class ReferenceSearch : ReferenceSearchBase
	{
		protected readonly CodeSpanResolver.SpanEntry Request;

		public ReferenceSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry)
			: base(session)
		{
			Request = entry;
		}

		protected virtual SearchTarget[] BuildTargets()
		{
			var identity = new GraphModel.NodeIdentity() { Key = Request.Resolved.Key };
			var definition = new GlobalSymbolSearch.SymbolDefinition() { Symbol = identity, Kind = CodeMapLinkKind.References };
			return new SearchTarget[] { new SearchTarget() { Filter = definition, Kind = Request.Node.GetKind(), Name = Request.Resolved.GetName() } };
		}

		protected override RenameSession BuildResults()
		{
			var results = new RenameSession();
			SearchTarget[] targets = BuildTargets();
			if (targets != null)
			{
				for (int i = 0; i < targets.Length; i++)
				{
					GlobalSymbolSearch.SymbolGroup group = targets[i].Filter.CreateGroup(null);
					var search = new GlobalSymbolSearch(Context.ParserBackend, Context.Host.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] { group });
					// An incomplete query means the search was cancelled, so the whole result is
					// discarded rather than returned partly filled.
					if (!ExecuteQuery(search).IsComplete)
						return null;
					results.AddReferences(targets[i].Name, Request.Text, targets[i].Kind, group.Results.Select(match => match.Symbol.Resolve()), mbLegacyStatusBar);
				}
			}
			return results;
		}

		/// <summary>
		/// Polls the query in batches bounded by the GoToDefinition timeout. After each incomplete
		/// batch, cancellation is checked without blocking; otherwise the latest progress is
		/// published to Result so a waiting caller can show it. The last progress is returned and
		/// its IsComplete tells the caller whether the query finished.
		/// </summary>
		protected GlobalSymbolSearch.SearchProgress ExecuteQuery(GlobalSymbolSearch search)
		{
			while (true)
			{
				GlobalSymbolSearch.SearchProgress progress = search.GetNextResult(Context.Host.Settings.Indexing.Search.GoToDefinitionTimeout);
				if (progress.IsComplete)
					return progress;
				if (CancelEvent.WaitOne(0, false))
				{
					search.Cancel();
					return progress;
				}
				lock (SyncRoot)
					Result.Response = progress;
			}
		}

		/// <summary>
		/// One query to run: the symbol filter with its link kind, plus the kind and name its
		/// matches are recorded under.
		/// </summary>
		public struct SearchTarget
		{
			public GlobalSymbolSearch.SymbolDefinition Filter;
			public SymbolKind Kind;
			public string Name;

			public SearchTarget(CallGraph.BlockData.BlockInfo.LinkedSymbol link, CallGraph.IdentifierName name)
			{
				Filter = new GlobalSymbolSearch.SymbolDefinition() { Symbol = new GraphModel.NodeIdentity() { Key = name.Key }, Kind = CodeMapLinkKind.References };
				Kind = link.Kind;
				Name = name.GetName();
			}
		}
	}

	/// <summary>
	/// Chosen for macros: the same single target as ReferenceSearch, but asking for Calls links.
	/// </summary>
	class DirectReferenceSearch : ReferenceSearch
	{
		public DirectReferenceSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry)
			: base(session, entry)
		{
		}

		protected override SearchTarget[] BuildTargets()
		{
			SearchTarget[] targets = base.BuildTargets();
			// The base builds exactly one target, so only index 0 needs changing.
			if (targets != null)
				targets[0].Filter.Kind = CodeMapLinkKind.Calls;
			return targets;
		}
	}

	/// <summary>
	/// Collects the symbol with every base and derived type reachable from it, then searches
	/// references, or definitions when fromSymbol is set, for each.
	/// </summary>
	class InheritanceSearch : ReferenceSearch
	{
		bool fromSymbol;

		public InheritanceSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry, bool fromSymbol = false)
			: base(session, entry)
		{
			this.fromSymbol = fromSymbol;
		}

		protected override SearchTarget[] BuildTargets()
		{
			GraphModel.NodeIdentity root = Request.Resolved.ToIdentity();
			var visited = new Dictionary<string, GraphModel.NodeIdentity>();
			var queue = new Queue<GraphModel.NodeIdentity>();
			queue.Enqueue(root);
			while (queue.Count > 0)
			{
				GraphModel.NodeIdentity node = queue.Dequeue();
				// visited is keyed by node key, so each node is expanded once even where the
				// hierarchy meets itself; each expansion runs one BaseTypes and one DerivedTypes
				// query.
				if (!visited.ContainsKey(node.Key))
				{
					visited[node.Key] = node;
					for (int pass = 0; pass < 2; pass++)
					{
						var definition = new GlobalSymbolSearch.SymbolDefinition();
						definition.Symbol = node;
						definition.Kind = pass == 0 ? CodeMapLinkKind.BaseTypes : CodeMapLinkKind.DerivedTypes;
						GlobalSymbolSearch.SymbolGroup group = definition.CreateGroup(null);
						var search = new GlobalSymbolSearch(Context.ParserBackend, Context.Host.Settings.Indexing.Search.FindReferencesScope, new GlobalSymbolSearch.SymbolGroup[] { group });
						if (!ExecuteQuery(search).IsComplete)
							return null;
						if (group.Results != null)
						{
							foreach (GlobalSymbolSearch.SymbolMatch match in group.Results)
								queue.Enqueue(match.Symbol.GetIdentity());
						}
					}
				}
			}

			// Nodes sharing a signature collapse into one target, the last one enumerated winning.
			var unique = new Dictionary<string, GraphModel.NodeIdentity>();
			foreach (GraphModel.NodeIdentity node in visited.Values)
				unique[node.GetSignature()] = node;
			// Every target keeps the kind of the original request, whatever the node's own kind.
			return unique.Values.Select(CreateTarget).ToArray();
		}

		SearchTarget CreateTarget(GraphModel.NodeIdentity node)
		{
			return new SearchTarget()
			{
				Filter = new GlobalSymbolSearch.SymbolDefinition() { Symbol = node, Kind = fromSymbol ? CodeMapLinkKind.Definitions : CodeMapLinkKind.References },
				Kind = Request.Node.GetKind(),
				Name = node.GetName()
			};
		}
	}

	/// <summary>
	/// Chosen for classes and structs: searches references to the type plus each constructor and
	/// destructor linked from its block in a fresh parse of the document.
	/// </summary>
	class MemberReferenceSearch : ReferenceSearch
	{
		public MemberReferenceSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry)
			: base(session, entry)
		{
		}

		protected override SearchTarget[] BuildTargets()
		{
			var targets = new List<SearchTarget>();
			// The reparse lease is held while targets are built and disposed on leaving the using
			// block; a null lease or missing graph parts leave targets empty.
			using (IndexSession.IndexLease lease = Context.ReparseDocument(null, null, false, true))
			{
				FixItAnalysis analysis = lease?.Session?.Source;
				if (analysis != null && analysis.Graph != null && analysis.Graph.Identifiers != null && analysis.Graph.Blocks != null)
				{
					uint key = FindSymbolKey(analysis);
					if (key != uint.MaxValue)
					{
						CallGraph.IdentifierName name;
						if (analysis.Graph.Identifiers.TryGetValue(key, out name))
						{
							targets.Clear();
							targets.Add(new SearchTarget()
							{
								Filter = new GlobalSymbolSearch.SymbolDefinition() { Symbol = new GraphModel.NodeIdentity() { Key = name.Key }, Kind = CodeMapLinkKind.References },
								Kind = Request.Node.GetKind(),
								Name = Request.Resolved.GetName()
							});
						}

						CallGraph.BlockData.BlockInfo block;
						if (analysis.Graph.Blocks.Entries.TryGetValue(key, out block) && block.Links != null)
						{
							foreach (CallGraph.BlockData.BlockInfo.LinkedSymbol link in block.Links)
							{
								if (link.Kind == SymbolKind.Constructor || link.Kind == SymbolKind.Destructor)
								{
									if (analysis.Graph.Identifiers.TryGetValue(link.Id, out name))
										targets.Add(new SearchTarget(link, name));
								}
							}
						}
					}
				}

				// When nothing was found in the parsed graph, falls back to the single target
				// built by ReferenceSearch.
				if (targets.Count == 0)
					return base.BuildTargets();
				return targets.ToArray();
			}
		}

		/// <summary>
		/// Linear scan for the graph identifier whose key equals the requested symbol's key;
		/// uint.MaxValue means not found.
		/// </summary>
		protected virtual uint FindSymbolKey(FixItAnalysis analysis)
		{
			uint key = uint.MaxValue;
			foreach (KeyValuePair<uint, CallGraph.IdentifierName> pair in analysis.Graph.Identifiers)
			{
				if (pair.Value.Key == Request.Resolved.Key)
				{
					key = pair.Key;
					break;
				}
			}
			return key;
		}
	}

	/// <summary>
	/// Chosen for constructors and destructors: redirects the key to the block that links the
	/// member, so MemberReferenceSearch then searches that block's identifier together with all its
	/// constructors and destructors.
	/// </summary>
	class OverloadReferenceSearch : MemberReferenceSearch
	{
		public OverloadReferenceSearch(SourceFileSession session, CodeSpanResolver.SpanEntry entry)
			: base(session, entry)
		{
		}

		protected override uint FindSymbolKey(FixItAnalysis analysis)
		{
			uint key = base.FindSymbolKey(analysis);
			if (key == uint.MaxValue)
				return key;

			// Returns the first block whose links contain the member's id; if none does,
			// uint.MaxValue makes the caller fall back.
			foreach (KeyValuePair<uint, CallGraph.BlockData.BlockInfo> pair in analysis.Graph.Blocks.Entries)
			{
				if (pair.Value.Links != null)
				{
					CallGraph.BlockData.BlockInfo.LinkedSymbol[] links = pair.Value.Links;
					for (int i = 0; i < links.Length; i++)
					{
						if (links[i].Id == key)
							return pair.Key;
					}
				}
			}
			return uint.MaxValue;
		}
	}

	/// <summary>
	/// Snapshot given to callers; being a struct, each WaitForResult return is a copy unaffected by
	/// later updates.
	/// </summary>
	public struct SearchOutcome
	{
		public bool Succeeded;
		public RenameSession Results;
		public GlobalSymbolSearch.SearchProgress Response;
		public Exception Error;
	}
}
