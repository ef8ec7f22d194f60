/*
 * Builds a display tree of outline nodes for one source file. The constructor either wraps the
 * parser's outline nodes as they are or, when MergeStatements is set and statement ranges are
 * given, interleaves statement blocks among them through OutlineMerger. It then splices include
 * and define directives in by line through NodeInserter. Finally, when GroupByScope is set, it
 * collapses runs of siblings that share an extra qualifying scope under one group node. The steps
 * run in that order, so directives are placed before grouping and can end up inside groups.
 */
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MeldeTia.Tools;

public partial class OutlineTree
{
	/// <summary>
	/// Holds one cursor into the blocks sorted by start, and every recursive pass shares it. Blocks
	/// are consumed strictly in order and each is used at most once; a block the cursor passes
	/// without adding it is dropped.
	/// </summary>
	class OutlineMerger
	{
		private Statement[] _NodesByStart;
		private int _CurrentRealNodeIndex;
		private IProjectWriter _Log;

		public OutlineMerger(IProjectWriter log, Statement[] ranges)
		{
			_Log = log;
			var coordinateComparer = new ByPositionComparer();
			// Blocks are ordered by u ascending, with ties broken by p descending, comparing only
			// Coordinates; the passes below depend on this order as they advance the cursor.
			_NodesByStart = ranges.EnsureNotNull().OrderBy(r => r.u, coordinateComparer).ThenByDescending(r => r.p, coordinateComparer).ToArray();
			if (_Log != null)
				_Log.Write(LogLevel2.OutlineMerging,"Merging outline trees");
		}

		/// <summary>
		/// Peeks at the cursor without moving it; a null result is treated as the end of the
		/// blocks.
		/// </summary>
		Statement CurrentRealNode { get { return _NodesByStart == null ? null : _NodesByStart.TryGet(_CurrentRealNodeIndex); } }

		/// <summary>
		/// Places outline nodes [sortedStart, sortedEnd) into tree within context and fills the
		/// gaps with blocks. Before each node, the blocks between curPos and the node's start are
		/// inserted, including one that ends exactly at that start. Blocks that overlap the node,
		/// and control blocks ending where it ends, are skipped. If the next block encloses this
		/// node and possibly the ones after it, that block becomes their parent; otherwise the node
		/// is added with its own children merged recursively. Blocks left before context.End are
		/// added last.
		/// </summary>
		public void MergeRegular(List<OutlineDocument.OutlineNode> sortedNodes, int sortedStart, int sortedEnd, List<OutlineNode> tree, TextRange context, int nestingLevel)
		{
			if (_Log != null)
				_Log.Write(LogLevel2.OutlineMerging,string.Format("Regular merge pass: {0} [{1}..{2}]", context.DisplayText, sortedStart, sortedEnd));

			using (_Log != null ? _Log.BeginScope() : null)
			{
				SourceCoordinates curPos = context.Start;
				// Recursion depth is capped at MaxNestingLevel, and deeper input aborts the whole
				// merge with an exception.
				if (nestingLevel > MaxNestingLevel)
					throw new Exception("Failed to compute augmented outline");
				for (int i = sortedStart; i < sortedEnd; i++)
				{
					var node = sortedNodes[i];
					if (_Log != null)
						_Log.Write(LogLevel2.OutlineMerging,string.Format("Processing outline node #{0} - {1} ({2} .. {3})", i, node, node.Location.Start.OneBasedText, node.Location.End.OneBasedText));
					AddRealNodesBetweenFileBoundaries(curPos, node.Location.Start, tree, "Inserting blocks before the node...", true);
					if (_Log != null)
						_Log.Write(LogLevel2.OutlineMerging,"Skipping overlapping blocks...");

					while (CurrentRealNode != null)
					{
						var thisBlock = CurrentRealNode;
						if (RangeExtensions.IsOverlapping(thisBlock.x.Compare(node.Location.Range)))
						{
							if (_Log != null)
								_Log.Write(LogLevel2.OutlineMerging,string.Format("Skipping block {0} because it overlaps {1}", CurrentRealNode, node.Location.Range.DisplayText));
							NextNode();
							continue;
						}

						var cb = CurrentRealNode as Statement.ControlStatement;
						if (cb != null && cb.p.Coordinates == node.Location.End)
						{
							if (_Log != null)
								_Log.Write(LogLevel2.OutlineMerging,string.Format("Skipping block {0} because it's a curly bracket block ending at the same location as {1}", CurrentRealNode, node));
							NextNode();
							continue;
						}
						break;
					}

					if (CurrentRealNode != null && CurrentRealNode.u.Coordinates < context.End)
					{
						int k;
						// k stops at the first node the block does not contain. For example, if
						// the block contains nodes i and i+1 but not i+2, k is i+2 and both nodes
						// go under the block.
						for (k = i; k < sortedEnd; k++)
							if (!CurrentRealNode.x.Contains(sortedNodes[k].Location.Range)) break;
						if (k > i)
						{
							if (_Log != null)
								_Log.Write(LogLevel2.OutlineMerging,string.Format("{0} nodes starting from {1} are fully enclosed in {2}", k - i, sortedNodes[i], CurrentRealNode.x.DisplayText));
							var newNode = AddRealNodeToTree(tree, NextNode());
							MergeRegular(sortedNodes, i, k, newNode.Children, newNode.Range, nestingLevel + 1);

							// The for loop's increment then moves i to k, the first node outside
							// the block.
							i = k - 1;
							curPos = newNode.Range.End;
							continue;
						}
					}

					var actualNode = new OutlineItemNode(sortedNodes[i]);
					MergeRegular(actualNode.Item.Children, 0, actualNode.Item.Children.Count, actualNode.Children, actualNode.Range, nestingLevel + 1);
					tree.Add(actualNode);
					curPos = actualNode.Item.Location.End;
				}
				AddRealNodesBetweenFileBoundaries(curPos, context.End, tree,"Inserting blocks after last node...", false);
			}
		}

