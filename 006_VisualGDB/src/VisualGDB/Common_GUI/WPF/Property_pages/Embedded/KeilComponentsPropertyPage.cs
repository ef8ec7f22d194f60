/*
 * Edits the project's specific pack versions as "ID=Version" lines. Import writes each
 * PackVersionRecord as ID, "=" and Version. Export splits each line at its first '=', trims both
 * sides and replaces the whole list, storing null when no line is usable. The page is disabled for
 * projects whose subsystem settings are not embedded.
 */
using System.Collections.Generic;
using VisualGDB.Backend.Embedded.Keil;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Embedded
{
	/// <summary>
	/// The device packs the project is pinned to, as "ID=Version" lines; a pack that is not listed
	/// is taken at its newest installed version.
	/// </summary>
	internal class KeilComponentsPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _Packs;

		public KeilComponentsPropertyPage()
		{
			AddHeading("Device Packs");
			_Packs = AddText("Specific pack versions, one \"ID=Version\" per line:", true);
			AddNote("Lines without a version are ignored.");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var project = settings?.Project as EmbeddedProjectSubsystemSettings;
			IsEnabled = project != null;
			var lines = new List<string>();
			foreach (var rec in project?.SpecificPackVersions ?? new PackVersionRecord[0])
				lines.Add(rec.ID + "=" + rec.Version);
			_Packs.Text = JoinLines(lines.ToArray());
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (!(settings?.Project is EmbeddedProjectSubsystemSettings project))
				return;
			var records = new List<PackVersionRecord>();
			foreach (var line in GetLines(_Packs) ?? new string[0])
			{
				// The first '=' is the split point, so "pack=1.0=beta" gives ID "pack" and version
				// "1.0=beta".
				int idx = line.IndexOf('=');
				// Skips lines with no '=' (idx is -1), lines that start with it (idx is 0) and
				// lines that end with it, e.g. "pack", "=1.0" and "pack=".
				if (idx <= 0 || idx == line.Length - 1)
					continue;
				records.Add(new PackVersionRecord { ID = line.Substring(0, idx).Trim(), Version = line.Substring(idx + 1).Trim() });
			}
			// The previous list is replaced entirely; with no usable line it becomes null rather
			// than an empty array.
			project.SpecificPackVersions = records.Count == 0 ? null : records.ToArray();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200030;
			public System.Drawing.Image Icon => Properties.Resources.hammer32;
			public string Title => "Device Packs";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new KeilComponentsPropertyPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
