/*
 * Shows and edits the code analyzer settings held under the settings' JalsaVio member: an enable
 * flag plus two multi-line lists. Import fills the checkbox and text boxes. Export builds a fresh
 * CodeAnalyzerSettings from them and stores it. It asks the host to redo the IntelliSense setup
 * only when something differs from the previous values.
 */
using CppEngine;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The code analyzers the IntelliSense engine runs on the project's files (clang static
	/// analyzer checkers, e.g. "core" or "unix.Malloc") and extra analyzer arguments.
	/// </summary>
	internal class CodeAnalyzersSettingsPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.CheckBox _Enabled;
		readonly System.Windows.Controls.TextBox _Analyzers, _Arguments;

		public CodeAnalyzersSettingsPage()
		{
			_Enabled = AddCheck("Run code analyzers on the project's files");
			_Analyzers = AddText("Analyzers (checkers) to run, one per line:", true);
			_Arguments = AddText("Extra analyzer arguments, one per line:", true);
			AddNote("Analysis runs only when it is enabled and at least one analyzer is listed.");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var analyzers = settings.JalsaVio.CodeAnalyzerSettings;
			_Enabled.IsChecked = analyzers.Enabled;
			_Analyzers.Text = JoinLines(analyzers.SelectedAnalyzers);
			_Arguments.Text = JoinLines(analyzers.ExtraArguments);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var jv = settings.JalsaVio;
			// Kept so it can be compared with the new values after they are stored.
			var previous = jv.CodeAnalyzerSettings;
			var analyzers = new CodeAnalyzerSettings
			{
				Enabled = _Enabled.IsChecked == true,
				SelectedAnalyzers = GetLines(_Analyzers),
				ExtraArguments = GetLines(_Arguments),
			};
			jv.CodeAnalyzerSettings = analyzers;
			// Assigning jv back makes the change reach the settings whether JalsaVio hands out a
			// copy or the stored object.
			settings.JalsaVio = jv;

			// Lists are compared as joined text, so order matters: "core" then "unix.Malloc"
			// differs from the reverse order and triggers invalidation, while unchanged values
			// skip it.
			if (previous.Enabled != analyzers.Enabled || JoinLines(previous.SelectedAnalyzers) != JoinLines(analyzers.SelectedAnalyzers) || JoinLines(previous.ExtraArguments) != JoinLines(analyzers.ExtraArguments))
				host.InvalidateIntelliSenseSetup();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x500020;
			public System.Drawing.Image Icon => Properties.Resources.system_search;
			public string Title => "Code Analyzers";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new CodeAnalyzersSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