		/// <summary>
		/// Adds the blocks lying between curPos and newPos to tree, each with its nested blocks.
		/// Blocks starting before curPos are consumed and lost. The scan stops at the first block
		/// that starts at or after newPos or ends past it. A block ending exactly at newPos is
		/// consumed, and is added only when alsoAddPartiallyEnclosedBlocks is set.
		/// </summary>
		void AddRealNodesBetweenFileBoundaries(SourceCoordinates curPos, SourceCoordinates newPos, List<OutlineNode> tree, string logMessage, bool alsoAddPartiallyEnclosedBlocks = false, int nestingLevel = 0)
		{
			if (_Log != null)
				_Log.Write(LogLevel2.OutlineMerging,"Leaf merge pass for " + curPos.OneBasedText + " .. " + newPos.OneBasedText);

			using (_Log != null ? _Log.BeginScope() : null)
			{
				if (_Log != null)
					_Log.Write(LogLevel2.OutlineMerging,"Skipping blocks before " + curPos.OneBasedText + "...");
				while (CurrentRealNode != null && CurrentRealNode.u.Coordinates < curPos)
					NextNode();
				while (true)
				{
					var actualNode = CurrentRealNode;
					if (_Log != null)
						_Log.Write(LogLevel2.OutlineMerging,string.Format("Checking {0} within leaf context ({1} .. {2})...", actualNode, curPos.OneBasedText, newPos.OneBasedText));
					if (actualNode == null || actualNode.u.Coordinates >= newPos || actualNode.p.Coordinates > newPos)
					{
						if (_Log != null)
							_Log.Write(LogLevel2.OutlineMerging,"Reached end: " + (actualNode?.ToString() ?? "(end)"));
						break;
					}
					NextNode();
					if (actualNode.p.Coordinates < newPos || (alsoAddPartiallyEnclosedBlocks && actualNode.p.Coordinates == newPos))
					{
						if (_Log != null)
							_Log.Write(LogLevel2.OutlineMerging,string.Format("Inserting {0} recursively", actualNode));
						var wrapper = AddRealNodeToTree(tree, actualNode);
						// Nested blocks come next in the sorted order, so recursing over this
						// block's own span collects them as its children before the scan goes on.
						AddRealNodesBetweenFileBoundaries(actualNode.u.Coordinates, actualNode.p.Coordinates, wrapper.Children, "recursing", true, nestingLevel + 1);
					}
					else
						if (_Log != null)
							_Log.Write(LogLevel2.OutlineMerging,"Block stretches beyond end. Skipping.");
				}
			}
		}

		private BlockNode AddRealNodeToTree(List<OutlineNode> tree, Statement node)
		{
			var rv = new BlockNode(node);
			tree.Add(rv);
			return rv;
		}

