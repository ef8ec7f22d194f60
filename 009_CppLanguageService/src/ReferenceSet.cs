/*
 * Collects rename references into groups and per-file lists, checks each one against the text at
 * its position, and applies the accepted ones as text edits. Each AddReferences call makes one
 * group, and a (file, offset) pair is stored only once across all groups. ComputeMismatches must
 * run before ApplyRename: it sorts each file's list, fills Mapping with line and column data, and
 * sets Mismatched. ApplyRename depends on those mappings, and it skips unchecked and mismatched
 * locations.
 */
#pragma warning disable
using CppLanguageService;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;

internal class ReferenceSet
{
	/// <summary>
	/// Counts mismatches only for kinds that IsSkippedKind rejects. ComputeMismatches resets it to
	/// zero on each call.
	/// </summary>
	private int mismatchCount;

	private bool applied;

	/// <summary>
	/// Holds every stored location of every group. Paths that differ only in letter case share one
	/// list here.
	/// </summary>
	public Dictionary<string, List<ReferenceLocation>> ReferencesByFile = new Dictionary<string, List<ReferenceLocation>>(StringComparer.InvariantCultureIgnoreCase);

	public List<ReferenceGroup> Groups = new List<ReferenceGroup>();

	/// <summary>
	/// The key compares file strings exactly. "A.cpp" and "a.cpp" at the same offset are therefore
	/// distinct keys, yet both go into the one case-insensitive list in ReferencesByFile.
	/// </summary>
	private Dictionary<KeyValuePair<string, int>, ReferenceLocation> locationsByKey = new Dictionary<KeyValuePair<string, int>, ReferenceLocation>();

	public void AddReferences(string name, string newName, SymbolKind kind, IEnumerable<DirectoryMatcher.Occurrence> references, bool skipExcluded)
	{
		// A null sequence adds no group at all.
		if (references == null)
		{
			return;
		}
		bool any = false;
		// The group joins Groups when the sequence yields at least one item, even if every item
		// was a duplicate or excluded. Its per-file lists can then be empty.
		ReferenceGroup group = new ReferenceGroup { Kind = kind, Name = name, NewName = newName };
		foreach (DirectoryMatcher.Occurrence reference in references)
		{
			any = true;
			List<ReferenceLocation> fileLocations;
			if (!ReferencesByFile.TryGetValue(reference.File, out fileLocations))
			{
				ReferencesByFile[reference.File] = fileLocations = new List<ReferenceLocation>();
			}
			List<ReferenceLocation> groupLocations;
			// The group's own dictionary uses the default case-sensitive comparer.
			if (!group.ReferencesByFile.TryGetValue(reference.File, out groupLocations))
			{
				group.ReferencesByFile[reference.File] = groupLocations = new List<ReferenceLocation>();
			}
			KeyValuePair<string, int> key = new KeyValuePair<string, int>(reference.File, reference.Offset);
			// The first group to add an offset owns it. If group A stored ("a.cpp", 120), a later
			// call for the same pair leaves the later group with an empty list for a.cpp.
			if (!locationsByKey.ContainsKey(key))
			{
				ReferenceLocation location = new ReferenceLocation { Index = reference.Offset, Group = group, Flags = reference.Flags };
				// Dropped excluded tokens are not recorded in locationsByKey, so a later call with
				// skipExcluded false can still add that offset.
				if (!skipExcluded || !location.IsExcluded)
				{
					locationsByKey[key] = location;
					fileLocations.Add(location);
					groupLocations.Add(location);
				}
			}
		}
		if (any)
		{
			Groups.Add(group);
		}
	}

	public int MismatchCount => mismatchCount;

