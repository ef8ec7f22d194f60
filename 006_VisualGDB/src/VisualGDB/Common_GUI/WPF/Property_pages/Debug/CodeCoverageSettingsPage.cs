/*
 * Edits the code coverage part of the remote debug settings with one checkbox and three text
 * boxes. Import reads that part and tolerates missing settings. Export writes a changed copy back.
 * For debug settings of any other type, Export changes nothing.
 */
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// Code coverage of Linux programs: whether coverage is collected, where the reports go, the
	/// gcov program to use instead of the toolchain's and the directories whose files count as
	/// system files (left out of the reports).
	/// </summary>
	internal class CodeCoverageSettingsPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.CheckBox _Enabled;
		readonly System.Windows.Controls.TextBox _ReportDirectory, _GcovOverride, _SystemPrefixes;

		public CodeCoverageSettingsPage()
		{
			_Enabled = AddCheck("Collect code coverage when the program runs");
			_ReportDirectory = AddText("Directory for the coverage reports:");
			_GcovOverride = AddText("gcov program (leave empty for the toolchain's):");
			_SystemPrefixes = AddText("Directories of system files, left out of the reports (one per line):", true);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var coverage = (settings.Debug as RemoteDebugSubsystemSettings)?.CodeCoverage;
			// With no remote settings or no coverage block, the page shows coverage off, the
			// default report directory and an empty gcov field.
			_Enabled.IsChecked = coverage?.Enabled == true;
			_ReportDirectory.Text = coverage?.CoverageReportDirectory ?? RemoteDebugSubsystemSettings.CodeCoverageSettings.DefaultCoverageReportDirectory;
			_GcovOverride.Text = coverage?.GCovExecutableOverride ?? "";
			_SystemPrefixes.Text = JoinLines(coverage?.SystemDirectoryPrefixes);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			if (remote == null)
				return;
			// Cloning keeps any coverage fields this page does not show; a new object is made only
			// when none exists.
			var coverage = remote.CodeCoverage?.Clone() ?? new RemoteDebugSubsystemSettings.CodeCoverageSettings();
			coverage.Enabled = _Enabled.IsChecked == true;
			// An emptied box stores the default directory again.
			coverage.CoverageReportDirectory = NullIfEmpty(_ReportDirectory) ?? RemoteDebugSubsystemSettings.CodeCoverageSettings.DefaultCoverageReportDirectory;
			// An empty box means the toolchain's gcov and is stored as null.
			coverage.GCovExecutableOverride = NullIfEmpty(_GcovOverride);
			coverage.SystemDirectoryPrefixes = GetLines(_SystemPrefixes);
			// The copy replaces the old object only after every field is set.
			remote.CodeCoverage = coverage;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x320000;
			public System.Drawing.Image Icon => Properties.Resources.office_chart_pie;
			public string Title => "Code Coverage";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new CodeCoverageSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