		/// <summary>
		/// Returns the block under the cursor and advances past it, even at the end, where it
		/// returns null.
		/// </summary>
		private Statement NextNode()
		{
			var rv = _NodesByStart == null ? null : _NodesByStart.TryGet(_CurrentRealNodeIndex++);
			if (_Log != null)
				_Log.Write(LogLevel2.OutlineMerging,"***BLK=" + _CurrentRealNodeIndex + " " + (rv?.ToString() ?? "(end)"));
			return rv;
		}
	}
	const int MaxNestingLevel = 1000;
	public readonly ProcessingFlags Options;
	public readonly List<OutlineNode> Roots = new List<OutlineNode>();
	public OutlineTree(OutlineDocument outline, Statement[] ranges, Outliner.IncludeDirective[] includes, Outliner.DefineDirective[] locals, ProcessingFlags options, IProjectWriter log = null)
	{
		// The merger's root context spans (0,0) to (Int32.MaxValue, Int32.MaxValue), so no block
		// is cut off at the file level.
		Options = options;
		//Perform a mergesort-like algorithm - scan both lists, inserting nodes from one of them between nodes of another one

		if (ranges == null || 0 == (options & ProcessingFlags.MergeStatements))
			MergeRegularOutlineTree(outline.Nodes, Roots);
		else
			new OutlineMerger(log, ranges).MergeRegular(outline.Nodes.ToList(), 0, outline.Nodes.Length, Roots, new TextRange(new SourceCoordinates(0, 0), new SourceCoordinates(Int32.MaxValue, Int32.MaxValue)), 0);

		if (includes != null && (options & ProcessingFlags.ShowIncludes) != 0)
			new NodeInserter<Outliner.IncludeDirective>(includes, i => new IncludeNode(i)).InsertInto(Roots);

		if (locals != null && (options & ProcessingFlags.ShowDefines) != 0)
			new NodeInserter<Outliner.DefineDirective>(locals.Where(l => l.Block == null).ToArray(), l => new RangeNode(l)).InsertInto(Roots);

		if ((options & ProcessingFlags.GroupByScope) != 0)
			GroupNodesByScope(Roots, null, log);
	}

