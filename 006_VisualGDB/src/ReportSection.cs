using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// One section of a build's detailed memory report: the section itself, and its symbols in
/// groups (e.g. by the object file they come from). Sections and symbols can be paired with the
/// ones of an earlier report, so sizes can be compared.
/// </summary>
public class ReportSection
{
	public readonly ELFSectionInfo Info;
	public readonly List<Group> Groups = new List<Group>();

	/// <summary>The same section in the earlier report; null when it has none.</summary>
	public ReportSection Previous { get; private set; }

	public ReportSection(ELFSectionInfo info)
	{
		Info = info;
	}

	public void MatchWith(ReportSection previous)
	{
		Previous = previous;
	}

	public override string ToString() => Info.Name;

	/// <summary>Symbols of the section that share an origin.</summary>
	public class Group
	{
		public readonly string Name;
		public readonly List<Entry> Entries = new List<Entry>();

		public Group(string name)
		{
			Name = name;
		}

		public override string ToString() => Name;
	}

	/// <summary>One symbol placed in the section.</summary>
	public class Entry
	{
		/// <summary>The report the symbol belongs to.</summary>
		public readonly SectionReport Report;
		/// <summary>Name that tells overloads and static symbols of different files apart.</summary>
		public readonly string UniqueName;
		/// <summary>Name as shown; several symbols may share it.</summary>
		public readonly string ShortName;
		public readonly ulong Address;
		public readonly ulong Size;

		/// <summary>The same symbol in the earlier report; null when it has none.</summary>
		public Entry Previous { get; private set; }

		/// <summary>True once the symbol was paired with a symbol of the other report.</summary>
		public bool IsMatched { get; private set; }

		public Entry(SectionReport report, string uniqueName, string shortName, ulong address, ulong size)
		{
			Report = report;
			UniqueName = uniqueName;
			ShortName = shortName;
			Address = address;
			Size = size;
		}

		/// <summary>Pairs this symbol with the same symbol of the earlier report.</summary>
		public void MatchWith(Entry previous)
		{
			Previous = previous;
			IsMatched = true;
			if (previous != null)
				previous.IsMatched = true;
		}

		public override string ToString() => ShortName;
	}
}
