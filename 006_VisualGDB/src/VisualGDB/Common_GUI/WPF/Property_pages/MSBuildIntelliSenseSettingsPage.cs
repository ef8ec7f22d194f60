/*
 * Edits the IntelliSense settings of projects whose sources and headers are on the build machine:
 * the external source file list in JalsaVio and the header discovery settings in its
 * ExtraSettings. Import reads a missing DiscoverySettings as a default HeaderDiscoverySettings.
 * Export always replaces DiscoverySettings with a new object built from the controls. Only a
 * change to the source file list makes the host redo the IntelliSense setup.
 */
using System;
using GalleRio.CppEngine;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// IntelliSense settings of projects whose sources and headers are on the build machine:
	/// a file listing further source files for IntelliSense, and how headers that the sources
	/// include are discovered and copied from the build machine (where to look, what to ignore).
	/// </summary>
	internal class MSBuildIntelliSenseSettingsPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _SourceFileList;
		readonly System.Windows.Controls.ComboBox _DiscoveryMode;
		readonly System.Windows.Controls.CheckBox _SearchInProjectDir, _SearchInSourceDirs, _SearchInIncludeSubdirs;
		readonly System.Windows.Controls.TextBox _ExtraSearchDirs, _IgnoredDirs, _IgnoredHeaders;

		public MSBuildIntelliSenseSettingsPage()
		{
			_SourceFileList = AddText("File listing additional source files for IntelliSense (optional):");
			AddHeading("Header discovery");
			// The enum values are the items themselves, so SelectedItem matches the stored Mode
			// directly.
			_DiscoveryMode = AddCombo("Missing headers:", HeaderDiscoveryMode.Enabled, HeaderDiscoveryMode.Silent, HeaderDiscoveryMode.Disabled);
			_SearchInProjectDir = AddCheck("Search the project directory");
			_SearchInSourceDirs = AddCheck("Search the directories of the source files");
			_SearchInIncludeSubdirs = AddCheck("Search subdirectories of the include directories");
			_ExtraSearchDirs = AddText("Additional directories to search, one per line:", true);
			_IgnoredDirs = AddText("Directories to ignore, one per line:", true);
			_IgnoredHeaders = AddText("Headers to ignore, one per line:", true);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var jv = settings.JalsaVio;
			_SourceFileList.Text = jv.ExternalSourceFileList ?? "";
			// A project without discovery settings shows whatever a new HeaderDiscoverySettings
			// holds.
			var discovery = jv.ExtraSettings.DiscoverySettings ?? new HeaderDiscoverySettings();
			_DiscoveryMode.SelectedItem = discovery.Mode;
			_SearchInProjectDir.IsChecked = discovery.SearchInProjectDir;
			_SearchInSourceDirs.IsChecked = discovery.SearchInSourceDirs;
			_SearchInIncludeSubdirs.IsChecked = discovery.SearchInIncludeSubdirs;
			_ExtraSearchDirs.Text = JoinLines(discovery.ExtraSearchDirs);
			_IgnoredDirs.Text = JoinLines(discovery.IgnoredDirs);
			_IgnoredHeaders.Text = JoinLines(discovery.IgnoredHeaders);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var jv = settings.JalsaVio;
			// Captured before the new value is assigned, for the comparison at the end of Export.
			string previousList = jv.ExternalSourceFileList;
			jv.ExternalSourceFileList = NullIfEmpty(_SourceFileList);

			var extra = jv.ExtraSettings;
			// Built fresh from the controls on every Export, even when nothing changed; with no
			// mode selected, the mode falls back to HeaderDiscoveryMode.Enabled.
			extra.DiscoverySettings = new HeaderDiscoverySettings
			{
				Mode = _DiscoveryMode.SelectedItem is HeaderDiscoveryMode mode ? mode : HeaderDiscoveryMode.Enabled,
				SearchInProjectDir = _SearchInProjectDir.IsChecked == true,
				SearchInSourceDirs = _SearchInSourceDirs.IsChecked == true,
				SearchInIncludeSubdirs = _SearchInIncludeSubdirs.IsChecked == true,
				ExtraSearchDirs = GetLines(_ExtraSearchDirs),
				IgnoredDirs = GetLines(_IgnoredDirs),
				IgnoredHeaders = GetLines(_IgnoredHeaders),
			};
			jv.ExtraSettings = extra;
			settings.JalsaVio = jv;

			// Compared ignoring case, so changing only the case of the path, e.g. "Sources.txt" to
			// "sources.txt", does not call the host; changes to the discovery settings never do.
			if (!string.Equals(previousList, jv.ExternalSourceFileList, StringComparison.OrdinalIgnoreCase))
				host.InvalidateIntelliSenseSetup();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			/// <summary>
			/// 5 * 1024 * 1024 is 0x500000, which is 16 below the 0x500010 of the
			/// IntelliSenseSettingsPage Stub.
			/// </summary>
			public int SortOrder => 5 * 1024 * 1024;
			public System.Drawing.Image Icon => Properties.Resources.intellisense_dir;
			public string Title => "IntelliSense Sources and Headers";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new MSBuildIntelliSenseSettingsPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