	public void ComputeMismatches(ProjectJalsaVioBackend backend)
	{
		mismatchCount = 0;
		foreach (KeyValuePair<string, List<ReferenceLocation>> entry in ReferencesByFile)
		{
			SourceText sourceText = backend.GetSourceText(entry.Key);
			// Files that fail either check keep a default Mapping and are never marked Mismatched.
			if (CppLanguageServiceObject.GetPathWithCorrectCasing(entry.Key) != null && sourceText != null)
			{
				// Sorting lines offsets up with the returned mappings. It also gives LoadPreview
				// and ApplyRename ascending order.
				entry.Value.Sort((ReferenceLocation x, ReferenceLocation y) => x.Index.CompareTo(y.Index));
				int[] offsets = new int[entry.Value.Count];
				for (int i = 0; i < entry.Value.Count; i++)
				{
					offsets[i] = entry.Value[i].Index;
				}
				IncludeLocation[] mappings = backend.GetLineInfos(entry.Key, offsets);
				for (int i = 0; i < entry.Value.Count; i++)
				{
					IncludeLocation mapping = entry.Value[i].Mapping = mappings[i];
					// A location is flagged when the text at its mapped span differs from its
					// group's NewName.
					if (mapping.GetFragment() != entry.Value[i].Group.NewName)
					{
						entry.Value[i].Mismatched = true;
						// Constructor and destructor locations are still flagged but are left out
						// of the count.
						if (!IsSkippedKind(entry.Value[i].Group.Kind))
						{
							mismatchCount++;
						}
					}
				}
			}
		}
	}

	public static bool IsSkippedKind(SymbolKind kind)
	{
		return kind == SymbolKind.Constructor || kind == SymbolKind.Destructor;
	}

	public void ApplyRename(ProjectJalsaVioBackend backend, string newName)
	{
		foreach (KeyValuePair<string, List<ReferenceLocation>> entry in ReferencesByFile)
		{
			IVsTextView view = backend.ShowDocument(entry.Key, null);
			SourceText sourceText = backend.GetSourceText(entry.Key);
			// Files handled earlier in this loop have already been edited when the exception is
			// thrown.
			if (view == null || sourceText == null)
			{
				throw new Exception("Cannot open " + entry.Key);
			}
			ITextBuffer buffer = backend.BackendObject.ServiceWrapper.GetTextAccessor(view);
			if (buffer == null)
			{
				throw new Exception("Cannot get source object for " + entry.Key);
			}
			List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits = new List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>>();
			entry.Value.Sort((ReferenceLocation x, ReferenceLocation y) => x.Index.CompareTo(y.Index));
			// After the sort, equal offsets sit next to each other, so checking only the previous
			// index is enough to skip duplicates.
			int lastIndex = -1;
			foreach (ReferenceLocation location in entry.Value)
			{
				if (location.Included && !location.Mismatched && location.Index != lastIndex)
				{
					lastIndex = location.Index;
					// Each edit covers one line from Column to Column plus Length. It writes the
					// newName argument, not the group's NewName.
					edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = location.Mapping.Line, iEndLine = location.Mapping.Line, iStartIndex = location.Mapping.Column, iEndIndex = location.Mapping.Column + location.Mapping.Length }, newName));
				}
			}
			buffer.ApplySpanEdits(edits, view, default(SourceRange?));
		}
		// Set only when every file was edited without an exception.
		Applied = true;
	}

	public bool Applied
	{
		get
		{
			return applied;
		}
		private set
		{
			applied = value;
		}
	}

	public class ReferenceLocation
	{
		public ReferenceGroup Group;

		public int Index;

		/// <summary>
		/// Set by ComputeMismatches.
		/// </summary>
		public bool Mismatched;

		public IncludeLocation Mapping;

		/// <summary>
		/// Created by the preview's LoadPreview and cleared when the preview switches files.
		/// </summary>
		public IVsTextLineMarker Marker;

		public TokenFlags Flags;

		/// <summary>
		/// Flipped by the preview checkbox. Unchecked locations get no edit.
		/// </summary>
		public bool Included = true;

		public bool IsExcluded => Flags.HasFlag(TokenFlags.Excluded);

		public override string ToString()
		{
			return Index.ToString();
		}
	}

	public class ReferenceGroup
	{
		public string Name;

		public SymbolKind Kind;

		public string NewName;

		public Dictionary<string, List<ReferenceLocation>> ReferencesByFile = new Dictionary<string, List<ReferenceLocation>>();

		public override string ToString()
		{
			return Name;
		}
	}
}
