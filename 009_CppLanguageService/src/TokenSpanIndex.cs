/*
 * Indexes the identifier tokens of a parsed source text so that a caret position can be mapped to
 * a symbol, and offers rename and implement-interface smart tags from them. The constructor
 * measures each parse node's identifier run in the text to build spans with symbols, and measures
 * each implementation site's run in the UTF-8 bytes to build stubs keyed by offset. FindSpanAt and
 * CreateSpanSuggestion share one cursor. TryLocateToken probes around the caret, SeekTo moves
 * currentIndex to a nearby span, and that span is used only if it contains the caret and stays on
 * one line. CreateQuickFix instead looks up a stub by exact offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using GalleRio;
using GalleRio.IntelliSense;

internal class TokenSpanIndex
{
	/// <summary>
	/// Holds a token, its single-line range, its identifier text and its resolved symbol;
	/// default(ResolvedSpan) means no match.
	/// </summary>
	public struct ResolvedSpan
	{
		public readonly DebugData.ParseTreeNodes.ParseNode Token;

		public readonly SourceRange Span;

		public string Text;

		public readonly DebugData.SymbolInfo Symbol;

		public ResolvedSpan(DebugData.ParseTreeNodes.ParseNode token, SourceRange span, string text, DebugData.SymbolInfo symbol)
		{
			this.Token = token;
			this.Span = span;
			this.Text = text;
			this.Symbol = symbol;
		}

		public override string ToString()
		{
			return string.Format("{0}: {1} = {2}", this.Text, this.Token.GetKind(), this.Symbol.GetFullName());
		}
	}

	/// <summary>
	/// Pairs an implementation site with the identifier text read at its offset.
	/// </summary>
	public struct ImplementStub
	{
		public readonly DebugData.ParseTreeNodes.ImplementationSite Site;

		public readonly string Identifier;

		public ImplementStub(DebugData.ParseTreeNodes.ImplementationSite site, string identifier)
		{
			this.Site = site;
			this.Identifier = identifier;
		}

		public override string ToString()
		{
			return "(Implement " + Identifier + ")";
		}
	}

	/// <summary>
	/// Records which probe in TryLocateToken resolved: the caret itself, one character before it,
	/// or one after it.
	/// </summary>
	private enum CaretSide
	{
		AtCaret = 0,
		BeforeCaret = 1,
		AfterCaret = 2
	}

	private SourceCoordinates lastPosition;

	/// <summary>
	/// This cursor into spans is kept between calls, so SeekTo walks from the last match instead of
	/// from the start.
	/// </summary>
	private int currentIndex;

	private readonly SourceInsights insights;

	private List<ResolvedSpan> spans = new List<ResolvedSpan>();

	/// <summary>
	/// Keyed by byte offset; a later site at the same offset overwrites the earlier one.
	/// </summary>
	private Dictionary<int, ImplementStub> stubs = new Dictionary<int, ImplementStub>();

	public TokenSpanIndex(SourceText doc, DebugData parse, SourceInsights sd)
	{
		insights = sd;
		List<PairUtilities.Pair<int, DebugData.ParseTreeNodes.ParseNode>> list = new List<PairUtilities.Pair<int, DebugData.ParseTreeNodes.ParseNode>>();
		foreach (DebugData.ParseTreeNodes.ParseNode e_constructor in parse.ParseTree.Nodes)
		{
			list.Add(new PairUtilities.Pair<int, DebugData.ParseTreeNodes.ParseNode>(e_constructor.Offset, e_constructor));
		}
		int length = doc.Text.Length;
		foreach (PairUtilities.Pair<KeyValuePair<SourceCoordinates, int>, DebugData.ParseTreeNodes.ParseNode> item in PairUtilities.MapToCoordinates<DebugData.ParseTreeNodes.ParseNode>(doc, list))
		{
			int value = item.First.Value;
			// A node whose offset is at or past the end of the text, or that starts on a
			// non-identifier character, gets no span.
			if (value >= length)
			{
				continue;
			}
			int value2 = value;
			while (value2 < length && CharClassifier.IsIdentifierChar(doc.Text[value2]))
			{
				value2++;
			}
			int num = value2 - value;
			if (num == 0)
			{
				continue;
			}
			DebugData.SymbolInfo value3;
			// A Builtin node with SymbolId uint.MaxValue is not looked up in parse.Symbols; its
			// symbol is built from the token text instead. Any other node without a symbol entry
			// is dropped.
			if (item.Second.GetKind() == SymbolKind.Builtin && item.Second.SymbolId == uint.MaxValue)
			{
				value3 = new DebugData.SymbolInfo(doc.Text.Substring(value, num));
			}
			else if (!parse.Symbols.TryGetValue(item.Second.SymbolId, out value3))
			{
				continue;
			}
			// The range covers only the identifier run, so a 5-character name ends five characters
			// later on the same line.
			SourceRange span = new SourceRange(item.First.Key, item.First.Key + new TextDelta
			{
				Lines = 0,
				Chars = num
			});
			spans.Add(new ResolvedSpan(item.Second, span, doc.Text.Substring(value, num), value3));
		}
		foreach (DebugData.ParseTreeNodes.ImplementationSite item2 in parse.ParseTree.Sites)
		{
			int num2 = item2.Offset;
			if (num2 >= doc.Bytes.Length)
			{
				continue;
			}
			int num3 = num2;
			// Sites are measured over raw bytes cast to char, and the identifier is decoded as
			// UTF-8 from that byte run.
			while (num3 < doc.Bytes.Length && CharClassifier.IsIdentifierChar((char)doc.Bytes[num3]))
			{
				num3++;
			}
			int num4 = num3 - num2;
			if (num4 != 0)
			{
				stubs[item2.Offset] = new ImplementStub(item2, Encoding.UTF8.GetString(doc.Bytes, num2, num4));
			}
		}
	}

	/// <summary>
	/// Tries the caret, then one character left, then one right, and records in side which probe
	/// resolved. The ±1 shifts it applies are undone on every path.
	/// </summary>
	private bool TryLocateToken(ref SourceCoordinates position, out CaretSide side)
	{
		side = CaretSide.AtCaret;
		if (this.insights.TryResolve(ref position, AdornmentSet.ParseOptions.None))
		{
			return true;
		}
		if (position.CharOffset > 0)
		{
			position.CharOffset--;
			if (this.insights.TryResolve(ref position, AdornmentSet.ParseOptions.None))
			{
				side = CaretSide.BeforeCaret;
				position.CharOffset++;
				return true;
			}
			position.CharOffset++;
		}
		position.CharOffset++;
		if (this.insights.TryResolve(ref position, AdornmentSet.ParseOptions.None))
		{
			side = CaretSide.AfterCaret;
			position.CharOffset--;
			return true;
		}
		position.CharOffset--;
		return false;
	}

	private void SeekTo(SourceCoordinates position)
	{
		// An out-of-range cursor restarts at the first span. Callers check spans.Count first,
		// because spans[0] needs a non-empty list.
		if (currentIndex < 0 || currentIndex >= spans.Count)
		{
			currentIndex = 0;
			lastPosition = new SourceCoordinates(0, 0);
		}
		// Steps backward while the position precedes the current span and forward while it follows
		// it, which expects spans in ascending order. It can stop on a neighbour that does not
		// contain the position, so callers check again.
		if (position < spans[currentIndex].Span.Start)
		{
			while (position < spans[currentIndex].Span.Start && currentIndex > 0)
			{
				currentIndex--;
			}
		}
		else
		{
			if (!(position > spans[currentIndex].Span.End))
			{
				return;
			}
			while (position > spans[currentIndex].Span.End && currentIndex < spans.Count - 1)
			{
				currentIndex++;
			}
		}
	}

	internal ResolvedSpan FindSpanAt(ITextBuffer tv, SourceFileSession buffer, SourceCoordinates coords)
	{
		if (spans.Count == 0)
		{
			return default(ResolvedSpan);
		}
		SourceCoordinates refPos = coords;
		if (!TryLocateToken(ref refPos, out var _))
		{
			return default(ResolvedSpan);
		}
		SeekTo(refPos);
		SourceRange span = spans[currentIndex].Span;
		if (!span.IsValid())
		{
			return default(ResolvedSpan);
		}
		// SeekTo may stop on a neighbouring span, so containment and the single-line rule are
		// checked here.
		if (refPos < span.Start || refPos > span.End)
		{
			return default(ResolvedSpan);
		}
		if (span.End.Line != span.Start.Line)
		{
			return default(ResolvedSpan);
		}
		return spans[currentIndex];
	}

	internal ISmartTagSession CreateSpanSuggestion(ITextBuffer tv, SourceFileSession buffer, TextChange change, out FlatSpan attr_span)
	{
		attr_span = default(FlatSpan);
		if (spans.Count == 0)
		{
			return null;
		}
		// Only edits confined to one line are considered.
		if (change.Start.Line != change.NewEnd.Line || change.Start.Line != change.OldEnd.Line)
		{
			return null;
		}
		SourceCoordinates refPos = change.Start;
		if (!TryLocateToken(ref refPos, out var drift))
		{
			return null;
		}
		SeekTo(refPos);
		SourceRange span = spans[currentIndex].Span;
		if (!span.IsValid())
		{
			return null;
		}
		if (refPos < span.Start || refPos > span.End)
		{
			return null;
		}
		if (span.End.Line != span.Start.Line)
		{
			return null;
		}
		DebugData.ParseTreeNodes.ParseNode constructor = spans[currentIndex].Token;
		if (constructor.IsReadOnly())
		{
			return null;
		}
		// num is the token length, num2 is the net number of characters the edit added (negative
		// for deletions), and num3 is the caret's offset into the token.
		int num = span.End.CharOffset - span.Start.CharOffset;
		int num2 = change.NewEnd.CharOffset - change.OldEnd.CharOffset;
		int num3 = refPos.CharOffset - span.Start.CharOffset;
		if (num3 < 0)
		{
			return null;
		}
		// With the caret at the token's end, the position just before the change must resolve at
		// its own place (AtCaret), not through a probe.
		if (num3 == num)
		{
			SourceCoordinates pos = change.Start + new TextDelta
			{
				Lines = 0,
				Chars = -1
			};
			if (!TryLocateToken(ref pos, out var side) || side != CaretSide.AtCaret)
			{
				return null;
			}
		}
		else if (num3 == 0)
		{
			// With the caret at the token's start, a match found only by probing left is rejected,
			// and the character before must map to a valid coordinate.
			if (drift == CaretSide.BeforeCaret)
			{
				return null;
			}
			if (!insights.MapSourceCoordinates(refPos + new TextDelta
			{
				Lines = 0,
				Chars = -1
			}, AdornmentSet.ParseOptions.None).Valid)
			{
				return null;
			}
		}
		// A probed match counts only at the matching edge: a left probe needs the caret at the
		// token's end, and a right probe needs it at the token's start.
		switch (drift)
		{
		case CaretSide.BeforeCaret:
			if (num3 != num)
			{
				return null;
			}
			break;
		case CaretSide.AfterCaret:
			if (num3 != 0)
			{
				return null;
			}
			break;
		}
		// At the token's end, an edit that adds no characters gives no tag.
		if (refPos == span.End && num2 <= 0)
		{
			return null;
		}
		// The tag starts at the token start and spans the new length. Typing one character after a
		// 5-character token gives num3 = 5, num2 = 1 and a 6-character range.
		SourceCoordinates coords = change.Start + new TextDelta
		{
			Lines = 0,
			Chars = -num3
		};
		RenameSmartTag renameTag = new RenameSmartTag(spans[currentIndex], tv, buffer, coords, num + num2);
		// No tag is offered when the resulting name equals the original.
		if (renameTag.IsUnchanged)
		{
			return null;
		}
		attr_span = renameTag.Span;
		return renameTag;
	}

	public ISmartTagResolver CreateQuickFix(ITextBuffer tv, IVsTextView view, SourceFileSession buffer, SourceCoordinates srcPos, out FlatSpan attr_span)
	{
		int num = insights.GetOffset(srcPos, AdornmentSet.ParseOptions.None);
		attr_span = default(FlatSpan);
		if (num == -1)
		{
			return null;
		}
		// A stub matches only at the exact offset of its site's identifier start.
		if (stubs.TryGetValue(num, out var value))
		{
			if (insights.rdbInfo == null || insights.rdbInfo.Jumps == null)
			{
				return null;
			}
			// The ids in MissingMethods are passed to q1 together with GetSymbol, which reads each
			// one from rdbInfo.
			DebugData.SymbolInfo[] symbols = CollectionHelpers.q1<uint, DebugData.SymbolInfo>(value.Site.MissingMethods, new CollectionHelpers.Projection<uint, DebugData.SymbolInfo>(GetSymbol));
			DebugData.LineTable.LineRange r = insights.rdbInfo.FindScope(num);
			if (!r.IsValid())
			{
				return null;
			}
			// The enclosing scope must be a class kind with a named symbol, and that symbol is
			// passed to the tag.
			if (!CodeQueries.IsClassKind(insights.rdbInfo.GetFunction(r.ScopeId).Kind))
			{
				return null;
			}
			DebugData.SymbolInfo w = insights.rdbInfo.GetSymbol(r.ScopeId);
			if (w.Name == null)
			{
				return null;
			}
			// The highlighted range covers the identifier's character count, starting at srcPos.
			attr_span = TextBufferUtilities.CreateFlatSpan(srcPos, value.Identifier.Length, tv);
			return new ImplementInterfaceSmartTag(tv, view, srcPos, value.Site, w, value.Identifier, symbols, buffer);
		}
		return null;
	}

	private DebugData.SymbolInfo GetSymbol(uint idx)
	{
		return insights.rdbInfo.GetSymbol(idx);
	}
}
