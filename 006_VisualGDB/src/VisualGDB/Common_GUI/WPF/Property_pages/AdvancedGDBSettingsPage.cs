/*
 * Edits the advanced gdb options of a project's debug settings through check boxes, two text boxes
 * and a combo box. Import fills the controls from the project's GDBSettings. If the project has no
 * debug settings, it uses a fresh GDBSettings and disables the page. Export sets the edited fields
 * on the result of Clone of the existing GDBSettings (or on a new one) and stores that object
 * back. Nothing is written when debug settings are absent.
 */
using System.Windows.Controls;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// How gdb is driven for the project's debugging: its run modes (asynchronous, non-stop,
	/// single-threaded), what it is asked for (disassembly, raw registers, memory through x,
	/// pretty printers), how its notifications are treated, where stepping into a new instance
	/// stops, what happens to the program when debugging ends, and its log. A project without debug
	/// settings has nothing to edit here.
	/// </summary>
	internal class AdvancedGDBSettingsPage : SimpleSettingsPageBase
	{
		/// <summary>
		/// Each check box maps to one boolean property of GDBSettings, read in Import and written
		/// in Export.
		/// </summary>
		readonly CheckBox _AsyncMode, _NonStopMode, _SingleThreaded, _CommandsWhileRunning;
		readonly CheckBox _DisableDisassembly, _RawRegisters, _MemoryThroughX, _PrettyPrinters, _DisableSignals;
		readonly CheckBox _FilterStops, _IgnoreModuleEvents, _RelativePaths, _AppleExtensions, _Verbose, _LogFile;
		readonly TextBox _StepIntoEntry, _BreakpointLimit;
		readonly ComboBox _ExitAction;

		public AdvancedGDBSettingsPage()
		{
			AddHeading("Execution");
			_AsyncMode = AddCheck("Use asynchronous execution mode");
			_NonStopMode = AddCheck("Use non-stop mode (other threads keep running when one stops)");
			_SingleThreaded = AddCheck("Force single-threaded mode");
			_CommandsWhileRunning = AddCheck("gdb accepts commands while the program runs");
			_StepIntoEntry = AddText("Function where stepping into a new instance stops:");
			// The combo holds the four ExitAction values themselves as items, so Import can select
			// gdb.ExitAction directly and Export reads the selection back by type.
			_ExitAction = AddCombo("When debugging ends:", ExitAction.None, ExitAction.KillApp, ExitAction.Disconnect, ExitAction.Detach);
			_BreakpointLimit = AddText("Most hardware breakpoints (0 for no limit):");

			AddHeading("What gdb is asked for");
			_DisableDisassembly = AddCheck("Do not ask for disassembly");
			_RawRegisters = AddCheck("Examine registers in raw format");
			_MemoryThroughX = AddCheck("Examine memory with the x command");
			_PrettyPrinters = AddCheck("Enable pretty printers");
			_DisableSignals = AddCheck("Do not handle signals");

			AddHeading("Notifications and paths");
			_FilterStops = AddCheck("Filter out spurious stop notifications");
			_IgnoreModuleEvents = AddCheck("Ignore module events while stepping");
			_RelativePaths = AddCheck("Use relative source paths only");
			_AppleExtensions = AddCheck("Use the Apple gdb extensions");

			AddHeading("Diagnostics");
			_Verbose = AddCheck("Show verbose gdb output");
			_LogFile = AddCheck("Write a gdb log file");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			// With no debug settings a new GDBSettings only supplies the displayed defaults, and
			// IsEnabled is turned off so they cannot be edited.
			var gdb = settings.Debug?.AdditionalGDBSettings ?? new GDBSettings();
			IsEnabled = settings.Debug != null;
			_AsyncMode.IsChecked = gdb.EnableAsyncExecutionMode;
			_NonStopMode.IsChecked = gdb.EnableNonStopMode;
			_SingleThreaded.IsChecked = gdb.ForceSingleThreadedMode;
			_CommandsWhileRunning.IsChecked = gdb.CanAcceptCommandsWhileRunning;
			// A null entry function is shown as an empty box.
			_StepIntoEntry.Text = gdb.StepIntoNewInstanceEntry ?? "";
			_ExitAction.SelectedItem = gdb.ExitAction;
			_BreakpointLimit.Text = gdb.MaxBreakpointLimit.ToString();
			_DisableDisassembly.IsChecked = gdb.DisableDisassembly;
			_RawRegisters.IsChecked = gdb.ExamineRegistersInRawFormat;
			_MemoryThroughX.IsChecked = gdb.ExamineMemoryWithXCommand;
			_PrettyPrinters.IsChecked = gdb.EnablePrettyPrinters;
			_DisableSignals.IsChecked = gdb.DisableSignals;
			_FilterStops.IsChecked = gdb.FilterSpuriousStoppedNotifications;
			_IgnoreModuleEvents.IsChecked = gdb.IgnoreModuleEventsWhileStepping;
			_RelativePaths.IsChecked = gdb.UseRelativePathsOnly;
			_AppleExtensions.IsChecked = gdb.UseAppleExtensions;
			_Verbose.IsChecked = gdb.EnableVerboseMode;
			_LogFile.IsChecked = gdb.MakeLogFile;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (settings.Debug == null)
				return;
			// The other settings (features, timeouts) are kept as they are.
			var gdb = settings.Debug.AdditionalGDBSettings?.Clone() ?? new GDBSettings();
			// IsChecked is a nullable bool; comparing with true turns both unchecked and
			// indeterminate into false.
			gdb.EnableAsyncExecutionMode = _AsyncMode.IsChecked == true;
			gdb.EnableNonStopMode = _NonStopMode.IsChecked == true;
			gdb.ForceSingleThreadedMode = _SingleThreaded.IsChecked == true;
			gdb.CanAcceptCommandsWhileRunning = _CommandsWhileRunning.IsChecked == true;
			gdb.StepIntoNewInstanceEntry = NullIfEmpty(_StepIntoEntry);
			// If nothing is selected, or the selection is not an ExitAction, None is stored.
			gdb.ExitAction = _ExitAction.SelectedItem is ExitAction action ? action : ExitAction.None;
			// The limit is written only when the trimmed text parses as a non-negative int: " 8 "
			// stores 8, while "-1" or "abc" leave the value gdb already holds, which came from the
			// existing settings or a new GDBSettings.
			if (int.TryParse(_BreakpointLimit.Text.Trim(), out int limit) && limit >= 0)
				gdb.MaxBreakpointLimit = limit;
			gdb.DisableDisassembly = _DisableDisassembly.IsChecked == true;
			gdb.ExamineRegistersInRawFormat = _RawRegisters.IsChecked == true;
			gdb.ExamineMemoryWithXCommand = _MemoryThroughX.IsChecked == true;
			gdb.EnablePrettyPrinters = _PrettyPrinters.IsChecked == true;
			gdb.DisableSignals = _DisableSignals.IsChecked == true;
			gdb.FilterSpuriousStoppedNotifications = _FilterStops.IsChecked == true;
			gdb.IgnoreModuleEventsWhileStepping = _IgnoreModuleEvents.IsChecked == true;
			gdb.UseRelativePathsOnly = _RelativePaths.IsChecked == true;
			gdb.UseAppleExtensions = _AppleExtensions.IsChecked == true;
			gdb.EnableVerboseMode = _Verbose.IsChecked == true;
			gdb.MakeLogFile = _LogFile.IsChecked == true;
			// The edited object replaces the stored settings only after every field has been set.
			settings.Debug.AdditionalGDBSettings = gdb;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x380000;
			public System.Drawing.Image Icon => Properties.Resources.debug_settings;
			public string Title => "Advanced GDB Settings";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				// The page is built first and then given the project context; the result of
				// TryUpdateProjectContext is not checked.
				var page = new AdvancedGDBSettingsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
