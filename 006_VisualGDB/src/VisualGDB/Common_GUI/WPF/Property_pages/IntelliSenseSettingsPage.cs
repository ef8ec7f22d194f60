/*
 * Edits the project's JalsaVio settings and their ExtraSettings: whether the engine is used, extra
 * flags for C and C++ files, code formatting and display options. Import maps the stored values to
 * the controls, using index 0 or a null check state for "use the global setting". Export maps them
 * back, then assigns ExtraSettings and JalsaVio back to their owners before comparing with the
 * previous values. The host is told to redo the IntelliSense setup when the enabled state, the
 * flags or the extra settings changed.
 */
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The IntelliSense settings of the project: whether the project uses the IntelliSense engine
	/// (or follows the global setting), extra flags for C and C++ files, code formatting, and how
	/// errors, sizes and references are shown.
	/// </summary>
	internal class IntelliSenseSettingsPage : SimpleSettingsPageBase
	{
		/// <summary>
		/// The first item of both combo boxes. Selecting it stores "no project value":
		/// TriState.Unknown for the engine switch and a null FormattingEngine.
		/// </summary>
		const string DefaultChoice = "(global setting)";

		readonly System.Windows.Controls.ComboBox _Enabled;
		readonly System.Windows.Controls.TextBox _CFLAGS, _CXXFLAGS;
		readonly System.Windows.Controls.ComboBox _FormattingEngine;
		readonly System.Windows.Controls.CheckBox _CheckClangFormatFiles;
		readonly System.Windows.Controls.TextBox _ClangFormatFile, _PCH;
		readonly System.Windows.Controls.CheckBox _HideSystemHeaderErrors, _ShowVariableSizes, _LightweightReferences;

		public IntelliSenseSettingsPage()
		{
			// The item order fixes the mapping that Import and Export share: index 0 is
			// TriState.Unknown, 1 is True and 2 is False.
			_Enabled = AddCombo("IntelliSense engine for this project:", DefaultChoice, "Enabled", "Disabled");
			AddHeading("Extra flags");
			_CFLAGS = AddText("Additional flags for C files:");
			_CXXFLAGS = AddText("Additional flags for C++ files:");
			AddHeading("Code formatting");
			// The engine values are the items themselves, so SelectedItem holds a
			// CppCodeFormattingEngine, while index 0 stays the DefaultChoice string.
			_FormattingEngine = AddCombo("Formatting engine:", DefaultChoice, CppCodeFormattingEngine.DravidorFormat, CppCodeFormattingEngine.ClangFormat);
			_CheckClangFormatFiles = AddCheck("Look for .clang-format files (indeterminate: global setting)", true);
			_ClangFormatFile = AddText(".clang-format file (relative to the project directory; optional):");
			AddHeading("Display");
			_HideSystemHeaderErrors = AddCheck("Hide errors in system headers");
			_ShowVariableSizes = AddCheck("Show the sizes of variables and types");
			_LightweightReferences = AddCheck("Use lightweight reference analysis");
			_PCH = AddText("Header precompiled for IntelliSense only (relative to the project directory; optional):");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var jv = settings.JalsaVio;
			// E.g. TriState.False selects index 2; any value other than True or False selects
			// index 0.
			_Enabled.SelectedIndex = jv.Enabled == TriState.True ? 1 : jv.Enabled == TriState.False ? 2 : 0;
			_CFLAGS.Text = jv.CFLAGS ?? "";
			_CXXFLAGS.Text = jv.CXXFLAGS ?? "";
			var extra = jv.ExtraSettings;
			// No stored engine selects the DefaultChoice item.
			if (extra.FormattingEngine.HasValue)
				_FormattingEngine.SelectedItem = extra.FormattingEngine.Value;
			else
				_FormattingEngine.SelectedIndex = 0;
			_CheckClangFormatFiles.IsChecked = extra.CheckForClangFormatFiles;
			_ClangFormatFile.Text = extra.ExplicitClangFormatFile ?? "";
			_HideSystemHeaderErrors.IsChecked = extra.HideErrorsInSystemHeaders;
			_ShowVariableSizes.IsChecked = extra.ShowVariableSizes;
			_LightweightReferences.IsChecked = extra.SupportLightweightReferenceAnalysis;
			_PCH.Text = extra.IntelliSenseOnlyPCH ?? "";
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var jv = settings.JalsaVio;
			var previous = jv;
			// The reverse of the Import mapping; with nothing selected (index -1), the value
			// stored is TriState.Unknown.
			jv.Enabled = _Enabled.SelectedIndex == 1 ? TriState.True : _Enabled.SelectedIndex == 2 ? TriState.False : TriState.Unknown;
			jv.CFLAGS = NullIfEmpty(_CFLAGS);
			jv.CXXFLAGS = NullIfEmpty(_CXXFLAGS);
			var extra = jv.ExtraSettings;
			// The DefaultChoice item is a string, not an engine, so it becomes null.
			extra.FormattingEngine = _FormattingEngine.SelectedItem is CppCodeFormattingEngine engine ? engine : (CppCodeFormattingEngine?)null;
			// The nullable check state is copied as-is, so the indeterminate state (null) survives
			// the round trip; the label reads that state as the global setting.
			extra.CheckForClangFormatFiles = _CheckClangFormatFiles.IsChecked;
			extra.ExplicitClangFormatFile = NullIfEmpty(_ClangFormatFile);
			extra.HideErrorsInSystemHeaders = _HideSystemHeaderErrors.IsChecked == true;
			extra.ShowVariableSizes = _ShowVariableSizes.IsChecked == true;
			extra.SupportLightweightReferenceAnalysis = _LightweightReferences.IsChecked == true;
			extra.IntelliSenseOnlyPCH = NullIfEmpty(_PCH);
			// The edited ExtraSettings and JalsaVio are assigned back to their owners, so that the
			// settings object holds the new values.
			jv.ExtraSettings = extra;
			settings.JalsaVio = jv;

			// The engine reloads the project only when what it is given changed.
			if (previous.Enabled != jv.Enabled || previous.CFLAGS != jv.CFLAGS || previous.CXXFLAGS != jv.CXXFLAGS || !Equals(previous.ExtraSettings, jv.ExtraSettings))
				host.InvalidateIntelliSenseSetup();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x500010;
			public System.Drawing.Image Icon => Properties.Resources.lightbulb32;
			public string Title => "IntelliSense Settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new IntelliSenseSettingsPage();
				// The page is returned whatever TryUpdateProjectContext reports.
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
