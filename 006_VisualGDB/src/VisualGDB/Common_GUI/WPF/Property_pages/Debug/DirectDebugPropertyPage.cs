using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
	/// <summary>
	/// The debug settings shared by the modes that run gdb on the program directly (local and
	/// remote): how the program is stopped, the thread plugin of an RTOS, and whether unknown
	/// $(variables) in the commands sent to gdb are reported.
	/// </summary>
	internal class DirectDebugPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.CheckBox _CtrlBreak, _SuppressVariableCheck;
		readonly System.Windows.Controls.TextBox _ThreadPlugin;

		public DirectDebugPropertyPage()
		{
			_CtrlBreak = AddCheck("Send Ctrl+Break instead of Ctrl+C to stop the program (Windows)");
			_SuppressVariableCheck = AddCheck("Do not warn about unknown $(variables) in the commands sent to gdb");
			_ThreadPlugin = AddText("Thread plugin of the RTOS (leave empty for none):");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			ImportDirect(settings.Debug as DirectDebugSubsystemSettingsBase);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			ExportDirect(settings.Debug as DirectDebugSubsystemSettingsBase);
		}

		protected void ImportDirect(DirectDebugSubsystemSettingsBase debug)
		{
			_CtrlBreak.IsChecked = debug?.GenerateCtrlBreakInsteadOfCtrlC == true;
			_SuppressVariableCheck.IsChecked = debug?.SuppressArgumentVariablesCheck == true;
			_ThreadPlugin.Text = debug?.EmbeddedThreadPlugin ?? "";
		}

		protected void ExportDirect(DirectDebugSubsystemSettingsBase debug)
		{
			if (debug == null)
				return;
			debug.GenerateCtrlBreakInsteadOfCtrlC = _CtrlBreak.IsChecked == true;
			debug.SuppressArgumentVariablesCheck = _SuppressVariableCheck.IsChecked == true;
			debug.EmbeddedThreadPlugin = NullIfEmpty(_ThreadPlugin);
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x300000;
			public System.Drawing.Image Icon => Properties.Resources.debug_settings;
			public string Title => "Debug settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new DirectDebugPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
