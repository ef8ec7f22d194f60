/*
 * Extends the makefile page with one checkbox for the memory utilization summary: Import and
 * Export first run the base page's logic, then read or write the flag only when the build settings
 * are embedded ones, and Stub builds the page for the property dialog.
 */
using VisualGDB.Backend.Subsystems.Build;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The makefile page of an embedded project: the GNU Make settings plus whether the memory
	/// utilization summary is shown after a build.
	/// </summary>
	internal class EmbeddedMakeBuildPropertyPage : MakeBuildPropertyPage
	{
		readonly System.Windows.Controls.CheckBox _ShowMemorySummary;

		public EmbeddedMakeBuildPropertyPage()
		{
			_ShowMemorySummary = AddCheck("Show the memory utilization summary after building");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			base.Import(settings);
			// Settings that are not embedded, or are absent, show the box checked, because the
			// null result falls to true.
			_ShowMemorySummary.IsChecked = (settings.Build as EmbeddedBuildSubsystemSettings)?.ShowMemoryUtilizationSummary ?? true;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			base.Export(settings, host);
			// For any other build settings type the checkbox value is dropped.
			if (settings.Build is EmbeddedBuildSubsystemSettings embedded)
				embedded.ShowMemoryUtilizationSummary = _ShowMemorySummary.IsChecked == true;
		}

		internal new class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200000;
			public System.Drawing.Image Icon => Properties.Resources.basic_build_32;
			public string Title => "Makefile settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new EmbeddedMakeBuildPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