	/// <summary>
	/// Works bottom-up: children are grouped first, each using the scope of its own item, or the
	/// inherited scope for non-item nodes. Each item with a qualifying scope beyond curScope then
	/// starts a run. Later items with the same extra scope extend the run, and non-item nodes
	/// between them are skipped over but swallowed into the group; the first differing item ends
	/// it. For example, items at 0 and 2 with an include at 1 become one GroupNode2 that replaces
	/// positions 0 to 2.
	/// </summary>
	void GroupNodesByScope(List<OutlineNode> nodes, ScopeName curScope, IProjectWriter log)
	{
		if (log != null)
			log.Write(LogLevel2.ScopeGrouping, string.Format("Grouping nodes within '{0}' by scope...", curScope));
		foreach (var node in nodes)
			GroupNodesByScope(node.Children, (node as OutlineItemNode)?.Item?.Scope ?? curScope, log);

		using (log != null ? log.BeginScope() : null)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				var cur = nodes[i] as OutlineItemNode;
				if (cur == null)
					continue;

				var externalScope = cur.GetQualifyingScope(curScope);
				if (externalScope == null)
					continue;
				if (log != null)
					log.Write(LogLevel2.ScopeGrouping, string.Format("{0} got extra '{1}' scope. Checking subsequent nodes...", cur.Item.Scope, externalScope));
				int lastMatchingCandidate = -1;
				int matchingCount = 1;
				for (int j = i + 1; j < nodes.Count; j++)
				{
					var candidate = nodes[j] as OutlineItemNode;
					if (candidate == null)
						continue;
					var candidateScope = candidate.GetQualifyingScope(curScope);
					if (candidateScope == externalScope)
					{
						if (log != null)
							log.Write(LogLevel2.ScopeGrouping, string.Format("{0}: extra scope '{1} matches", candidate.Item.Scope, candidateScope));
						lastMatchingCandidate = j;
						matchingCount++;
					}
					else
					{
						if (log != null)
							log.Write(LogLevel2.ScopeGrouping, string.Format("{0}: extra scope '{1} doesn't match", candidate.Item.Scope, candidateScope));
						break;
					}
				}

				if (matchingCount < 2)
					continue;

				var wrapper = new GroupNode2(externalScope, nodes, i, lastMatchingCandidate);
				if (log != null)
					log.Write(LogLevel2.ScopeGrouping, string.Format("Inserting a node for '{0}' with {1} children instead of {2}", wrapper.Scope, lastMatchingCandidate - i + 1, cur.Item.Scope));

				// After the replacement the loop continues at i+1, past the new group.
				nodes.RemoveRange(i, lastMatchingCandidate - i + 1);
				nodes.Insert(i, wrapper);
			}
		}
	}

	public void Dump(StringWriter writer)
	{
		foreach (var node in Roots)
			node.WriteTree(writer, 0);
	}

	public abstract class OutlineNode
	{
		public abstract TextRange Range { get; }
		public List<OutlineNode> Children = new List<OutlineNode>();
		public virtual TextRange GetRangeFor(Direction direction)
		{
			return Range;
		}
		public override string ToString()
		{
			return Describe(new DescribeOptions { Detailed = true });
		}
		public void WriteTree(StringWriter writer, int depth)
		{
			// Indents four spaces per level and uses default options, giving the compact
			// description rather than ToString's detailed one.
			writer.WriteLine(new string(' ', depth * 4) + Describe(default(DescribeOptions)) + " (" + this.Range.DisplayText + "))");
			foreach (var i in Children)
				i.WriteTree(writer, depth + 1);
		}
		public abstract string Describe(DescribeOptions options);
		public abstract string Label { get; }
	}
	public class IncludeNode : OutlineNode
	{
		public readonly Outliner.IncludeDirective Include;
		public IncludeNode(Outliner.IncludeDirective include)
		{
			Include = include;
		}
		public override string Describe(DescribeOptions options)
		{
			return Include.ToString();
		}
		public override TextRange Range
		{
			// A single-line range from column 0 to the directive's Length on its Line.
			get { return new TextRange(new SourceCoordinates(Include.Line, 0), new SourceCoordinates(Include.Line, Include.Length)); }
		}
		public override string Label
		{
			get { return "#include " + Include.IncludePath; }
		}
	}

	/// <summary>
	/// Plain path: wraps each outline node and its children recursively, without statement blocks.
	/// </summary>
	static void MergeRegularOutlineTree(IEnumerable<OutlineDocument.OutlineNode> nodeStarts, List<OutlineNode> rv)
	{
		foreach (var e in nodeStarts)
		{
			var wrapper = new OutlineItemNode(e);
			MergeRegularOutlineTree(wrapper.Item.Children, wrapper.Children);
			rv.Add(wrapper);
		}
	}

	/// <summary>
	/// Compares positions by Coordinates alone.
	/// </summary>
	class ByPositionComparer : IComparer<SourcePosition2>
	{
		public int Compare(SourcePosition2 a, SourcePosition2 b)
		{
			if (a.Coordinates == b.Coordinates)
				return 0;
			else if (a.Coordinates < b.Coordinates)
				return -1;
			else
				return 1;
		}
	}

	/// <summary>
	/// Splices directives into a node tree by line, in the order given. The cursor is shared across
	/// recursive calls, so each directive is placed once.
	/// </summary>
	class NodeInserter<Ty> where Ty : Outliner.ILineDirective
	{
		Ty[] _Ranges;
		int _CurrentRangeIndex;
		Func<Ty, OutlineNode> _Wrapper;
		public NodeInserter(Ty[] ranges, Func<Ty, OutlineNode> wrapper)
		{
			_Ranges = ranges;
			_Wrapper = wrapper;
		}

		/// <summary>
		/// A directive whose line precedes a node's start line is inserted before it, and the next
		/// iteration revisits the same node. A directive before the node's end line triggers a
		/// recursion into the children; afterwards, directives up to and including the end line are
		/// appended to the node. A directive exactly on a node's end line, with none inside before
		/// it, passes on to the next sibling. Only the outermost call appends leftovers, so nested
		/// calls return them to their parent.
		/// </summary>
		internal void InsertInto(List<OutlineNode> nodes, int depth = 0)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				if (_CurrentRangeIndex >= _Ranges.Length)
					break;

				if (_Ranges[_CurrentRangeIndex].Line < nodes[i].Range.Start.Line)
					nodes.Insert(i, _Wrapper(_Ranges[_CurrentRangeIndex++]));
				else if (_Ranges[_CurrentRangeIndex].Line < nodes[i].Range.End.Line)
				{
					InsertInto(nodes[i].Children, depth + 1);
					while (_CurrentRangeIndex < _Ranges.Length && _Ranges[_CurrentRangeIndex].Line <= nodes[i].Range.End.Line)
						nodes[i].Children.Add(_Wrapper(_Ranges[_CurrentRangeIndex++]));
				}
			}
			if (depth == 0)
				while (_CurrentRangeIndex < _Ranges.Length)
					nodes.Add(_Wrapper(_Ranges[_CurrentRangeIndex++]));
		}
	}

	/// <summary>
	/// Context is readonly and is set only by the constructor; an object initializer, as in
	/// ToString, leaves it at its default.
	/// </summary>
	public struct DescribeOptions
	{
		public readonly ContextInfo Context;
		public bool Detailed;
		public bool Brief;
		public DescribeOptions(ContextInfo context, bool detailed, bool brief)
		{
			this.Context = context;
			this.Brief = brief;
			this.Detailed = detailed;
		}
	}
}
