/*
 * Picks which Valgrind analysis the remote program runs under, and its options. The tool combo
 * holds a "(none)" string beside the tool type values. Import selects the stored settings' Type.
 * Export switches on the selection to create a new settings object of the matching class, or null
 * for none, so each export replaces the previous analysis settings.
 */
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// Dynamic analysis of Linux programs: the Valgrind tool the program is run under (none,
	/// Memcheck, Helgrind, DRD or a custom one), its extra arguments, the port of Valgrind's gdb
	/// server and, for Memcheck, how leaks are checked.
	/// </summary>
	internal class LinuxDynamicAnalysisSettingsPage : SimpleSettingsPageBase
	{
		/// <summary>
		/// A string rather than a tool type, so it can sit in the same combo and falls to the
		/// default case of Export's switch.
		/// </summary>
		const string NoAnalyzer = "(none)";

		readonly System.Windows.Controls.ComboBox _Tool, _LeakCheck;
		readonly System.Windows.Controls.TextBox _ExtraArguments, _Port;

		public LinuxDynamicAnalysisSettingsPage()
		{
			_Tool = AddCombo("Run the program under Valgrind:", NoAnalyzer, RemoteDebugSubsystemSettings.AnalyzerToolType.Memcheck, RemoteDebugSubsystemSettings.AnalyzerToolType.Helgrind, RemoteDebugSubsystemSettings.AnalyzerToolType.DRD, RemoteDebugSubsystemSettings.AnalyzerToolType.Custom);
			_ExtraArguments = AddText("Additional Valgrind arguments:");
			_Port = AddText("Port of Valgrind's gdb server:");
			_LeakCheck = AddCombo("Memory leak check (Memcheck):", MemoryLeakCheckMode.no, MemoryLeakCheckMode.summary, MemoryLeakCheckMode.yes, MemoryLeakCheckMode.full);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var analysis = (settings.Debug as RemoteDebugSubsystemSettings)?.DynamicAnalysis;
			// The cast to object lets both branches share a type; the boxed Type then matches the
			// combo item of equal value.
			_Tool.SelectedItem = analysis == null ? (object)NoAnalyzer : analysis.Type;
			_ExtraArguments.Text = analysis?.ExtraArguments ?? "";
			// With no analysis, the port box shows 2000.
			_Port.Text = (analysis?.GDBPort ?? 2000).ToString();
			// Settings other than Memcheck show the summary mode, which only Memcheck uses.
			_LeakCheck.SelectedItem = (analysis as RemoteDebugSubsystemSettings.MemcheckSettings)?.LeakCheckMode ?? MemoryLeakCheckMode.summary;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			if (remote == null)
				return;
			RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings analysis;
			switch (_Tool.SelectedItem)
			{
				case RemoteDebugSubsystemSettings.AnalyzerToolType.Memcheck:
					// A selection that is not a leak mode falls back to summary.
					analysis = new RemoteDebugSubsystemSettings.MemcheckSettings { LeakCheckMode = _LeakCheck.SelectedItem is MemoryLeakCheckMode mode ? mode : MemoryLeakCheckMode.summary };
					break;
				case RemoteDebugSubsystemSettings.AnalyzerToolType.Helgrind:
					analysis = new RemoteDebugSubsystemSettings.HelgrindSettings();
					break;
				case RemoteDebugSubsystemSettings.AnalyzerToolType.DRD:
					analysis = new RemoteDebugSubsystemSettings.DRDSettings();
					break;
				case RemoteDebugSubsystemSettings.AnalyzerToolType.Custom:
					analysis = new RemoteDebugSubsystemSettings.CustomAnalyzerSettings();
					break;
				default:
					analysis = null;
					break;
			}
			if (analysis != null)
			{
				analysis.ExtraArguments = NullIfEmpty(_ExtraArguments);
				// Only a number from 1 to 65535 is taken; text such as "70000" or "abc" leaves the
				// port the new object starts with.
				if (int.TryParse(_Port.Text, out int port) && port > 0 && port < 65536)
					analysis.GDBPort = port;
			}
			// Choosing "(none)" stores null here, removing any earlier analysis settings.
			remote.DynamicAnalysis = analysis;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x310000;
			public System.Drawing.Image Icon => Properties.Resources.system_search;
			public string Title => "Dynamic Analysis";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new LinuxDynamicAnalysisSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
