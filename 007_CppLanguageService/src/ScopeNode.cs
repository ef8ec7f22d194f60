/*
 * Represents one scope in a chain linked through Next and Previous, and lazily computes boundary
 * positions of entities in that scope's file. BuildChain creates one node per given parameter in
 * array order, optionally followed by a global-scope node for a file path. ResolveBoundaries
 * parses the file and selects a block: the top-level block when Source.b is null, otherwise the
 * block matched through Source.b. It then collects start and end positions of the ranges linked to
 * that block and caches them with the enclosing range.
 */
using System;
using System.Collections.Generic;

internal class ScopeNode
{
	private List<Boundary> boundaries;
	public ScopeNode Next;
	public ScopeNode Previous;
	public readonly StubSignature.Parameter Source;
	/// <summary>
	/// range keeps this initial value unless ResolveBoundaries finds a candidate range.
	/// </summary>
	private CallGraph.EntityRangeBlock.EntityRange range = new CallGraph.EntityRangeBlock.EntityRange(uint.MaxValue, 0, 0);

	public ScopeNode(StubSignature.Parameter source)
	{
		Source = source;
	}

	public ScopeNode(string filePath)
	{
		Source.a = "(global scope)";
		Source.c = filePath;
	}

	public KeyValuePair<List<Boundary>, CallGraph.EntityRangeBlock.EntityRange> ResolveBoundaries(SourceFileSession session, int limit)
	{
		// After the first successful call the result is cached, so the limit passed on later calls
		// has no effect.
		if (boundaries != null)
			return new KeyValuePair<List<Boundary>, CallGraph.EntityRangeBlock.EntityRange>(boundaries, range);

		string file = Source.c;
		// An empty Source.c falls back to the session's own file.
		if (string.IsNullOrEmpty(file))
			file = session.FilePath;

		JalsaVioBackend.SourceText text = session.ParserBackend.LoadSourceText(file);
		using (IndexSession index = session.ParserBackend.ParseFile(session.MasterTu, file, DeclarationFlags.Blocks | DeclarationFlags.Identifiers, text))
		{
			FixItAnalysis analysis = index != null ? index.Source : null;
			if (analysis == null || analysis.j == null || analysis.j.l == null || analysis.j.m == null || analysis.j.q == null)
				throw new Exception("Failed to parse " + session.FilePath);

			List<Boundary> result = new List<Boundary>();
			Dictionary<uint, bool> linkedIds = new Dictionary<uint, bool>();
			CallGraph.BlockData.BlockInfo block;
			if (Source.b == null)
				block = analysis.j.l.b;
			else
			{
				uint id = uint.MaxValue;
				// Takes the first entry in analysis.j.q whose g equals Source.b; if there is no
				// match, an exception is thrown below.
				foreach (KeyValuePair<uint, CallGraph.IdentifierName> entry in analysis.j.q)
				{
					if (entry.Value.g == Source.b)
					{
						id = entry.Key;
						break;
					}
				}
				if (id == uint.MaxValue)
					throw new Exception("Failed to locate '" + Source.b + "' in " + session.FilePath);
				analysis.j.l.e.TryGetValue(id, out block);
			}

			if (block.b != null)
			{
				foreach (CallGraph.BlockData.BlockInfo.LinkedSymbol symbol in block.b)
					linkedIds[symbol.b] = true;
			}

			if (Source.b != null)
			{
				foreach (CallGraph.EntityRangeBlock.EntityRange candidate in analysis.j.m.e)
				{
					// Picks the first range of the selected block whose b..a span contains
					// Source.e.
					if (candidate.d == block.c && candidate.b <= Source.e && candidate.a >= Source.e)
					{
						range = candidate;
						break;
					}
				}
			}

			bool isCompanionFile = GraphModel.s2(Source.c, session.FilePath);
			int lastEnd = 0;
			foreach (CallGraph.EntityRangeBlock.EntityRange entity in analysis.j.m.e)
			{
				// An entity is accepted only if it starts at or after the end of the previously
				// accepted one, so overlapping or nested ranges are skipped.
				if (linkedIds.ContainsKey(entity.d) && entity.b >= lastEnd)
				{
					lastEnd = entity.a;
					// For a non-global scope, entities must start at or after Source.e and, once
					// an enclosing range was found, lie inside it.
					if (Source.b == null || entity.b >= Source.e && (range.d == uint.MaxValue || entity.b >= range.b && entity.a <= range.a))
					{
						if (result.Count == 0)
						{
							// Only the first accepted entity adds a start boundary; every accepted
							// entity adds an end. When GraphModel.s2 is true for the two paths,
							// positions at or beyond limit are dropped.
							if (!isCompanionFile || entity.b < limit)
								result.Add(new Boundary { Position = entity.b, IsStart = true });
						}
						if (!isCompanionFile || entity.a < limit)
							result.Add(new Boundary { Position = entity.a, IsStart = false });
					}
				}
			}

			// Fallback: the global scope gets a single end at int.MaxValue. Otherwise, every range
			// of the block contributes its a position as a start.
			if (result.Count == 0)
			{
				if (Source.b == null)
					result.Add(new Boundary { Position = int.MaxValue, IsStart = false });
				else
				{
					foreach (CallGraph.EntityRangeBlock.EntityRange entity in analysis.j.m.e)
					{
						if (entity.d == block.c)
							result.Add(new Boundary { Position = entity.a, IsStart = true });
					}
				}
			}

			boundaries = result;
			return new KeyValuePair<List<Boundary>, CallGraph.EntityRangeBlock.EntityRange>(boundaries, range);
		}
	}

	/// <summary>
	/// Returns the head of the chain. The result is null when scopes is empty and addGlobalScope is
	/// false.
	/// </summary>
	public static ScopeNode BuildChain(StubSignature.Parameter[] scopes, bool addGlobalScope, string filePath)
	{
		ScopeNode last = null;
		ScopeNode first = null;
		foreach (StubSignature.Parameter scope in scopes)
		{
			ScopeNode node = new ScopeNode(scope);
			if (first == null)
				first = node;
			node.Previous = last;
			if (last != null)
				last.Next = node;
			last = node;
		}
		if (addGlobalScope)
		{
			ScopeNode node = new ScopeNode(filePath);
			if (first == null)
				first = node;
			node.Previous = last;
			if (last != null)
				last.Next = node;
			last = node;
		}
		return first;
	}

	public struct Boundary
	{
		public int Position;
		public bool IsStart;
	}
}
