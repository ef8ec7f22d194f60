/*
 * Collects the references a rename will touch, grouped by change and by file. It checks each
 * reference's source text against its change's old name and applies the included references as
 * buffer edits. AddReferences builds the groups, then MarkMismatches fills each reference's Span,
 * which the preview and ApplyRename both use.
 */
using System;
using ZalmeZa;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;

/// <summary>
/// Encapsulates lists of all references for the specified function/variable.
/// </summary>
class RenameSession
{
	/// <summary>
	/// Keys ignore case, while each change's own ReferencesByFile uses the default comparer; both
	/// hold the same ReferenceLocation objects.
	/// </summary>
	public Dictionary<string, List<ReferenceLocation>> ReferencesByFile = new Dictionary<string, List<ReferenceLocation>>(StringComparer.InvariantCultureIgnoreCase);
	public List<RenameChange> Changes = new List<RenameChange>();

	/// <summary>
	/// Allows one reference per file and line across all changes: a later symbol on a line already
	/// recorded is dropped.
	/// </summary>
	private Dictionary<KeyValuePair<string, int>, ReferenceLocation> forQuickAccess = new Dictionary<KeyValuePair<string, int>, ReferenceLocation>();

	int mismatchCount;

	public class RenameChange
	{
		public string Name;
		public SymbolKind Kind;
		public string OldName;
		public Dictionary<string, List<ReferenceLocation>> ReferencesByFile = new Dictionary<string, List<ReferenceLocation>>();
		public override string ToString()
		{
			return Name;
		}
	}

	public class ReferenceLocation
	{
		public RenameChange Group;
		public int Line;
		public bool Mismatched;
		public JalsaVioBackend.SourceRange Span;
		public IVsTextLineMarker Marker;
		public HighlightFlags Flags;
		/// <summary>
		/// The preview toggle flips this flag; ApplyRename edits only included references that are
		/// not mismatched.
		/// </summary>
		public bool IsIncluded = true;

		public bool IsSkipped
		{
			get { return ((int)Flags & 1) == 1; }
		}

		public override string ToString()
		{
			return Line.ToString();
		}
	}

	/// <summary>
	/// The change is added to Changes only if symbols is non-empty. File lists are created even
	/// when every reference for that file is skipped or already recorded, so a file can map to an
	/// empty list.
	/// </summary>
	public void AddReferences(string name, string oldName, SymbolKind kind, IEnumerable<GraphModel.ResolvedSymbol> symbols, bool excludeSkipped)
	{
		if (symbols == null) return;
		bool any = false;
		RenameChange change = new RenameChange { Kind = kind, Name = name, OldName = oldName };
		foreach (var i in symbols)
		{
			any = true;
			List<ReferenceLocation> l;
			if (!ReferencesByFile.TryGetValue(i.File, out l))
				ReferencesByFile[i.File] = l = new List<ReferenceLocation>();
			List<ReferenceLocation> lp;
			if (!change.ReferencesByFile.TryGetValue(i.File, out lp))
				change.ReferencesByFile[i.File] = lp = new List<ReferenceLocation>();
			var key = new KeyValuePair<string, int>(i.File, i.Line);
			if (!forQuickAccess.ContainsKey(key))
			{
				var m = new ReferenceLocation { Line = i.Line, Group = change, Flags = i.Flags };
				if (!excludeSkipped || !m.IsSkipped)
				{
					forQuickAccess[key] = m;
					l.Add(m);
					lp.Add(m);
				}
			}
		}
		if (any)
			Changes.Add(change);
	}

	public int MismatchCount
	{
		get { return mismatchCount; }
	}

	/// <summary>
	/// Recounts mismatches from zero. A file whose path does not resolve or whose text is
	/// unavailable is skipped, and its references keep default spans.
	/// </summary>
	public void MarkMismatches(JalsaVioBackend backend)
	{
		mismatchCount = 0;
		foreach (var v in ReferencesByFile)
		{
			var text = backend.LoadSourceText(v.Key);
			if (CppLanguageEngine.ResolveCaseInsensitivePath(v.Key) != null && text != null)
			{
				v.Value.Sort((x, y) => x.Line.CompareTo(y.Line));
				int[] lines = new int[v.Value.Count];
				for (int i = 0; i < v.Value.Count; i++)
					lines[i] = v.Value[i].Line;
				// ranges is read in the same order as lines, which is why each list is sorted by
				// line first.
				JalsaVioBackend.SourceRange[] ranges = backend.GetLineRanges(v.Key, lines);
				for (int i = 0; i < v.Value.Count; i++)
				{
					v.Value[i].Span = ranges[i];
					// A fragment differing from OldName, for example Foo against foo, marks the
					// reference as mismatched.
					if (ranges[i].Fragment != v.Value[i].Group.OldName)
					{
						v.Value[i].Mismatched = true;
						// Identifier kinds are flagged but not counted, so they raise no warning.
						if (!IsTextualKind(v.Value[i].Group.Kind))
							mismatchCount++;
					}
				}
			}
		}
	}

	public static bool IsTextualKind(SymbolKind kind)
	{
		return kind == SymbolKind.identifier || kind == SymbolKind.identifier_red;
	}

	/// <summary>
	/// Opens each file's view and applies that file's edits in one ApplyEdits call, with at most
	/// one edit per line. A file that cannot be opened throws and stops the remaining files.
	/// Completed is set only after every file is processed.
	/// </summary>
	public void ApplyRename(JalsaVioBackend backend, string newName)
	{
		foreach (var v in ReferencesByFile)
		{
			IVsTextView view = backend.ShowTextView(v.Key, null);
			var text = backend.LoadSourceText(v.Key);
			if (view == null || text == null)
				throw new Exception("Cannot open " + v.Key);

			Microsoft.VisualStudio.Package.Source buffer = backend.HostInstance.EngineInstance.GetTextBuffer(view);
			if (buffer == null)
				throw new Exception("Cannot get source object for " + v.Key);

			var edits = new List<KeyValuePair<TextSpan, string>>();
			v.Value.Sort((x, y) => x.Line.CompareTo(y.Line));
			int lastLine = -1;
			foreach (var m in v.Value)
			{
				if (m.IsIncluded && !m.Mismatched && m.Line != lastLine)
				{
					lastLine = m.Line;
					edits.Add(new KeyValuePair<TextSpan, string>(new TextSpan { iStartLine = m.Span.Line, iEndLine = m.Span.Line, iStartIndex = m.Span.Start, iEndIndex = m.Span.Start + m.Span.Length }, newName));
				}
			}
			buffer.ApplyEdits(edits, view, null);
		}
		Completed = true;
	}

	public bool Completed { get; private set; }
}
