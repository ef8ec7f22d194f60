using System.Windows.Controls;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The gdb commands the project adds to a debug session, one a line: those run before gdb is
	/// set up for the target, those run once it is set up, and those run when the session ends.
	/// A project without debug settings has nothing to edit here.
	/// </summary>
	internal class AdditionalGDBCommandsPage : SimpleSettingsPageBase
	{
		readonly TextBox _PreStartup, _Startup, _Finalization;

		public AdditionalGDBCommandsPage()
		{
			AddNote("Each line is one gdb command.");
			_PreStartup = AddText("Before the target is selected:", true);
			_Startup = AddText("After the target is selected:", true);
			_Finalization = AddText("When the debug session ends:", true);
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			IsEnabled = settings.Debug != null;
			var commands = settings.Debug?.AdditionalStartupCommands ?? default(GDBStartup);
			_PreStartup.Text = JoinLines(commands.GDBPreStartupCommands);
			_Startup.Text = JoinLines(commands.GDBStartupCommands);
			_Finalization.Text = JoinLines(commands.GDBFinalizationCommands);
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (settings.Debug == null)
				return;
			settings.Debug.AdditionalStartupCommands = new GDBStartup
			{
				GDBPreStartupCommands = GetLines(_PreStartup),
				GDBStartupCommands = GetLines(_Startup),
				GDBFinalizationCommands = GetLines(_Finalization),
			};
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x390000;
			public System.Drawing.Image Icon => Properties.Resources.debug_shortcuts;
			public string Title => "Additional GDB Commands";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new AdditionalGDBCommandsPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
