using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Project
{
	/// <summary>
	/// The project settings of a project built and run on this computer: the folder of its main
	/// sources. Projects of other kinds have nothing to edit here.
	/// </summary>
	internal class WindowsProjectPropertyPage : SimpleSettingsPageBase
	{
		readonly TextBox _SourceDirectory;

		public WindowsProjectPropertyPage()
		{
			_SourceDirectory = AddText("Main source directory:");
			AddNote("Variables such as $(ProjectDir) may be used.");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var windows = settings.Project as WindowsProjectSubsystemSettings;
			IsEnabled = windows != null;
			_SourceDirectory.Text = windows?.MainSourceDirectory ?? "";
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			if (settings.Project is WindowsProjectSubsystemSettings windows)
				windows.MainSourceDirectory = NullIfEmpty(_SourceDirectory) ?? "$(ProjectDir)";
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x100000;
			public System.Drawing.Image Icon => Properties.Resources.windowsIcon32;
			public string Title => "Windows Project Settings";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new WindowsProjectPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
