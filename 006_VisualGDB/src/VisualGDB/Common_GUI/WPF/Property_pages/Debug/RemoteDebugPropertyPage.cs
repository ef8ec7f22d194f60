/*
 * Adds deployment and remote running options to the direct debugging page. Import and Export call
 * the base page first, so its fields are handled before these. The remote fields are read only
 * from RemoteDebugSubsystemSettings, with defaults when the debug settings are of another type,
 * and are written only when the settings are remote. Stub, declared with new to hide the base
 * page's Stub, creates this page.
 */
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// The debug settings of programs that run on another machine: where and when the program is
	/// deployed, how its console and X11 windows are shown, and how gdb runs there, on top of the
	/// settings of direct debugging.
	/// </summary>
	internal class RemoteDebugPropertyPage : DirectDebugPropertyPage
	{
		readonly System.Windows.Controls.ComboBox _DeploymentMode, _X11Mode;
		readonly System.Windows.Controls.TextBox _DeploymentPath, _LdLibraryPath, _TerminalProgram;
		/// <summary>
		/// Each box maps to one boolean of the remote settings, and Export writes all of them
		/// unconditionally.
		/// </summary>
		readonly System.Windows.Controls.CheckBox _DeployWithoutDebugging, _StripSymbols, _RunUnderSudo, _KeepConsole, _NoTTY;

		public RemoteDebugPropertyPage()
		{
			AddHeading("Deployment");
			// The combo items are the enum values themselves, so Import selects by value and
			// Export reads the item back with a type check.
			_DeploymentMode = AddCombo("Deploy the program:", RemoteDebugSubsystemSettings.DeploymentCondition.Auto, RemoteDebugSubsystemSettings.DeploymentCondition.Always, RemoteDebugSubsystemSettings.DeploymentCondition.Never);
			_DeploymentPath = AddText("Directory the program is deployed to:");
			_DeployWithoutDebugging = AddCheck("Deploy when started without debugging");
			_StripSymbols = AddCheck("Strip debug symbols from the deployed files");
			AddHeading("Running");
			_LdLibraryPath = AddText("LD_LIBRARY_PATH for the program:");
			_RunUnderSudo = AddCheck("Run gdb with sudo");
			_TerminalProgram = AddText("Terminal program for the program's console (leave empty for the default):");
			_KeepConsole = AddCheck("Keep the console open after the program exits");
			_NoTTY = AddCheck("Do not create a terminal for the program");
			_X11Mode = AddCombo("X11 windows:", X11Mode.Disabled, X11Mode.Remote);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			base.Import(settings);
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			// Defaults when remote settings are missing: deploy on Auto, deploy when started
			// without debugging, X11 disabled, and every other box off or empty.
			_DeploymentMode.SelectedItem = remote?.DeploymentMode ?? RemoteDebugSubsystemSettings.DeploymentCondition.Auto;
			_DeploymentPath.Text = remote?.DeploymentTargetPath ?? "";
			_DeployWithoutDebugging.IsChecked = remote?.DeployWhenLaunchedWithoutDebugging ?? true;
			_StripSymbols.IsChecked = remote?.StripDebugSymbolsDuringDeployment == true;
			_LdLibraryPath.Text = remote?.LdLibraryPath ?? "";
			_RunUnderSudo.IsChecked = remote?.RunGDBUnderSudo == true;
			_TerminalProgram.Text = remote?.CustomTerminalProgram ?? "";
			_KeepConsole.IsChecked = remote?.KeepConsoleAfterExit == true;
			_NoTTY.IsChecked = remote?.SuppressTTYCreation == true;
			_X11Mode.SelectedItem = remote?.X11WindowMode ?? X11Mode.Disabled;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			base.Export(settings, host);
			var remote = settings.Debug as RemoteDebugSubsystemSettings;
			// Any other debug settings type keeps only the changes the base page made.
			if (remote == null)
				return;
			// An unselected combo keeps the stored mode instead of writing a default.
			if (_DeploymentMode.SelectedItem is RemoteDebugSubsystemSettings.DeploymentCondition mode)
				remote.DeploymentMode = mode;
			// Emptied text boxes are stored as null rather than as empty strings.
			remote.DeploymentTargetPath = NullIfEmpty(_DeploymentPath);
			remote.DeployWhenLaunchedWithoutDebugging = _DeployWithoutDebugging.IsChecked == true;
			remote.StripDebugSymbolsDuringDeployment = _StripSymbols.IsChecked == true;
			remote.LdLibraryPath = NullIfEmpty(_LdLibraryPath);
			remote.RunGDBUnderSudo = _RunUnderSudo.IsChecked == true;
			remote.CustomTerminalProgram = NullIfEmpty(_TerminalProgram);
			remote.KeepConsoleAfterExit = _KeepConsole.IsChecked == true;
			remote.SuppressTTYCreation = _NoTTY.IsChecked == true;
			// As with the deployment mode, the X11 mode changes only when the combo holds an
			// X11Mode value.
			if (_X11Mode.SelectedItem is X11Mode x11)
				remote.X11WindowMode = x11;
		}

		internal new class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x300000;
			public System.Drawing.Image Icon => Properties.Resources.linux_debug_32;
			public string Title => "Debug settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new RemoteDebugPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
