/*
 * Holds the used and total byte counts of each memory for a build and formats them for the build
 * output. It serializes to XML with the section details and computed values left out.
 * AttachSection adds a section's length to Used and records the section. FormatDifference compares
 * the Used values of two entries to show the change between builds.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using VisualGDBExtensibility;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Subsystems.Build
{
	public class MemoryUtilizationReport
	{
		public struct MemoryUtilization
		{
			public string MemoryName;
			public UInt64 Used, Total;

			[XmlIgnore]
			public ExtensionRecord Extension;

			/// <summary>
			/// MemoryUtilization is a struct, so this must be called on the stored element, such as
			/// an array slot, not on a copy; otherwise the added size and section are lost.
			/// </summary>
			internal void AttachSection(ObjectFile.LoadedSection section, bool useLMA)
			{
				Used = Used + section.Length;
				if (Extension.MatchedSections == null)
					Extension.MatchedSections = new List<SectionRecord>();

				Extension.MatchedSections.Add(new SectionRecord(section, useLMA));
			}

			[XmlIgnore]
			public int UtilizationPercentage
			{
				get
				{
					if (Total == 0)
						return 0;
					else if (Used > Total)
						return 100;
					return (int)(Used * 100 / Total);
				}
			}

			public override string ToString()
			{
				if (Total > 0)
					return string.Format("{0} out of {1} ({2}%)", SizeFormatter.FormatSize((long)Used, true),
						SizeFormatter.FormatSize((long)Total, true), UtilizationPercentage);
				else
					return SizeFormatter.FormatSize((long)Used, true);
			}

			/// <summary>
			/// A memory with Total 0 never counts as overflowing.
			/// </summary>
			[XmlIgnore]
			public bool Overflow => Total > 0 && Used > Total;
			
			public struct SectionRecord
			{
				public readonly ObjectFile.LoadedSection Section;
				public readonly bool UsingLMA;
				public SectionRecord(ObjectFile.LoadedSection section, bool usingLMA)
				{
					this.Section = section;
					this.UsingLMA = usingLMA;
				}
			}

			public struct ExtensionRecord
			{
				public List<SectionRecord> MatchedSections;
				public UInt64? BaseAddress;
			}
		}

		public MemoryUtilization[] Memories;

		[XmlIgnore]
		public bool ContainsGuessedMemoryAddresses;

		/// <summary>
		/// Returns " [+n]" or " [-n]" when left's Used is above or below right's, and an empty
		/// string when they are equal. EmbeddedBuildInstance passes the new report's entry as left
		/// and the previous one as right.
		/// </summary>
		public static string FormatDifference(MemoryUtilization left, MemoryUtilization right)
		{
			if (left.Used > right.Used)
				return string.Format(" [+{0}]", SizeFormatter.FormatSize((long)(left.Used - right.Used), false));
			else if (left.Used < right.Used)
				return string.Format(" [-{0}]", SizeFormatter.FormatSize((long)(right.Used - left.Used), false));
			else
				return "";
		}
	}
}
