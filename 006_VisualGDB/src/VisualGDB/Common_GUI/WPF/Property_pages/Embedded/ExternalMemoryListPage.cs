/*
 * Edits the extra memories of the embedded profile as text, one "Name Address Size" line each.
 * Import formats each definition with Format. Export parses the lines back, matches names to the
 * existing definitions case-insensitively, and writes and saves the profile only when the
 * formatted text differs from what the profile already holds. Format and TryParseHex are the two
 * halves of this round trip, so a change to one must stay readable by the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The extra (external) memories of the embedded project, one "Name Address Size" line each,
	/// the address and size in hex. They are kept in the project's embedded profile, so a changed
	/// list is written back to the profile file; a memory that stays listed keeps its other flags.
	/// </summary>
	internal class ExternalMemoryListPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _Memories;

		public ExternalMemoryListPage()
		{
			AddHeading("External Memories");
			_Memories = AddText("Memories, one \"Name Address Size\" per line (hex, e.g. SDRAM 0xC0000000 0x800000):", true);
			AddNote("Lines that cannot be read are ignored.");
		}

		EmbeddedProjectSubsystem Subsystem => ProjectContext?.GetSubsystemByKind(SubsystemKind.b) as EmbeddedProjectSubsystem;

		/// <summary>
		/// Writes address and size as upper-case hex with a 0x prefix; e.g. a memory named SDRAM at
		/// 0xC0000000 of 0x800000 bytes becomes "SDRAM 0xC0000000 0x800000".
		/// </summary>
		static string Format(ExtraMemoryDefinition mem) => string.Format("{0} 0x{1:X} 0x{2:X}", mem.Name, mem.Address, mem.Size);

		/// <summary>
		/// Accepts hex with or without a 0x or 0X prefix, so "0x800000" and "800000" both give
		/// 8388608; text that is not hex, or that is larger than 64 bits, returns false.
		/// </summary>
		static bool TryParseHex(string text, out ulong value)
		{
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				text = text.Substring(2);
			return ulong.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var profile = Subsystem?.Profile;
			IsEnabled = profile != null;
			var lines = new List<string>();
			foreach (var mem in profile?.ExtraMemories ?? new ExtraMemoryDefinition[0])
				lines.Add(Format(mem));
			_Memories.Text = JoinLines(lines.ToArray());
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var subsystem = Subsystem;
			if (subsystem?.Profile == null)
				return;

			// Keyed case-insensitively, so "sdram" on a line matches an existing "SDRAM". Entries
			// without a name are left out, and a later duplicate name replaces an earlier one.
			var old = new Dictionary<string, ExtraMemoryDefinition>(StringComparer.InvariantCultureIgnoreCase);
			foreach (var mem in subsystem.Profile.ExtraMemories ?? new ExtraMemoryDefinition[0])
				if (mem.Name != null)
					old[mem.Name] = mem;

			var result = new List<ExtraMemoryDefinition>();
			foreach (var line in GetLines(_Memories) ?? new string[0])
			{
				// Splits on spaces and tabs and drops empty parts, so several blanks between
				// fields are accepted.
				var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				// A line is skipped unless it has exactly three fields with a hex address and
				// size; "SDRAM 0xC0000000" and "SDRAM C0000000 big" are both dropped.
				if (parts.Length != 3 || !TryParseHex(parts[1], out var address) || !TryParseHex(parts[2], out var size))
					continue;
				// For a name already in the profile, mem starts as that existing definition, so
				// only its name, address and size are replaced and its other fields are kept.
				old.TryGetValue(parts[0], out var mem);
				mem.Name = parts[0];
				mem.Address = address;
				mem.Size = size;
				result.Add(mem);
			}

			// An empty result is stored as null rather than as an empty array.
			var newList = result.Count == 0 ? null : result.ToArray();
			// Both sides go through Format, so other fields never trigger a save on their own, and
			// retyping "SDRAM  C0000000 800000" over "SDRAM 0xC0000000 0x800000" is not a change.
			// A reordered list or a changed name casing is a change.
			string before = JoinLines(Array.ConvertAll(subsystem.Profile.ExtraMemories ?? new ExtraMemoryDefinition[0], Format));
			string after = JoinLines(Array.ConvertAll(newList ?? new ExtraMemoryDefinition[0], Format));
			if (before == after)
				return;
			subsystem.Profile.ExtraMemories = newList;
			subsystem.SaveProfile();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200040;
			public System.Drawing.Image Icon => Properties.Resources.office_chart_pie;
			public string Title => "External Memories";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new ExternalMemoryListPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
