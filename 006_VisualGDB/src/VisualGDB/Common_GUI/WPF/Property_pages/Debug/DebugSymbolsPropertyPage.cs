/*
 * Maps the remote debug symbol settings to two checkboxes and two text boxes. The library list is
 * edited as text, one name per line, with '-' marking libraries whose symbols are skipped. Import
 * turns the entries into these lines, and Export parses them back.
 */
using System.Linq;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// Debug symbols of Linux programs: whether the symbols are indexed (and where the index is
	/// kept), and which shared libraries have their symbols loaded: the libraries listed, each
	/// with a '-' in front to leave its symbols out, and the other libraries as chosen.
	/// </summary>
	internal class DebugSymbolsPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.CheckBox _IndexSymbols, _LoadUnknown;
		readonly System.Windows.Controls.TextBox _IndexDirectory, _KnownLibraries;

		public DebugSymbolsPropertyPage()
		{
			_IndexSymbols = AddCheck("Index the debug symbols");
			_IndexDirectory = AddText("Directory of the symbol index:");
			AddHeading("Shared libraries");
			_LoadUnknown = AddCheck("Load the symbols of libraries not listed below");
			_KnownLibraries = AddText("Libraries (one per line; a '-' in front leaves its symbols out):", true);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			_IndexSymbols.IsChecked = remote?.IndexDebugSymbols == true;
			_IndexDirectory.Text = remote?.SymbolIndexDirectory ?? "";
			var libraries = remote?.SharedLibrarySymbols;
			// Without stored settings, libraries that are not listed load their symbols, because
			// the null case falls to true.
			_LoadUnknown.IsChecked = libraries?.LoadSymbolsForUnknownLibraries ?? true;
			// Example: entries libfoo.so (loading) and libbar.so (not loading) become the lines
			// "libfoo.so" and "-libbar.so".
			_KnownLibraries.Text = JoinLines(libraries?.KnownLibraries?.Select(l => (l.LoadSymbols ? "" : "-") + l.Name).ToArray());
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			// Only remote debug settings hold these fields; other settings types are left as they
			// are.
			if (remote == null)
				return;
			remote.IndexDebugSymbols = _IndexSymbols.IsChecked == true;
			remote.SymbolIndexDirectory = NullIfEmpty(_IndexDirectory);
			// The whole shared-library block is replaced, so entries removed from the text
			// disappear from the settings.
			remote.SharedLibrarySymbols = new SharedLibrarySymbolSettings
			{
				LoadSymbolsForUnknownLibraries = _LoadUnknown.IsChecked == true,
				KnownLibraries = GetLines(_KnownLibraries)?.Select(l => l.StartsWith("-")
					? new SharedLibrarySymbolSettings.Entry { Name = l.Substring(1).Trim(), LoadSymbols = false }
					: new SharedLibrarySymbolSettings.Entry { Name = l, LoadSymbols = true }).ToArray(),
			};
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x330000;
			public System.Drawing.Image Icon => Properties.Resources.debug_settings;
			public string Title => "Debug Symbols";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new DebugSymbolsPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
