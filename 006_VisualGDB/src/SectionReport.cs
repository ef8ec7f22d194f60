/*
 * Holds one section report and can compare it with a previous report by matching symbols and
 * sections. Attach pairs symbols in three passes: exact UniqueName matches, then same-ShortName
 * groups matched by position, then sections matched by name. Old sections with no counterpart are
 * copied in. Address lookups use a lazily built map, which Attach clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class SectionReport
{
	public bool IsAttached;
	private SectionReport parent;
	private Dictionary<ulong, ReportSection.Entry> symbolsByAddress;

	public SectionReport Parent
	{
		get { return parent; }
		private set { parent = value; }
	}

	public void Attach(SectionReport previous)
	{
		if (previous == null)
			return;
		// A report can be attached to at most one previous report; a second call throws.
		if (Parent != null)
			throw new InvalidOperationException("The previous report is already attached to this detailed section report.");

		previous.IsAttached = true;
		Parent = previous;

		ReportSection.Entry[] oldSymbols = previous.EnumerateSymbols().ToArray();
		Dictionary<string, ReportSection.Entry> oldSymbolsByName = DataExtensions.ToOverridingDictionary<string, ReportSection.Entry>(oldSymbols, s => s.UniqueName, null);
		Dictionary<string, SymbolDiffGroup> groups = new Dictionary<string, SymbolDiffGroup>();

		foreach (ReportSection.Entry symbol in EnumerateSymbols())
		{
			ReportSection.Entry oldSymbol;
			// An old symbol that is already matched is not reused, so two new symbols with the
			// same UniqueName cannot both claim it.
			if (oldSymbolsByName.TryGetValue(symbol.UniqueName, out oldSymbol) && !oldSymbol.IsMatched)
				symbol.MatchWith(oldSymbol);
			else
				groups.GetOrInsertNew(symbol.ShortName).NewSymbols.Add(symbol);
		}

		foreach (ReportSection.Entry oldSymbol in oldSymbols.Where(s => !s.IsMatched).ToArray())
			groups.GetOrInsertNew(oldSymbol.ShortName).OldSymbols.Add(oldSymbol);

		foreach (SymbolDiffGroup group in groups.Values)
		{
			// Leftovers are paired in order only when the counts agree; e.g. two new and two old
			// "foo" symbols are paired, but two new against one old stay unmatched.
			if (group.NewSymbols.Count == group.OldSymbols.Count)
			{
				for (int i = 0; i < group.NewSymbols.Count; i++)
					group.NewSymbols[i].MatchWith(group.OldSymbols[i]);
			}
		}

		Dictionary<string, ReportSection> remainingSections = new Dictionary<string, ReportSection>(previous.Sections);
		foreach (ReportSection section in Sections.Values)
		{
			ReportSection oldSection;
			if (remainingSections.TryGetValue(section.Info.Name, out oldSection))
			{
				section.MatchWith(oldSection);
				remainingSections.Remove(section.Info.Name);
			}
		}

		// Sections that exist only in the previous report are added so that they still appear in
		// this report.
		foreach (KeyValuePair<string, ReportSection> kv in remainingSections)
			Sections[kv.Key] = kv.Value;

		// Sections changed above, so the address map is rebuilt on the next lookup.
		symbolsByAddress = null;
	}

	public IEnumerable<ReportSection.Entry> EnumerateSymbols()
	{
		foreach (ReportSection section in Sections.Values)
			foreach (ReportSection.Group group in section.Groups)
				foreach (ReportSection.Entry symbol in group.Entries)
					if (symbol.Report == this)
						yield return symbol;
	}

	public ReportSection.Entry FindSymbolByAddress(ulong address)
	{
		try
		{
			if (symbolsByAddress == null)
			{
				symbolsByAddress = new Dictionary<ulong, ReportSection.Entry>();
				foreach (ReportSection section in Sections.Values)
					foreach (ReportSection.Group group in section.Groups)
						foreach (ReportSection.Entry symbol in group.Entries)
							if (symbol.Report == this)
								symbolsByAddress[symbol.Address] = symbol;
			}

			ReportSection.Entry result;
			if (symbolsByAddress.TryGetValue(address, out result))
				return result;
		}
		catch
		{
		}
		return null;
	}

	public readonly Dictionary<string, ReportSection> Sections = new Dictionary<string, ReportSection>();

	private class SymbolDiffGroup
	{
		public override string ToString()
		{
			return string.Format("({0} old + {1} new symbols)", OldSymbols.Count, NewSymbols.Count);
		}

		public List<ReportSection.Entry> OldSymbols = new List<ReportSection.Entry>();
		public List<ReportSection.Entry> NewSymbols = new List<ReportSection.Entry>();
	}
}
